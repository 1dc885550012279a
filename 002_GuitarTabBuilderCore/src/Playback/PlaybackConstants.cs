using System.Collections.Generic;

namespace GuitarTabBuilder.Core.Playback;

/// <summary>Playback tunables. Grouped into categories below; keep semantics here when adjusting behavior.</summary>
public static class PlaybackConstants
{
	// --- MIDI mapping & instruments ---

	public const int ChannelMelody = 0;
	/// <summary>
	/// Voice channels are 0..5 and 10..15, which leaves 6..8 for Dead Notes and 9 for GM
	/// percussion, so no voice ever lands on the drum channel.
	/// </summary>
	public const int ChannelBass = 1;
	public const int ChannelOther = 2;
	public const int ChannelMelodyUnison = 3;
	public const int ChannelBassUnison = 4;
	public const int ChannelOtherUnison = 5;
	/// <summary>
	/// Overflow channels start at 10 to skip the drum channel 9; each voice group gets two of them.
	/// </summary>
	public const int ChannelMelodyOverflow1 = 10;
	public const int ChannelMelodyOverflow2 = 11;
	public const int ChannelBassOverflow1 = 12;
	public const int ChannelBassOverflow2 = 13;
	public const int ChannelOtherOverflow1 = 14;
	public const int ChannelOtherOverflow2 = 15;

	/// <summary>MIDI velocity range (1..127).</summary>
	public const double MidiVelocityMin = 1;
	/// <summary>
	/// Kept as double so velocity arithmetic can clamp without casting; 0 is left out because a
	/// note-on with velocity 0 acts as a note-off in MIDI.
	/// </summary>
	public const double MidiVelocityMax = 127;

	/// <summary>UI slider range for Dynamics Shift.</summary>
	public const double DynamicsShiftSliderMin = -64;
	/// <summary>
	/// The slider range is asymmetric: from the default base of 96, -64 still reaches 32 and +32
	/// reaches 128, which is then clamped to 127.
	/// </summary>
	public const double DynamicsShiftSliderMax = 32;

	public const int VelocityDialogRestartDebounceMs = 200;
	public const int VelocityDefault = 96;
	public const int VelocityAccent = 127;
	public const int VelocityPalmMute = 76;
	/// <summary>
	/// Gate ratios are fractions of the written duration; 0.95 at 500 ms sounds for 475 ms, which
	/// leaves a short gap before the next onset.
	/// </summary>
	public const double GateRatioDefault = 0.95;
	public const double GateRatioStaccato = 0.4;
	public const double GateRatioPalmMute = 0.35;
	public const int SampleRateHz = 44100;
	public const int AudioChannels = 2;

	/// <summary>WASAPI initial buffer latency for <c>WasapiOut</c>.</summary>
	public const int WasapiLatencyMs = 100;

	/// <summary>Ms after first pump to verify playback advanced (watchdog before fallback).</summary>
	public const int PlaybackWatchdogStartCheckMs = 500;

	/// <summary>Minimum ms increase considered progress.</summary>
	public const double PlaybackWatchdogProgressEpsilonMs = 0.5;

	/// <summary>Tiny noise amplitude keeping the WASAPI buffer full.</summary>
	public const double KeepAliveNoisePeak = 0.0001;

	// --- Time & tempo ---

	public const double MsPerMinute = 60000;
	/// <summary>
	/// Converts whole-note fractions to quarters, e.g. 1/8 becomes 0.5 quarters; at 120 BPM that is
	/// 0.5 * 60000 / 120 = 250 ms.
	/// </summary>
	public const double QuartersPerWhole = 4;

	/// <summary>14-bit MIDI pitch bend: no offset / full ±range.</summary>
	public const int PitchBendCenter = 8192;

	/// <summary>
	/// 14-bit range 0..16383 with 8192 at the center; with a 2-semitone range, one semitone up is
	/// 8192 + 8192/2 = 12288.
	/// </summary>
	public const int PitchBendMax = 16383;
	/// <summary>Must match synth pitch-bend sensitivity (RPN 0) at playback start (2 = ±2 semitones).</summary>
	public const int PitchBendRangeSemitones = 2;

	/// <summary>Total duration of the bend-up ramp from 0 to the target, in ms.</summary>
	public const double BendRampDurationMs = 80;

	/// <summary>Number of PB messages emitted along the bend-up ramp (linear steps).</summary>
	public const int BendRampSteps = 8;

	/// <summary>Vibrato rate in Hz.</summary>
	public const double VibratoFrequencyHz = 5.0;

	/// <summary>Vibrato amplitude in ± semitones (sinusoid peak, mapped to PB payload).</summary>
	public const double VibratoAmplitudeSemitones = 0.2;

	/// <summary>PB refresh interval while vibrato is active, in ms.</summary>
	public const double VibratoStepMs = 25;

	/// <summary>Max quarter-note difference to treat two note-onsets as the same simultaneous chord.</summary>
	public const double FermataOnsetEpsilonQ = 1e-9;

	/// <summary>Decimal digits for the fallback Dictionary key on the rare non-fermata timbre path.</summary>
	public const int FermataOnsetKeyRoundingDigits = 6;

	/// <summary>Per-string stagger for fast pick arpeggio (ms).</summary>
	public const double ArpeggioStringIntervalMs = 40;

	/// <summary>Upper bound for the total arpeggio spread (from the chord's first onset to its
	/// last onset), as a fraction of the gap to the next onset.</summary>
	public const double ArpeggioMaxSpreadFractionOfGap = 1.0 / 3.0;

	/// <summary>Per-string stagger for the Cutting Strumming arpeggio: very fast,
	/// nearly simultaneous chord rather than the deliberate "roll" of a downstroke.</summary>
	public const double CuttingStringIntervalMs = 8.0;

	// --- Note-on ordering & durations ---

	/// <summary>Onsets within this distance are the same chord (roll / sort).</summary>
	public const double SameTimeNoteOnEpsilonMs = 0.001;

	/// <summary>Minimum gate for roll notes, in ms.</summary>
	public const double RollMinGateMs = 10;

	/// <summary>Stagger between notes for unison voices playing the same pitch at the same time,
	/// so they are heard as several instruments instead of one doubled instrument.</summary>
	public const double UnisonStaggerMs = 15.0;

	/// <summary>Hammer-on / pull-off velocity.</summary>
	public const int VelocityHammerPull = 56;

	/// <summary>Candidate note outlasts the legato by this much (source "rings" under the new onset).</summary>
	public const double HammerPullOverlapMs = 30.0;

	/// <summary>Grace note duration.</summary>
	public const double GraceDurationMs = 70.0;

	/// <summary>Limit on-beat grace to ≤ 50% of the main note.</summary>
	public const double GraceOnBeatMaxFractionOfNote = 0.5;

	/// <summary>
	/// Slide-in and slide-out notes start or end this many frets away from the target.
	/// </summary>
	public const int SlideInOutFretSpan = 2;
	public const double SlideBendDurationMs = 150.0;
	/// <summary>NoteOff lead for Shift Slide source (notehead ends before target onset).</summary>
	public const double ShiftSlideNoteOffLeadMs = 5.0;

	/// <summary>Trill re-articulations per whole note (32 = 1/128 grace notes).</summary>
	public const int TrillSubdivisionPerWhole = 32;

	/// <summary>Minimum number of segments (notes) an extended trill is unrolled into.</summary>
	public const int TrillMinSegments = 2;

	// --- GM drums & dead notes ---

	/// <summary>GM percussion channel is always 9 (0-based).</summary>
	public const int DrumChannel = 9;

	/// <summary>GM drum key for Dead Notes.</summary>
	public const int DrumNoteDead = 37;

	/// <summary>Fallback A1 when the soundfont has no per-note drum program — wood click for Golpe Finger.</summary>
	public const int DrumNoteGolpeFinger = 33;

	/// <summary>Fallback when the soundfont has no per-note drum program — body thud for Golpe Thumb.</summary>
	public const int DrumNoteGolpeThumb = 32;

	/// <summary>Fallback drum keys for Golpe Finger / Golpe Thumb.</summary>
	public const int GolpeFallbackKeyFinger = 48;
	/// <summary>
	/// These fallback keys are separate from the DrumNoteGolpe* keys above; keep the two pairs
	/// distinct when changing either.
	/// </summary>
	public const int GolpeFallbackKeyThumb = 40;

	/// <summary>Dedicated Dead Note channels, so the guitar channels never mix dead-note events with pitched ones.</summary>
	public const int DeadNoteChannel = 6;
	/// <summary>
	/// Layer channels 7 and 8 let several dead notes overlap without cutting each other off on
	/// channel 6.
	/// </summary>
	public const int DeadNoteChannelLayer = 7;
	public const int DeadNoteChannelLayer2 = 8;

	/// <summary>
	/// Golpe is always played at full velocity with a fixed short gate, independent of dynamics.
	/// </summary>
	public const int VelocityGolpe = 127;
	public const double GolpeGateMs = 60;

	/// <summary>Percentage of the note's base gate the Dead Note articulates for: lower gate = shorter note.</summary>
	public const double GateRatioDead = 0.18;

	/// <summary>Dead Note velocity used when no dynamic is set (and no Accent / Palm Mute).</summary>
	public const int VelocityDeadFallback = 127;

	/// <summary>Fallback gate in ms for Dead Notes: a very short gate is enough for mute.</summary>
	public const int GateMsDeadFallback = 10;

	/// <summary>JN program used for Dead Notes.</summary>
	public const int JnDeadNoteProgramOpenMuted = 35;

	// --- Channel volumes (CC 7) ---

	/// <summary>MIDI controller number for Channel Volume MSB.</summary>
	public const int CcChannelVolumeMsb = 7;

	/// <summary>CC 7 Channel Volume MSB applied to each boosted Dead Note channel at playback setup.</summary>
	public const int ChannelVolumeDeadBoost = 127;

	/// <summary>CC 7 Channel Volume MSB applied to standard (non-Dead-Note) melodic channels at playback setup.</summary>
	public const int ChannelVolumeDefault = 100;

	/// <summary>Minimum CC 7 Channel Volume MSB on voice channels while any timbre uses Accent.</summary>
	public const int ChannelVolumeAccentBoost = 127;

	// --- Effects & ornaments (velocity) ---

	/// <summary>Ghost Notes velocity.</summary>
	public const int VelocityGhost = 48;

	// --- UI & auxiliary ---

	public const int PreviewNoteDurationMs = 800;
	/// <summary>
	/// Matches VelocityDefault so auditioned notes sound as loud as an unmarked note in playback.
	/// </summary>
	public const int PreviewNoteVelocity = 96;

	// --- Voice channel groups ---

	public static readonly IReadOnlyList<int> MelodyChannels =
		[ChannelMelody, ChannelMelodyUnison, ChannelMelodyOverflow1, ChannelMelodyOverflow2];

	/// <summary>
	/// In each group the order is base, unison, overflow1, overflow2; indexing code may rely on
	/// that order.
	/// </summary>
	public static readonly IReadOnlyList<int> BassChannels =
		[ChannelBass, ChannelBassUnison, ChannelBassOverflow1, ChannelBassOverflow2];

	public static readonly IReadOnlyList<int> OtherChannels =
		[ChannelOther, ChannelOtherUnison, ChannelOtherOverflow1, ChannelOtherOverflow2];

	/// <summary>
	/// Must list every voice channel exactly once; channel setup presumably walks this list, so a
	/// channel missing here would be left unconfigured.
	/// </summary>
	public static readonly IReadOnlyList<int> AllVoiceChannels =
		[ChannelMelody, ChannelBass, ChannelOther, ChannelMelodyUnison, ChannelBassUnison, ChannelOtherUnison,
		 ChannelMelodyOverflow1, ChannelMelodyOverflow2, ChannelBassOverflow1, ChannelBassOverflow2,
		 ChannelOtherOverflow1, ChannelOtherOverflow2];

	/// <summary>
	/// Channel 8 is kept out of DeadNoteChannelsBoosted below, so it keeps the default CC 7 volume.
	/// </summary>
	public static readonly IReadOnlyList<int> DeadNoteChannelsAll =
		[DeadNoteChannel, DeadNoteChannelLayer, DeadNoteChannelLayer2];

	public static readonly IReadOnlySet<int> DeadNoteChannelsBoosted =
		new HashSet<int> { DeadNoteChannel, DeadNoteChannelLayer };
}
