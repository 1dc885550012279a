using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.Core.Playback;

/// <summary>
/// Tunables for how the score is converted to MIDI.
/// </summary>
public sealed class PlaybackSettings
{
	/// <summary>
	/// These defaults must match the property initializers below; they are duplicated, not
	/// referenced.
	/// </summary>
	public const int DefaultVoiceBaseMelody = 96;

	public const int DefaultVoiceBaseBass = 96;

	public const int DefaultVoiceBaseOther = 70;

	/// <summary>Default Dynamics Shift velocity offsets per <see cref="Models.DynamicsKind"/>.</summary>
	public const int DefaultDynamicsShiftPp = -48;
	/// <summary>
	/// Shifts are added to the voice base: with the default base 96, pp gives 48 and ff gives 127,
	/// which sits exactly at the MIDI maximum.
	/// </summary>
	public const int DefaultDynamicsShiftP = -32;
	public const int DefaultDynamicsShiftMp = -16;
	public const int DefaultDynamicsShiftMf = 0;
	public const int DefaultDynamicsShiftF = 16;
	public const int DefaultDynamicsShiftFf = 31;

	/// <summary>Velocity for Accent techniques.</summary>
	public const int DefaultEffectAccent = 127;

	/// <summary>Velocity for Palm Mute techniques.</summary>
	public const int DefaultEffectPalmMute = 76;

	/// <summary>Velocity for Ghost Notes.</summary>
	public const int DefaultEffectGhost = 48;

	/// <summary>Velocity for Dead Note.</summary>
	public const int DefaultEffectDead = 127;

	/// <summary>Velocity for Connection Slur techniques.</summary>
	public const int DefaultEffectConnection = 56;

	/// <summary>Dynamics Shift velocity offset for 'mf'.</summary>
	public int DynamicsShiftMf { get; set; }

	/// <summary>Returns a shallow copy (all properties are value types) — lets the dialog edit settings without mutating the caller.</summary>
	public PlaybackSettings Clone() => new()
	{
		VoiceBaseMelody = VoiceBaseMelody,
		VoiceBaseBass = VoiceBaseBass,
		VoiceBaseOther = VoiceBaseOther,
		DynamicsShiftPp = DynamicsShiftPp,
		DynamicsShiftP = DynamicsShiftP,
		DynamicsShiftMp = DynamicsShiftMp,
		DynamicsShiftMf = DynamicsShiftMf,
		DynamicsShiftF = DynamicsShiftF,
		DynamicsShiftFf = DynamicsShiftFf,
		EffectAccent = EffectAccent,
		EffectPalmMute = EffectPalmMute,
		EffectGhost = EffectGhost,
		EffectDead = EffectDead,
		EffectConnection = EffectConnection,
	};

	/// <summary>
	/// These initial values match the Default* constants; keep both in step when changing defaults.
	/// </summary>
	public int VoiceBaseMelody { get; set; } = 96;
	public int VoiceBaseBass { get; set; } = 96;
	public int VoiceBaseOther { get; set; } = 70;

	public int DynamicsShiftPp { get; set; } = -48;
	public int DynamicsShiftP { get; set; } = -32;
	public int DynamicsShiftMp { get; set; } = -16;
	public int DynamicsShiftF { get; set; } = 16;
	public int DynamicsShiftFf { get; set; } = 31;

	public int EffectAccent { get; set; } = 127;
	public int EffectPalmMute { get; set; } = 76;
	public int EffectGhost { get; set; } = 48;
	public int EffectDead { get; set; } = 127;
	public int EffectConnection { get; set; } = 56;

	/// <summary>
	/// Each new property must also be added to Clone, or the copy silently resets it to its
	/// default.
	/// </summary>
	public PlaybackSettings() {}
}
