using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App.Editing;

// Hairpins, chord symbol and bass hint, arpeggio / stroke queries,
// cejilla spans, left-hand / right-hand finger numbers, and
// shift/legato slide toggles.
public sealed partial class NoteEditor
{
    // ||| Hairpins (crescendo / diminuendo) |||
    // Collects the beats of all voices at each anchor time: the beats at
    // the first anchor, the beats at the last anchor, and the beats at the
    // anchors in between. Anchors are the selected slots, or the cursor
    // time when there is no selection. Used by SetHairpin to place
    // HairpinStart on the first beats and HairpinEnd on the last ones.
    private (List<Beat> First, List<Beat> Last, List<Beat> Middle)? CollectAllVoiceBeatsForHairpin()
    {
        // Hairpins are not edited while all voices are shown; SetHairpin checks this as well.
        if (C.ShowAllVoices) return null;
        var track = Track;
        if (track == null) return null;

        var anchorTimes = new List<(int measureIdx, Rational time)>();
        var selection = GetEffectiveRange();
        if (selection is { } range)
        {
            foreach (var (measureIdx, beatIdx) in EnumerateSlotsInRange(track, range))
                anchorTimes.Add((measureIdx, GetSlotTimePosition(measureIdx, beatIdx)));
        }
        else
        {
            if (C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count) return null;
            anchorTimes.Add((C.MeasureIndex, GetCurrentCursorTime(track.Measures[C.MeasureIndex])));
        }
        if (anchorTimes.Count == 0) return null;

        var first = new List<Beat>();
        var last = new List<Beat>();
        var middle = new List<Beat>();
        for (var i = 0; i < anchorTimes.Count; i++)
        {
            var (mIdx, time) = anchorTimes[i];
            // With two anchors there are no middle beats; each anchor is collected into exactly
            // one bucket.
            var bucket = i == 0 ? first : i == anchorTimes.Count - 1 ? last : middle;
            CollectBeatsAtTime(track.Measures[mIdx], time, bucket);
        }
        // Single-anchor case: the beats only land in first, so copy them
        // into last as well; the hairpin then starts and ends on the same beat.
        if (anchorTimes.Count == 1) last.AddRange(first);
        return (first, last, middle);
    }

    public void SetHairpin(HairpinKind kind)
    {
        if (kind == HairpinKind.None) return;
        if (C.ShowAllVoices) return;
        var buckets = CollectAllVoiceBeatsForHairpin();
        if (buckets is not { } b) return;
        var (first, last, middle) = b;
        if (first.Count == 0 || last.Count == 0) return;
        ExecuteWithHistory($"Set hairpin {kind}", () =>
        {
            // If the first beat already starts this hairpin kind, toggle it off.
            var alreadyHas = first.Any(b => b.HairpinStart == kind) && last.Any(b => b.HairpinEnd);
            // Clear any existing hairpin marks from the chosen beats first so
            // re-choosing a kind replaces the mark rather than stacking.
            foreach (var b in first)
            {
                b.HairpinStart = HairpinKind.None;
                b.HairpinEnd = false;
            }
            foreach (var b in middle)
            {
                b.HairpinStart = HairpinKind.None;
                b.HairpinEnd = false;
            }
            foreach (var b in last)
            {
                b.HairpinStart = HairpinKind.None;
                b.HairpinEnd = false;
            }
            if (!alreadyHas)
            {
                foreach (var b in first) b.HairpinStart = kind;
                foreach (var b in last) b.HairpinEnd = true;
            }
            _doc.IsModified = true;
            C.NotifyChanged();
        });
    }

    // ||| Chord Symbol + Bass |||
    public KeySignature CurrentEffectiveKeySignature()
        => GetEffectiveKeySignatureBefore(C.MeasureIndex + 1);

    // Bass note of the current beat's lowest-string note as ASCII root + accidentals
    // (e.g. "F#", "Bb"). Returns null when there's no bass note (rest, or not in
    // the Bass voice).
    public string? CurrentBeatBassNoteAscii()
    {
        if (C.CurrentVoice != Voice.Bass) return null;
        var track = Track;
        if (track == null) return null;
        if (C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count) return null;
        var beats = CurrentBeats(track.Measures[C.MeasureIndex]);
        var beatIdx = RealBeatIndex();
        if (beatIdx < 0 || beatIdx >= beats.Count) return null;
        var beat = beats[beatIdx];
        if (beat.IsRest || beat.Notes.Count == 0) return null;
        Note? lowest = null;
        foreach (var n in beat.Notes)
            if (lowest == null || n.StringIndex > lowest.StringIndex) lowest = n;
        if (lowest == null) return null;
        var key = CurrentEffectiveKeySignature();
        return ChordSymbolFormatter.MidiToRootAscii(
            PitchConverter.ToWrittenMidi(lowest.StringIndex, lowest.Fret, lowest.Effects.Harmonic, lowest.Effects.HarmonicTouchFret, track.Tuning, track.CapoFret, Score.AutoConcertKey), key);
    }

    // Build the inputs the chord estimator needs for the current beat: all sounding pitch classes across voices,
    // bass pitch class, effective key, and the symbol from the preceding chord-bearing beat. Returns null if no
    // beat is selected or nothing sounds.
    public ChordEstimationContext? CurrentBeatChordEstimationContext()
    {
        var track = Track;
        if (track == null) return null;
        if (C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count) return null;
        var measure = track.Measures[C.MeasureIndex];
        var beatIdx = RealBeatIndex();
        if (beatIdx < 0) return null;
        var voiceBeats = CurrentBeats(measure);
        if (beatIdx >= voiceBeats.Count) return null;

        var beatStart = Rational.Zero;
        for (var i = 0; i < beatIdx; i++) beatStart += voiceBeats[i].Duration.Length();
        var beatEnd = beatStart + voiceBeats[beatIdx].Duration.Length();
        // If a non-rest Bass beat covers the start of the current beat, the window is widened to
        // that Bass beat's end. Notes from other voices sounding under a held bass then count
        // toward the chord.
        var bassBeats = measure.GetBeats(Voice.Bass);
        var prel = Rational.Zero;
        foreach (var pb in bassBeats)
        {
            var pe = prel + pb.Duration.Length();
            if (prel <= beatStart && beatStart < pe && !pb.IsRest && pb.Notes.Count > 0)
            {
                beatEnd = pe;
                break;
            }
            prel = pe;
        }

        var pcs = new List<int>();
        int? bassMidi = null;
        int? bassVoiceMidi = null;
        foreach (var v in AllVoices)
        {
            var beats = measure.GetBeats(v);
            var t = Rational.Zero;
            foreach (var b in beats)
            {
                var beatEndT = t + b.Duration.Length();
                // Half-open overlap test: a beat ending exactly at beatStart, or starting exactly
                // at beatEnd, is left out.
                if (t < beatEnd && beatEndT > beatStart && !b.IsRest)
                {
                    foreach (var n in b.Notes)
                    {
                        var m = PitchConverter.ToWrittenMidi(n.StringIndex, n.Fret, n.Effects.Harmonic, n.Effects.HarmonicTouchFret, track.Tuning, track.CapoFret, Score.AutoConcertKey);
                        // Double modulo keeps the pitch class in 0..11 even if the MIDI value is
                        // negative; e.g. -1 gives 11, not -1.
                        pcs.Add(((m % MusicConstants.SemitonesPerOctave) + MusicConstants.SemitonesPerOctave) % MusicConstants.SemitonesPerOctave);
                        if (bassMidi == null || m < bassMidi.Value) bassMidi = m;
                        // Track the lowest Bass-voice note separately; it takes precedence as the bass
                        // over the lowest note across all voices.
                        if (v == Voice.Bass)
                            if (bassVoiceMidi == null || m < bassVoiceMidi.Value) bassVoiceMidi = m;
                    }
                }
                // Beats are in time order, so once a beat starts at or after the window end, no
                // later beat can overlap it.
                if (t >= beatEnd) break;
                t = beatEndT;
            }
        }
        // A window where every overlapping beat is a rest or has no notes returns null rather than
        // an empty context.
        if (pcs.Count == 0) return null;

        // The lowest Bass-voice note wins as bass even if another voice plays lower; the overall
        // lowest is used only when Bass has nothing sounding.
        int? bassPc = bassVoiceMidi != null ? ((bassVoiceMidi.Value % MusicConstants.SemitonesPerOctave) + MusicConstants.SemitonesPerOctave) % MusicConstants.SemitonesPerOctave
                    : bassMidi != null ? ((bassMidi.Value % MusicConstants.SemitonesPerOctave) + MusicConstants.SemitonesPerOctave) % MusicConstants.SemitonesPerOctave
                    : null;

        var prevChord = FindPreviousChordSymbol(track, C.MeasureIndex, beatStart);
        return new ChordEstimationContext
        {
            PitchClasses = pcs,
            BassPitchClass = bassPc,
            Key = CurrentEffectiveKeySignature(),
            PreviousChordSymbol = prevChord
        };
    }

    // Finds the most recent beat before currentT that has a chord symbol, scanning backward from the current measure.
    // Within a single measure, checks all voices for the latest (highest time) chord-bearing beat before currentT.
    // If the current measure has no chord, walks backward to earlier measures across all voices.
    private string? FindPreviousChordSymbol(Track track, int currentMeasureIdx, Rational currentT)
    {
        var measure = track.Measures[currentMeasureIdx];
        string? sameMeasureBest = null;
        // Starting at -1 lets a chord on the beat at time zero (t = 0 > -1) be picked up.
        var sameMeasureBestT = new GuitarTabBuilder.Core.Music.Rational(-1, 1);
        foreach (var vid in AllVoices)
        {
            var beats = measure.GetBeats(vid);
            var t = GuitarTabBuilder.Core.Music.Rational.Zero;
            foreach (var b in beats)
            {
                // Strict t < currentT excludes the current beat's own chord symbol. Among voices,
                // the latest start time wins; on a tie the first voice in AllVoices keeps it.
                if (t < currentT && !string.IsNullOrEmpty(b.ChordSymbol) && t > sameMeasureBestT)
                {
                    sameMeasureBest = b.ChordSymbol;
                    sameMeasureBestT = t;
                }
                t += b.Duration.Length();
            }
        }
        if (sameMeasureBest != null) return sameMeasureBest;

        // Earlier measures have no time bound, so the last chord-bearing beat in the nearest
        // earlier measure is taken.
        for (var mIdx = currentMeasureIdx - 1; mIdx >= 0; mIdx--)
        {
            var earlier = track.Measures[mIdx];
            string? earlierBest = null;
            var earlierBestT = new GuitarTabBuilder.Core.Music.Rational(-1, 1);
            foreach (var vid in AllVoices)
            {
                var beats = earlier.GetBeats(vid);
                var t = GuitarTabBuilder.Core.Music.Rational.Zero;
                foreach (var b in beats)
                {
                    if (!string.IsNullOrEmpty(b.ChordSymbol) && t > earlierBestT)
                    {
                        earlierBest = b.ChordSymbol;
                        earlierBestT = t;
                    }
                    t += b.Duration.Length();
                }
            }
            if (earlierBest != null) return earlierBest;
        }
        return null;
    }

    public string? CurrentBeatChordSymbol()
    {
        var track = Track;
        if (track == null) return null;
        if (C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count) return null;
        var beats = CurrentBeats(track.Measures[C.MeasureIndex]);
        var idx = RealBeatIndex();
        if (idx < 0) return null;
        // Only the lower bound is checked here, so RealBeatIndex must lie within the current
        // voice's beats.
        return beats[idx].ChordSymbol;
    }

    public void SetCurrentBeatChordSymbol(string? text)
    {
        if (C.ShowAllVoices) return;
        ExecuteWithHistory("Set chord symbol", () =>
        {
            var track = Track;
            if (track == null) return;
            if (C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count) return;
            var beats = CurrentBeats(track.Measures[C.MeasureIndex]);
            var idx = RealBeatIndex();
            if (idx < 0) return;
            // An empty string is stored as null, so clearing and setting "" behave the same.
            beats[idx].ChordSymbol = string.IsNullOrEmpty(text) ? null : text;
            _doc.IsModified = true;
            C.NotifyChanged();
        });
    }

    // ||| Arpeggio |||
    public ArpeggioDirection CurrentBeatArpeggio()
    {
        foreach (var b in CollectAllVoiceBeatsAtCursorTime())
            if (b.Arpeggio != ArpeggioDirection.None) return b.Arpeggio;
        return ArpeggioDirection.None;
    }

    // ||| Cejilla / Barre |||
    //
    // Cejilla spans every beat the barre is applied to: the first beat carries the text and CejillaText,
    // the last beat carries CejillaEnd. Selection (or default selection) drives the range; without one the
    // single beat at the cursor is used. Single-beat spans are valid and produce text-with-no-bracket.
    // Read the cejilla text at the current beat (or at the first selected
    // beat that carries one when there's an active selection). Returns
    // null when there is no cejilla or no track is loaded.
    public string? CurrentBeatCejillaText()
    {
        var track = Track;
        if (track == null) return null;
        var selection = GetEffectiveRange();
        if (selection is { } range)
        {
            foreach (var mIdx in EnumerateRangeMeasures(track, range, false))
            {
                var measure = track.Measures[mIdx];
                var voiceBeats = measure.GetBeats(C.CurrentVoice);
                foreach (var bIdx in SelectedVoiceBeatIndices(track, range, mIdx))
                {
                    var t = GetCejillaTextAtTime(measure, BeatStartTime(voiceBeats, bIdx));
                    if (t != null) return t;
                }
            }
            return null;
        }
        if (C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count) return null;
        var cur = track.Measures[C.MeasureIndex];
        var start = TryGetCurrentVoiceBeatStartTime(cur);
        if (start == null) return null;
        return GetCejillaTextAtTime(cur, start.Value);
    }

    // Set / clear the cejilla text on the source beat and its span end.
    // A null or empty text clears the cejilla and its end-marker.
    public void SetCurrentBeatCejilla(string? text)
    {
        if (C.ShowAllVoices) return;
        ExecuteWithHistory("Set cejilla", () =>
        {
            var track = Track;
            if (track == null) return;
            var selection = GetEffectiveRange();
            if (selection is { } range)
            {
                var selectedBeats = CollectBeatsInRange(range);
                // An empty range leaves existing cejilla marks untouched. The history entry is
                // still recorded.
                if (selectedBeats.Count == 0) return;
                // Always clear the old cejilla first so re-applying moves the span
                // (and a null/empty text removes it).
                foreach (var mIdx in EnumerateRangeMeasures(track, range, false))
                {
                    var rangeMeasure = track.Measures[mIdx];
                    var voiceBeats = rangeMeasure.GetBeats(C.CurrentVoice);
                    foreach (var bIdx in SelectedVoiceBeatIndices(track, range, mIdx))
                        ClearCejillaAtTime(rangeMeasure, BeatStartTime(voiceBeats, bIdx));
                }
                if (!string.IsNullOrEmpty(text))
                {
                    // A span covering one beat puts both the text and the end marker on that beat.
                    selectedBeats[0].CejillaText = text;
                    selectedBeats[^1].CejillaEnd = true;
                }
                _doc.IsModified = true;
                C.NotifyChanged();
                return;
            }
            if (C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count) return;
            var measure = track.Measures[C.MeasureIndex];
            var start = TryGetCurrentVoiceBeatStartTime(measure);
            if (start == null) return;
            // Clear any existing cejilla markers from beats in the same time bin across all voices.
            ClearCejillaAtTime(measure, start.Value);
            // A null or empty text still marks the document modified, even if nothing was there to
            // clear.
            if (string.IsNullOrEmpty(text))
            {
                // Clear-cejilla path: leave CejillaText/CejillaEnd
                // off every beat in the bin.
                _doc.IsModified = true;
                C.NotifyChanged();
                return;
            }
            // Default: single-beat span.
            var beats = CurrentBeats(measure);
            var beatIdx = RealBeatIndex();
            // This check runs after ClearCejillaAtTime, but TryGetCurrentVoiceBeatStartTime
            // already rejected a negative index.
            if (beatIdx < 0) return;
            var b = beats[beatIdx];
            b.CejillaText = text;
            b.CejillaEnd = true;
            _doc.IsModified = true;
            C.NotifyChanged();
        });
    }

    // Start-time helpers for hairpin / cejilla anchoring.
    private Rational? TryGetCurrentVoiceBeatStartTime(Measure measure)
    {
        var beats = CurrentBeats(measure);
        var bIdx = RealBeatIndex();
        if (bIdx < 0 || bIdx >= beats.Count) return null;
        return BeatStartTime(beats, bIdx);
    }

    private Rational GetCurrentCursorTime(Measure measure)
        => TryGetCurrentVoiceBeatStartTime(measure) is { } t
            ? t
            : GetSlotTimePosition(C.MeasureIndex, C.BeatIndex);

    private static Rational BeatStartTime(List<Beat> beats, int beatIdx)
    {
        var s = Rational.Zero;
        // Start time is the sum of the durations of the preceding beats; e.g. two quarters before
        // index 2 give 1/2.
        for (var i = 0; i < beatIdx; i++) s += beats[i].Duration.Length();
        return s;
    }

    // Cejilla text at a time across voices.
    private static string? GetCejillaTextAtTime(Measure measure, Rational time)
    {
        foreach (var v in AllVoices)
        {
            var t = Rational.Zero;
            foreach (var b in measure.GetBeats(v))
            {
                // Only a beat that starts exactly at `time` matches. A beat that merely overlaps
                // `time` is ignored.
                if (t == time)
                {
                    if (!string.IsNullOrEmpty(b.CejillaText)) return b.CejillaText;
                    // The first beat starting at `time` decides for this voice, even if it has no
                    // text. The search then moves on to the next voice.
                    break;
                }
                t += b.Duration.Length();
                // Stops once the running time passes `time`, because no later beat in this voice
                // can start there.
                if (t > time) break;
            }
        }
        return null;
    }

    // Clear cejilla markers from the beat in each voice that starts exactly at `time`.
    private static void ClearCejillaAtTime(Measure measure, Rational time)
    {
        foreach (var v in AllVoices)
        {
            var t = Rational.Zero;
            foreach (var b in measure.GetBeats(v))
            {
                if (t == time)
                {
                    b.CejillaText = null;
                    b.CejillaEnd = false;
                    break;
                }
                t += b.Duration.Length();
                if (t > time) break;
            }
        }
    }

    // ||| Left Hand Finger |||
    public void SetLeftFinger(int finger) => ToggleNoteEffectOnCurrent(
        $"Set left finger {finger}",
        e => e.LeftHandFinger = finger is >= MusicConstants.MinLeftHandFinger and <= MusicConstants.MaxLeftHandFinger ? finger : 0);

    // ||| Right Hand Finger |||
    public void SetRightHandFinger(Fingering finger) => ToggleNoteEffectOnCurrent(
        $"Set right finger {finger}",
        e => e.Fingering = finger);

    // ||| Clear All Fingers |||
    public void ClearAllLeftFingers()
    {
        var track = Track;
        if (track == null) return;
        ExecuteWithHistory("Clear all left fingers", () =>
        {
            var changed = false;
            foreach (var m in track.Measures)
                foreach (var v in AllVoices)
                    foreach (var b in m.GetBeats(v))
                        foreach (var n in b.Notes)
                        {
                            // Walks every measure, voice and beat of the track, not only the
                            // selection.
                            if (n.Effects.LeftHandFinger != 0)
                            {
                                n.Effects.LeftHandFinger = 0;
                                changed = true;
                            }
                        }
            // Modified state and change notification fire only if some finger was actually
            // removed. The history entry is recorded either way.
            if (changed)
            {
                _doc.IsModified = true;
                C.NotifyChanged();
            }
        });
    }

    public void ClearAllRightHandFingers()
    {
        var track = Track;
        if (track == null) return;
        ExecuteWithHistory("Clear all right fingers", () =>
        {
            var changed = false;
            foreach (var m in track.Measures)
                foreach (var v in AllVoices)
                    foreach (var b in m.GetBeats(v))
                        foreach (var n in b.Notes)
                        {
                            if (n.Effects.Fingering != Fingering.None)
                            {
                                n.Effects.Fingering = Fingering.None;
                                changed = true;
                            }
                        }
            if (changed)
            {
                _doc.IsModified = true;
                C.NotifyChanged();
            }
        });
    }

    public StrokeDirection CurrentBeatStroke()
    {
        foreach (var b in CollectAllVoiceBeatsAtCursorTime())
            if (b.Stroke != StrokeDirection.None) return b.Stroke;
        return StrokeDirection.None;
    }

    public int CurrentNoteLeftFinger()
    {
        var current = FindCurrentNoteOnSameString();
        // Returns 0, the same value as no finger, when there is no note under the cursor.
        return current?.Effects.LeftHandFinger ?? 0;
    }

    public Fingering CurrentNoteRightHandFinger()
    {
        var current = FindCurrentNoteOnSameString();
        return current?.Effects.Fingering ?? Fingering.None;
    }

    // True iff the beat under the cursor has at least one note. A track
    // with no measures or a cursor outside any measure both return false.
    public bool HasCurrentBeatWithNotes()
    {
        var track = Track;
        if (track == null) return false;
        if (C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count) return false;
        var beats = CurrentBeats(track.Measures[C.MeasureIndex]);
        var idx = RealBeatIndex();
        if (idx < 0) return false;
        return beats[idx].Notes.Count > 0;
    }

    // ||| Slide/Vibrato Toggles |||
    // "Shift Slide" = up/down semitone slide ("/" / "\"). No-op on rest or if no previous same-string note.
    public void ToggleShiftSlide()
    {
        ToggleConnectionEffect(
            "Toggle shift slide",
            e => e.Slide.IsShiftKind(),
            e => e.Slide = SlideType.None,
            (p, c) => p.Fret != c.Fret,
            (e, p, c) => e.Slide = c.Fret > p.Fret ? SlideType.ShiftUp : SlideType.ShiftDown);
    }

    // Clears the shift-slide (or any) effect on the previous same-string note ("Sin efecto" / None).
    public void SetSlideNone()
    {
        if (C.ShowAllVoices) return;
        var prev = FindPrevNoteOnSameString();
        // Returns before creating a history entry when there is nothing to clear.
        if (prev == null || prev.Effects.Slide == SlideType.None) return;
        ExecuteWithHistory("Clear slide", () =>
        {
            // The slide is stored on the previous same-string note, not the current one, so it
            // marks the connection into the current note.
            prev.Effects.Slide = SlideType.None;
            _doc.IsModified = true;
            C.NotifyChanged();
        });
    }

    // "Legato Slide" = ligada (hammer-on upward / pull-off downward). No-op on rest or if no previous same-string note.
    public void ToggleLegatoSlide()
    {
        ToggleConnectionEffect(
            "Toggle legato slide",
            e => e.Slide.IsLegatoKind(),
            e => e.Slide = SlideType.None,
            (p, c) => p.Fret != c.Fret,
            (e, p, c) => e.Slide = c.Fret > p.Fret ? SlideType.LegatoUp : SlideType.LegatoDown);
    }

    // ||| Beat-Level Effects |||
    public (bool HasCurrent, SlideType CurrentSlide) CurrentNoteVibratoSlideFlags()
    {
        var current = FindCurrentNoteOnSameString();
        var prev = FindPrevNoteOnSameString();
        // The vibrato comes from the current note, but the slide comes from the previous
        // same-string note, where slides are stored.
        return (current?.Effects.Vibrato ?? false, prev?.Effects.Slide ?? SlideType.None);
    }
}
