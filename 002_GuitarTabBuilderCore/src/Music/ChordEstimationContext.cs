namespace GuitarTabBuilder.Core.Music;

/// <summary>
/// コード推定時の入力（pitch クラス集合・低音・キー）。
/// </summary>
public sealed record ChordEstimationContext
{
	/// <summary>0–11 の pitch class（和音・メロディに含む音）。</summary>
	public IReadOnlyList<int> PitchClasses { get; init; } = Array.Empty<int>();

	/// <summary>低音の pitch class。不明なら null。</summary>
	public int? BassPitchClass { get; init; }

	/// <summary>
	/// Defaults to C major when the caller sets no key.
	/// </summary>
	public KeySignature Key { get; init; } = KeySignature.CMajor;

	/// <summary>
	/// 直前に採用したコードの ASCII（例: <c>"D7(9)/C"</c>）。最初のイベントでは null か空。
	/// </summary>
	public string? PreviousChordSymbol { get; init; }
}
