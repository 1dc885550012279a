using System.Collections.Generic;
using System.Linq;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.Core.Playback;

/// <summary>
/// Per-soundfont calibration: which GM program each <see cref="GuitarTimbre"/> maps to, whether the soundfont has a
/// GM drum kit, which program Dead Notes use when it doesn't, and whether Accent gets a channel volume boost. Built once
/// from the resolved <see cref="SoundFontKind"/>, so new soundfonts are added as data (one entry here) instead of as
/// scattered checks in the MIDI builder.
/// </summary>
public sealed class SoundFontProfile
{
	/// <summary>
	/// Must contain GuitarTimbre.Steel, because ProgramFor falls back to that key; without it the
	/// lookup throws.
	/// </summary>
	private readonly IReadOnlyDictionary<GuitarTimbre, int> _programs;
	private readonly IReadOnlyList<GuitarTimbre> _supportedTimbres;

	/// <summary>
	/// Private: instances exist only as the two static profiles, selected through For.
	/// </summary>
	private SoundFontProfile(
		SoundFontKind kind,
		IReadOnlyDictionary<GuitarTimbre, int> programs,
		IReadOnlyList<GuitarTimbre> supportedTimbres,
		bool hasDrumKit,
		int? deadNoteProgram,
		bool useAccentChannelVolumeBoost)
	{
		Kind = kind;
		_programs = programs;
		_supportedTimbres = supportedTimbres;
		// HasDrumKit and DeadNoteProgram are meant to be exclusive: a profile with no kit supplies
		// a program for dead notes.
		HasDrumKit = hasDrumKit;
		DeadNoteProgram = deadNoteProgram;
		UseAccentChannelVolumeBoost = useAccentChannelVolumeBoost;
	}

	public SoundFontKind Kind { get; }

	/// <summary>Whether the soundfont has a GM percussion kit — FluidR3 has one; JN lacks one, so dead notes use
	/// <see cref="DeadNoteProgram"/> there instead.</summary>
	public bool HasDrumKit { get; }

	/// <summary>Non-null when the soundfont has no drum kit: the guitar program Dead Notes are played with
	/// (JN uses 35).</summary>
	public int? DeadNoteProgram { get; }

	/// <summary>Timbres this soundfont actually has distinct voices for (FluidR3: Steel and Nylon; JN: Steel, Nylon
	/// and Spanish).</summary>
	public IReadOnlyList<GuitarTimbre> SupportedTimbres => _supportedTimbres;

	/// <summary>Whether voice channels get a CC 7 channel volume boost while Accent is in use (JN only).</summary>
	public bool UseAccentChannelVolumeBoost { get; }

	/// <summary>
	/// Any timbre with no mapping gets the Steel program instead of failing.
	/// </summary>
	public int ProgramFor(GuitarTimbre timbre) => _programs.TryGetValue(timbre, out var program) ? program : _programs[GuitarTimbre.Steel];

	/// <summary>
	/// Spanish is mapped on FluidR3 but unsupported there; it only plays the Nylon program.
	/// </summary>
	public bool Supports(GuitarTimbre timbre) => _supportedTimbres.Contains(timbre);

	/// <summary>
	/// Every kind other than AcousticGuitarsJN, including new or unknown kinds, gets the FluidR3
	/// profile.
	/// </summary>
	public static SoundFontProfile For(SoundFontKind kind) => kind == SoundFontKind.AcousticGuitarsJN ? Jn : FluidR3;

	/// <summary>FluidR3_GM.sf2: stock GM with a drum kit.</summary>
	private static readonly SoundFontProfile FluidR3 = new(
		SoundFontKind.FluidR3,
		new Dictionary<GuitarTimbre, int> { [GuitarTimbre.Steel] = 25, [GuitarTimbre.Nylon] = 24, [GuitarTimbre.Spanish] = 24 },
		[GuitarTimbre.Steel, GuitarTimbre.Nylon],
		hasDrumKit: true,
		deadNoteProgram: null,
		useAccentChannelVolumeBoost: false);

	/// <summary>JN acoustic guitars soundfont: Steel = 8, Nylon = 12, Spanish = 22; no drum kit, so dead notes
	/// use program 35.</summary>
	private static readonly SoundFontProfile Jn = new(
		SoundFontKind.AcousticGuitarsJN,
		new Dictionary<GuitarTimbre, int> { [GuitarTimbre.Steel] = 8, [GuitarTimbre.Nylon] = 12, [GuitarTimbre.Spanish] = 22 },
		[GuitarTimbre.Steel, GuitarTimbre.Nylon, GuitarTimbre.Spanish],
		hasDrumKit: false,
		deadNoteProgram: PlaybackConstants.JnDeadNoteProgramOpenMuted,
		useAccentChannelVolumeBoost: true);
}
