/*
 * Holds one scored chord candidate and renders it as an ASCII chord symbol spelled for a given
 * key.
 */
namespace GuitarTabBuilder.Core.Music;

/// <summary>
/// ガイドトーン法で得られる単一候補（ASCII コードネーム表記）。
/// </summary>
public sealed record ChordCandidate
{
	/// <summary>根音の半音（C=0）。</summary>
	public int RootSemitone { get; init; }

	/// <summary>種別の ASCII（例: <c>m7-5</c>、<c>mM7</c>、<c>dim</c>、<c>dim7</c>、<c>aug7</c>）。</summary>
	public string TypeAscii { get; init; } = "";

	/// <summary>テンションのみ ASCII（+ なし、例: <c>9,11</c>）。</summary>
	public string TensionAscii { get; init; } = "";

	/// <summary>分数コードの低音（根と異なるときのみ有意）。</summary>
	public int? BassSemitone { get; init; }

	/// <summary>比較用の整数スコア（大きいほど良い）。</summary>
	public int Score { get; init; }

	/// <summary>
	/// Appends parts in a fixed order: root plus type, then tensions, then bass. For example, root
	/// D, type 7, tensions 9 and bass C give D7(9)/C.
	/// </summary>
	public string BuildSymbol(KeySignature key)
	{
		string core = ChordSymbolFormatter.MidiToRootAscii(RootSemitone, key) + TypeAscii;
		// Empty tensions add no parentheses.
		if (TensionAscii.Length > 0)
			core += "(" + TensionAscii + ")";
		// A null bass, or one equal to the root, adds no slash part.
		if (BassSemitone is { } b && b != RootSemitone)
			core += "/" + ChordSymbolFormatter.MidiToRootAscii(b, key);
		return core;
	}
}
