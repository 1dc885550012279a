/*
 * The score holds the title, credits, tracks and score-wide settings, and offers three whole-score
 * passes over note connections. Each pass walks every track, each of the three voices, measures in
 * order and beats in order. For every connected note it finds the same-string note on the voice's
 * next beat through FindNextSameStringNote. It then clears connections that don't fit, copies tie
 * effects forward, or sets the slide direction. Because the tie-effect pass acts on any set Tie
 * flag, running SanitizeOrphanForwardConnections first limits the copying to ties that lead into
 * the same fret.
 */
using GuitarTabBuilder.Core.Music;
using GuitarTabBuilder.Core.Style;
using GuitarTabBuilder.Core.Playback;
using GuitarTabBuilder.Core.IO;

namespace GuitarTabBuilder.Core.Models;

public sealed class Score
{
    /// <summary>
    /// A new score carries the current schema version, so a freshly built score counts as current.
    /// </summary>
    public int SchemaVersion { get; set; } = ScoreFile.CurrentSchemaVersion;
    public string Title { get; set; } = "";
    // Ordered list of credit pairs (label + name). Empties drop on format, so
    // callers can build the list without pre-trimming.
    public List<CreditLine> Credits { get; set; } = new();

    /// <summary>
    /// Produces one track named "Guitar" in standard tuning with capo at fret 0 and a single empty
    /// measure, so editing code always has a measure to work on.
    /// </summary>
    public static Score CreateEmpty(string title = "", string composer = "")
    {
        var track = new Track { Name = "Guitar", Tuning = TuningPresets.Standard, CapoFret = 0 };
        track.Measures.Add(new Measure());
        var score = new Score { Title = title, Tracks = { track } };
        // A null, empty or whitespace-only composer adds no credit, so Credits stays empty.
        if (!string.IsNullOrWhiteSpace(composer))
        {
            // Unlabeled-role default: empty Label drops out of format via CreditLine.Format
            // so the title page prints just the composer name without a prefix.
            score.Credits.Add(new CreditLine { Label = "", Name = composer, Visible = true });
        }
        return score;
    }

    // Returns "" without a title, the title alone without an author, otherwise
    // "Title by Author".
    public static string BuildRunningHeaderDefault(string title, string author)
    {
        // Both inputs are trimmed and may be null. For example, (" Blues ", "  ") gives "Blues",
        // and (" ", "X") gives "".
        var t = title?.Trim();
        if (string.IsNullOrEmpty(t)) return "";
        var a = author?.Trim();
        if (string.IsNullOrEmpty(a)) return t;
        return $"{t} by {a}";
    }

    // Clears forward connections that have no fitting same-string note to lead into.
    public void SanitizeOrphanForwardConnections()
    {
        // Tracks are handled independently, so a connection is never matched across tracks.
        foreach (var track in Tracks)
            SanitizeTrackOrphanForwardConnections(track);
    }

    private static void SanitizeTrackOrphanForwardConnections(Track track)
    {
        // Each voice is scanned on its own, so a note's successor is looked up only in the same
        // voice.
        var realVoices = new[] { Voice.Melody, Voice.Bass, Voice.Other };
        foreach (var voice in realVoices)
        {
            for (var m = 0; m < track.Measures.Count; m++)
            {
                var beats = track.Measures[m].GetBeats(voice);
                for (var b = 0; b < beats.Count; b++)
                {
                    var beat = beats[b];
                    // Rest beats are skipped, so any flags on their notes stay as they are.
                    if (beat.IsRest) continue;
                    foreach (var note in beat.Notes)
                    {
                        if (!note.Effects.HasForwardConnection) continue;
                        var nextOnString = FindNextSameStringNote(track, voice, m, b, note.StringIndex);
                        SanitizeNoteForwardConnections(note, nextOnString);
                    }
                }
            }
        }
    }

    // Returns null at end-of-score — the connection has nothing to bridge to.
    private static Note? FindNextSameStringNote(Track track, Voice voice, int measureIdx, int beatIdxInMeasure, int stringIndex)
    {
        // The successor is the next beat in this measure, or else only the first beat of the
        // following measure. An empty following measure gives null even when later measures have
        // beats. Repeats and jumps are not followed.
        var beats = track.Measures[measureIdx].GetBeats(voice);
        Beat? next = null;
        if (beatIdxInMeasure + 1 < beats.Count)
        {
            next = beats[beatIdxInMeasure + 1];
        }
        else if (measureIdx + 1 < track.Measures.Count)
        {
            var nextMeasureBeats = track.Measures[measureIdx + 1].GetBeats(voice);
            if (nextMeasureBeats.Count > 0) next = nextMeasureBeats[0];
        }
        // A rest or a beat with no note on this string ends the connection. If several notes share
        // the string, the first one is used.
        if (next is null || next.IsRest) return null;
        return next.Notes.FirstOrDefault(n => n.StringIndex == stringIndex);
    }

    // A tie needs the same fret on the next note; hammer-on, pull-off and slide
    // need a different one.
    private static void SanitizeNoteForwardConnections(Note note, Note? nextSameStringNote)
    {
        // With no successor, all four forward markers are cleared, including the tie.
        if (nextSameStringNote is null)
        {
            note.Effects.ClearForwardConnections();
            return;
        }

        // For example, fret 5 tied into fret 7 loses the tie but keeps a hammer-on. Fret 5
        // hammered into fret 5 loses the hammer-on, pull-off and slide but keeps the tie. Whether
        // a hammer-on or pull-off matches the pitch direction is not checked.
        var sameFret = note.Fret == nextSameStringNote.Fret;

        if (note.Effects.Tie && !sameFret) note.Effects.Tie = false;
        if (sameFret)
        {
            if (note.Effects.HammerOn) note.Effects.HammerOn = false;
            if (note.Effects.PullOff) note.Effects.PullOff = false;
            if (note.Effects.Slide != SlideType.None) note.Effects.Slide = SlideType.None;
        }
    }

    // Copies ghost, harmonic and vibrato from each tied note onto the note it ties into.
    public void SanitizeTieChainEffects()
    {
        // Beats are visited in playing order, so in a chain A→B→C, B is overwritten before it is
        // visited, and A's values reach C.
        foreach (var track in Tracks)
            SanitizeTrackTieChainEffects(track);
    }

    private static void SanitizeTrackTieChainEffects(Track track)
    {
        var realVoices = new[] { Voice.Melody, Voice.Bass, Voice.Other };
        foreach (var voice in realVoices)
        {
            for (var m = 0; m < track.Measures.Count; m++)
            {
                var beats = track.Measures[m].GetBeats(voice);
                for (var b = 0; b < beats.Count; b++)
                {
                    var beat = beats[b];
                    if (beat.IsRest) continue;
                    foreach (var note in beat.Notes)
                    {
                        if (!note.Effects.Tie) continue;
                        var next = FindNextSameStringNote(track, voice, m, b, note.StringIndex);
                        if (next is null) continue;
                        // These are plain assignments, including false and None, so the target's
                        // own ghost, harmonic and vibrato settings are replaced, not merged.
                        next.Effects.Ghost = note.Effects.Ghost;
                        next.Effects.Harmonic = note.Effects.Harmonic;
                        next.Effects.HarmonicTouchFret = note.Effects.HarmonicTouchFret;
                        next.Effects.Vibrato = note.Effects.Vibrato;
                    }
                }
            }
        }
    }

    // Direction is a rendering concern — drive it off ascending or descending fret pitch.
    public void NormalizeSlideDirections()
    {
        // For example, a note at fret 3 marked ShiftDown that leads to fret 7 on the same string
        // becomes ShiftUp.
        foreach (var track in Tracks)
            NormalizeTrackSlideDirections(track);
    }

    private static void NormalizeTrackSlideDirections(Track track)
    {
        var realVoices = new[] { Voice.Melody, Voice.Bass, Voice.Other };
        foreach (var voice in realVoices)
        {
            for (var m = 0; m < track.Measures.Count; m++)
            {
                var beats = track.Measures[m].GetBeats(voice);
                for (var b = 0; b < beats.Count; b++)
                {
                    var beat = beats[b];
                    if (beat.IsRest) continue;
                    foreach (var note in beat.Notes)
                    {
                        if (!note.Effects.Slide.IsConnected()) continue;
                        var nextOnString = FindNextSameStringNote(track, voice, m, b, note.StringIndex);
                        // Without a successor, or when the frets are equal, there is no direction
                        // to derive, so the slide stays as stored.
                        if (nextOnString is null || nextOnString.Fret == note.Fret) continue;

                        var isUp = nextOnString.Fret > note.Fret;
                        note.Effects.Slide = ResolveSlideDirection(note.Effects.Slide, isUp);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The slide family (shift, legato, glissando) is kept and only the direction changes. None and
    /// any other value come back unchanged.
    /// </summary>
    private static SlideType ResolveSlideDirection(SlideType current, bool up) => current switch
    {
        SlideType.ShiftUp or SlideType.ShiftDown =>
            up ? SlideType.ShiftUp : SlideType.ShiftDown,
        SlideType.LegatoUp or SlideType.LegatoDown =>
            up ? SlideType.LegatoUp : SlideType.LegatoDown,
        SlideType.GlissandoUp or SlideType.GlissandoDown =>
            up ? SlideType.GlissandoUp : SlideType.GlissandoDown,
        _ => current,
    };

    public string RunningHeader { get; set; } = "";

    /// <summary>
    /// Tempo, TimeSignature, KeySignature and SwingFeel are score-wide starting values.
    /// TrackChangeExtensions replaces them with each track's per-measure changes.
    /// </summary>
    public double Tempo { get; set; } = MusicConstants.DefaultTempo;

    public TimeSignature TimeSignature { get; set; } = TimeSignature.FourFour;
    public KeySignature KeySignature { get; set; } = KeySignature.CMajor;
    public List<Track> Tracks { get; set; } = new();

    public HeaderDisplay HeaderDisplay { get; set; } = new();

    public Stylesheet Stylesheet { get; set; } = new();
    public PlaybackSettings PlaybackSettings { get; set; } = new();

    public bool ShowDynamics { get; set; } = true;

    public GuitarTabBuilder.Core.Music.SwingFeelKind SwingFeel { get; set; }

    public bool AutoConcertKey { get; set; }

    public string FirstPageFooter { get; set; } = "";

    /// <summary>
    /// Each flag applies to one voice's rests only.
    /// </summary>
    public bool HideMelodyRests { get; set; }
    public bool HideBassRests { get; set; }
    public bool HideOtherRests { get; set; }
}
