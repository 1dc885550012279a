using GuitarTabBuilder.App.Documents;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App.Editing;

public sealed partial class NoteEditor
{
    private void ToggleConnectionEffect(
        string description,
        Func<NoteEffects, bool> isCurrentlyOn,
        Action<NoteEffects> clearThis,
        Func<Note, Note, bool> canSet,
        Action<NoteEffects, Note, Note> applySet,
        Func<Note, Note>? autoCreateCurrent = null)
    {
        // Connection edits are disabled while all voices are shown, so every later lookup can
        // assume the single current voice.
        if (C.ShowAllVoices) return;

        // With a selection, the pairs come only from selected beats. autoCreateCurrent is not
        // passed on, so no note is ever created in range mode.
        var range = GetEffectiveRange();
        if (range != null)
        {
            ToggleConnectionEffectInRange(description, range.Value, isCurrentlyOn, clearThis, canSet, applySet);
            return;
        }

        ExecuteWithHistory(description, () =>
        {
            // A connection is stored on the earlier note (the anchor), so toggling is driven by
            // the previous note on the cursor's string, not by the cursor note.
            var anchor = FindPrevNoteOnSameString();
            if (anchor == null) return;

            // Clearing needs only the anchor, so it works even when no note follows on the cursor
            // beat.
            if (isCurrentlyOn(anchor.Effects))
            {
                clearThis(anchor.Effects);
            }
            else
            {
                var current = FindCurrentNoteOnSameString();
                if (current == null)
                {
                    // Without a creator, a missing target note means there is nothing to connect,
                    // and the history entry makes no change.
                    if (autoCreateCurrent == null) return;
                    var track = Track;
                    if (track is null) return;
                    // The measure and beat are ensured before indexing, because the cursor may sit
                    // past the last existing measure or beat.
                    EnsureMeasureExists(track, C.MeasureIndex);
                    var beats = CurrentBeats(track.Measures[C.MeasureIndex]);
                    var beat = EnsureBeat(beats, C.BeatIndex);
                    // The new note copies the anchor's string and whatever the creator sets. For a
                    // tie that is the same fret, so the canSet check below passes.
                    current = autoCreateCurrent(anchor);
                    beat.Notes.Add(current);
                    // A beat that now holds a note can no longer be a rest.
                    if (beat.IsRest) beat.IsRest = false;
                }

                // The check runs after the note is found or created, and before the anchor's
                // existing connection is removed.
                if (!canSet(anchor, current)) return;

                // The anchor carries at most one connection kind, so a tie and a hammer/pull never
                // coexist. Switching kinds replaces the old one.
                ClearAllConnectionEffects(anchor.Effects);
                applySet(anchor.Effects, anchor, current);
            }

            _doc.IsModified = true;
            C.NotifyChanged();
        });
    }

    private void ToggleConnectionEffectInRange(
        string description,
        BeatStringRange range,
        Func<NoteEffects, bool> isCurrentlyOn,
        Action<NoteEffects> clearThis,
        Func<Note, Note, bool> canSet,
        Action<NoteEffects, Note, Note> applySet)
    {
        var pairs = CollectConnectionPairsInRange(range);
        if (pairs.Count == 0) return;

        // The on/off decision is made once for the whole selection before anything changes. The
        // selection toggles off only when every pair is already on; a mixed selection turns the
        // rest on.
        var allOn = pairs.All(p => isCurrentlyOn(p.anchor.Effects));

        ExecuteWithHistory(description, () =>
        {
            if (allOn)
            {
                foreach (var (anchor, _) in pairs) clearThis(anchor.Effects);
            }
            else
            {
                foreach (var (anchor, current) in pairs)
                {
                    // Pairs that are already on are left as they are, so an existing hammer-on is
                    // not replaced by the other connection kind.
                    if (isCurrentlyOn(anchor.Effects)) continue;
                    if (!canSet(anchor, current)) continue;
                    ClearAllConnectionEffects(anchor.Effects);
                    applySet(anchor.Effects, anchor, current);
                }
            }

            _doc.IsModified = true;
            C.NotifyChanged();
        });
    }

    private List<(Note anchor, Note current)> CollectConnectionPairsInRange(BeatStringRange range)
    {
        var result = new List<(Note, Note)>();
        var track = Track;
        if (track is null) return result;
        var voice = C.CurrentVoice;

        // Pairs are built per measure, so a connection from the last beat of one measure to the
        // first of the next is never collected here.
        foreach (var mi in EnumerateRangeMeasures(track, range, false))
        {
            var beats = track.Measures[mi].GetBeats(voice);
            var selected = SelectedVoiceBeatIndices(track, range, mi).ToList();
            for (var k = 0; k < selected.Count - 1; k++)
            {
                var bPrev = selected[k];
                var bCur = selected[k + 1];
                // Only consecutive selected beats form a pair. With beats 2, 3 and 5 selected,
                // only (2,3) counts.
                if (bCur != bPrev + 1) continue;
                if (bPrev < 0 || bCur >= beats.Count) continue;
                var prev = beats[bPrev];
                var cur = beats[bCur];
                for (var s = range.MinString; s <= range.MaxString; s++)
                {
                    var a = prev.Notes.FirstOrDefault(n => n.StringIndex == s);
                    var c = cur.Notes.FirstOrDefault(n => n.StringIndex == s);
                    // A string contributes a pair only when both beats have a note on it.
                    if (a != null && c != null) result.Add((a, c));
                }
            }
        }

        return result;
    }

    public void ToggleTie() =>
        ToggleConnectionEffect(
            "Toggle tie",
            isCurrentlyOn: e => e.Tie,
            clearThis: e =>
            {
                e.Tie = false;
            },
            canSet: (prev, cur) => prev.Fret == cur.Fret,
            applySet: (e, prev, cur) =>
            {
                e.Tie = true;
                // The tied continuation takes on the anchor's harmonic and ghost state, so the
                // sustained note reads the same as its start.
                cur.Effects.Harmonic = prev.Effects.Harmonic;
                cur.Effects.HarmonicTouchFret = prev.Effects.HarmonicTouchFret;
                cur.Effects.Ghost = prev.Effects.Ghost;
            },
            autoCreateCurrent: prev => new Note { StringIndex = prev.StringIndex, Fret = prev.Fret });

    public void ToggleHammerPull() =>
        ToggleConnectionEffect(
            "Toggle hammer/pull",
            isCurrentlyOn: e => e.HammerOn || e.PullOff,
            clearThis: e =>
            {
                e.HammerOn = false;
                e.PullOff = false;
            },
            canSet: (prev, cur) => prev.Fret != cur.Fret,
            applySet: (e, prev, cur) =>
            {
                // Equal frets are already rejected by canSet, so the else branch means a lower
                // fret, which is a pull-off.
                if (cur.Fret > prev.Fret) e.HammerOn = true;
                else e.PullOff = true;
            });

    private void ToggleNoteEffectOnCurrent(string description, Action<NoteEffects> mutate)
    {
        // Effect edits are disabled while all voices are shown.
        if (C.ShowAllVoices) return;

        ExecuteWithHistory(description, () =>
        {
            var targets = CollectNoteEffectTargets();
            if (targets.Count == 0) return;
            foreach (var n in targets)
            {
                mutate(n.Effects);
            }
            _doc.IsModified = true;
            C.NotifyChanged();
        });
    }

    private List<Note> CollectNoteEffectTargets()
    {
        var range = GetEffectiveRange();
        if (range != null)
        {
            var beats = CollectBeatsInRange(range.Value);
            var result = new List<Note>();
            foreach (var b in beats)
            {
                // Every note in each selected beat is taken, whatever its string, not just the
                // strings in the range.
                result.AddRange(b.Notes);
            }
            return result;
        }

        var single = FindCurrentNoteOnSameString();
        return single != null ? new List<Note> { single } : new List<Note>();
    }

    /// <summary>
    /// Like CollectNoteEffectTargets but preserves position info so the caller can
    /// walk the tie chain in either direction.
    /// </summary>
    private List<(Note note, int measureIdx, int beatIdxInMeasure, int stringIndex)> CollectNoteEffectTargetsWithPositions()
    {
        var result = new List<(Note, int, int, int)>();
        var track = Track;
        if (track is null) return result;

        var range = GetEffectiveRange();
        var voice = C.CurrentVoice;

        if (range != null)
        {
            foreach (var mi in EnumerateRangeMeasures(track, range.Value, false))
            {
                var beats = track.Measures[mi].GetBeats(voice);
                foreach (var bi in SelectedVoiceBeatIndices(track, range.Value, mi))
                {
                    // Selected indices beyond this voice's beat count are ignored.
                    if (bi < 0 || bi >= beats.Count) continue;
                    foreach (var n in beats[bi].Notes)
                    {
                        result.Add((n, mi, bi, n.StringIndex));
                    }
                }
            }
            return result;
        }

        var single = FindCurrentNoteOnSameString();
        if (single == null) return result;
        // No target is returned when RealBeatIndex gives a negative index for the cursor beat.
        var beatIdx = RealBeatIndex();
        if (beatIdx < 0) return result;
        result.Add((single, C.MeasureIndex, beatIdx, C.StringIndex));
        return result;
    }

    /// <summary>
    /// Collapses a selection into distinct tie chains so each chain is toggled once.
    /// Without this, a tie chain crossing a measure boundary would be toggled twice
    /// (once per endpoint), which reads as "off → on → off" for the user.
    /// </summary>
    private List<(Note head, List<Note> chain)> CollectTieChainGroups(
        Track track, List<(Note note, int measureIdx, int beatIdxInMeasure, int stringIndex)> targets)
    {
        // Notes are tracked by identity, so two distinct notes with equal values are still counted
        // separately.
        var coveredNotes = new HashSet<Note>(ReferenceEqualityComparer.Instance);
        var groups = new List<(Note head, List<Note> chain)>();
        foreach (var (note, mi, bi, sIdx) in targets)
        {
            // A target already reached through an earlier target's chain is skipped, so each chain
            // is toggled once.
            if (coveredNotes.Contains(note)) continue;
            var chain = CollectTieChainNotes(track, C.CurrentVoice, mi, bi, sIdx);
            foreach (var n in chain) coveredNotes.Add(n);
            // The group's head is the first selected note that reached this chain, not necessarily
            // the chain's first note. Toggle state is read from that note.
            groups.Add((note, chain));
        }
        return groups;
    }

    /// <summary>
    /// Walks back to the head of the tie chain, then forward through tied beats until
    /// the chain ends, returning every note in tie order.
    /// </summary>
    private static List<Note> CollectTieChainNotes(Track track, Voice voice, int measureIdx, int beatIdxInMeasure, int stringIndex)
    {
        // Walk back to the chain HEAD first. Without this, multi-selecting across a
        // tie chain processes the chain twice: once from each endpoint.
        var headMeasure = measureIdx;
        // Back walk: each step looks at the previous beat, crossing into the last beat of the
        // previous measure. It stops at a rest, at a beat with no note on this string, or at a
        // note that is not tied.
        var headBeatIdx = beatIdxInMeasure;
        while (true)
        {
            var seedMeasure = headMeasure;
            var seedBeatIdx = headBeatIdx;
            Beat? prevBeat = null;
            if (headBeatIdx > 0)
            {
                seedBeatIdx = headBeatIdx - 1;
                prevBeat = track.Measures[headMeasure].GetBeats(voice)[seedBeatIdx];
            }
            else if (headMeasure > 0)
            {
                var prevBeats = track.Measures[headMeasure - 1].GetBeats(voice);
                // An empty previous measure stops the back walk, so a chain never skips over a
                // measure with no beats.
                if (prevBeats.Count > 0)
                {
                    seedMeasure = headMeasure - 1;
                    seedBeatIdx = prevBeats.Count - 1;
                    prevBeat = prevBeats[seedBeatIdx];
                }
            }
            if (prevBeat == null || prevBeat.IsRest) break;
            var prevNote = prevBeat.Notes.FirstOrDefault(n => n.StringIndex == stringIndex);
            // The tie flag sits on the earlier note, so the previous note must carry Tie for the
            // current beat to continue its chain.
            if (prevNote == null || !prevNote.Effects.Tie) break;
            headMeasure = seedMeasure;
            headBeatIdx = seedBeatIdx;
        }

        // Forward walk from the head.
        var result = new List<Note>();
        var curMeasure = headMeasure;
        var curBeatIdx = headBeatIdx;
        while (true)
        {
            var beats = track.Measures[curMeasure].GetBeats(voice);
            // This guards the index in each measure the forward walk visits.
            if (curBeatIdx < 0 || curBeatIdx >= beats.Count) break;
            var beat = beats[curBeatIdx];
            var note = beat.Notes.FirstOrDefault(n => n.StringIndex == stringIndex);
            if (note == null) break;
            result.Add(note);
            // The note without a tie is still included, because it is the last note of the chain.
            if (!note.Effects.Tie) break;

            if (curBeatIdx + 1 < beats.Count)
            {
                curBeatIdx++;
                continue;
            }
            if (curMeasure + 1 < track.Measures.Count)
            {
                var nextBeats = track.Measures[curMeasure + 1].GetBeats(voice);
                // An empty next measure ends the chain, matching the back walk.
                if (nextBeats.Count > 0)
                {
                    curMeasure++;
                    curBeatIdx = 0;
                    continue;
                }
            }
            break;
        }
        return result;
    }

    private Note? FindCurrentNoteOnSameString()
    {
        var track = Track;
        if (track == null || C.MeasureIndex < 0 ||
            C.MeasureIndex >= track.Measures.Count) return null;
        var beats = CurrentBeats(track.Measures[C.MeasureIndex]);
        var beatIdx = RealBeatIndex();
        // The beat index comes from RealBeatIndex; a negative value means the cursor has no real
        // beat.
        if (beatIdx < 0) return null;
        return beats[beatIdx].Notes.FirstOrDefault(n => n.StringIndex == C.StringIndex);
    }

    public void ToggleAccent() =>
        ToggleNoteEffectOnCurrent("Toggle accent", e => e.Accent = !e.Accent);

    public void ToggleStaccato() =>
        ToggleNoteEffectOnCurrent("Toggle staccato", e => e.Staccato = !e.Staccato);

    public void ToggleDead() =>
        ToggleNoteEffectOnCurrent("Toggle dead note", e =>
        {
            e.Dead = !e.Dead;
            // Turning Dead off leaves harmonic and ghost cleared; they are not restored.
            if (e.Dead)
            {
                // Dead is mutually exclusive with harmonics. Clear any prior harmonic
                // state so we don't end up with a contradictory {dead, harmonic} pair.
                e.Harmonic = HarmonicType.None;
                e.HarmonicTouchFret = 0;
                // Ghost is also mutually exclusive with Dead — a muted note can't be
                // simultaneously ghosted. Clear it so we don't end up with a
                // contradictory {dead, ghost} pair.
                e.Ghost = false;
            }
        });

    public void ToggleGhost()
    {
        if (C.ShowAllVoices) return;
        ExecuteWithHistory("Toggle ghost note", () =>
        {
            var track = Track;
            if (track is null) return;
            var targets = CollectNoteEffectTargetsWithPositions();
            if (targets.Count == 0) return;
            // Walk the tie chain so the ghost annotation propagates across measure
            // boundaries, not just within one beat.
            foreach (var group in CollectTieChainGroups(track, targets))
            {
                // The whole chain takes the opposite of the group head's state, so a chain with
                // mixed ghost flags becomes uniform.
                var ghostOn = !group.head.Effects.Ghost;
                foreach (var n in group.chain)
                {
                    n.Effects.Ghost = ghostOn;
                    // Ghost is mutually exclusive with Dead.
                    if (ghostOn) n.Effects.Dead = false;
                }
            }
            _doc.IsModified = true;
            C.NotifyChanged();
        });
    }

    public void CycleTap() =>
        ToggleNoteEffectOnCurrent("Cycle tap", e =>
            e.Tap = e.Tap switch
            {
                TapKind.None => TapKind.RightHand,
                TapKind.RightHand => TapKind.LeftHand,
                TapKind.LeftHand => TapKind.None,
                _ => TapKind.None,
            });

    /// <summary>
    /// Direct set for tap. Re-selecting the current kind cycles back to TapKind.None.
    /// </summary>
    public void SetTap(TapKind target) =>
        ToggleNoteEffectOnCurrent("Set tap", e =>
            e.Tap = (e.Tap == target) ? TapKind.None : target);

    /// <summary>
    /// Returns the current target note's TapKind, or TapKind.None if no target.
    /// </summary>
    public TapKind CurrentNoteTap() => FindCurrentNoteOnSameString()?.Effects.Tap ?? TapKind.None;

    /// <summary>
    /// Returns the current target note's BendInfo, or null if no target or no bend.
    /// </summary>
    public BendInfo? CurrentNoteBend() => FindCurrentNoteOnSameString()?.Effects.Bend;

    public void CycleSlideIn() =>
        ToggleNoteEffectOnCurrent("Cycle slide-in", e =>
            e.SlideIn = e.SlideIn switch
            {
                SlideInType.None => SlideInType.FromBelow,
                SlideInType.FromBelow => SlideInType.FromAbove,
                SlideInType.FromAbove => SlideInType.None,
                _ => SlideInType.None,
            });

    /// <summary>
    /// Direct set for slide-in. Re-selecting the current kind cycles back to
    /// SlideInType.None — matches the by-kind toggle ping-pong of the other "Set X"
    /// helpers.
    /// </summary>
    public void SetSlideIn(SlideInType target) =>
        ToggleNoteEffectOnCurrent("Set slide-in", e =>
            e.SlideIn = (e.SlideIn == target) ? SlideInType.None : target);

    public void CycleSlideOut() =>
        ToggleNoteEffectOnCurrent("Cycle slide-out", e =>
            e.SlideOut = e.SlideOut switch
            {
                SlideOutType.None => SlideOutType.Downwards,
                SlideOutType.Downwards => SlideOutType.Upwards,
                SlideOutType.Upwards => SlideOutType.None,
                _ => SlideOutType.None,
            });

    /// <summary>
    /// Direct set for slide-out. Re-selecting the current kind cycles back to
    /// SlideOutType.None.
    /// </summary>
    public void SetSlideOut(SlideOutType target) =>
        ToggleNoteEffectOnCurrent("Set slide-out", e =>
            e.SlideOut = (e.SlideOut == target) ? SlideOutType.None : target);

    public SlideInType CurrentNoteSlideIn() => FindCurrentNoteOnSameString()?.Effects.SlideIn ?? SlideInType.None;
    public SlideOutType CurrentNoteSlideOut() => FindCurrentNoteOnSameString()?.Effects.SlideOut ?? SlideOutType.None;
    public bool CurrentNoteDead() => FindCurrentNoteOnSameString()?.Effects.Dead ?? false;
    public bool CurrentNoteGhost() => FindCurrentNoteOnSameString()?.Effects.Ghost ?? false;

    /// <summary>Returns true if any current target can't carry a natural harmonic.
    /// Those positions are skipped silently.</summary>
    public bool ToggleNaturalHarmonic()
    {
        if (C.ShowAllVoices) return false;
        var anySkipped = false;
        ExecuteWithHistory("Toggle natural harmonic", () =>
        {
            var track = Track;
            if (track is null) return;
            var targets = CollectNoteEffectTargetsWithPositions();
            if (targets.Count == 0) return;
            // Propagate the marking through any tie chains so the harmonic label covers
            // the full sustain, not just the start.
            foreach (var group in CollectTieChainGroups(track, targets))
            {
                HarmonicType newHarmonic;
                int newTouch;
                // A head that already has a natural harmonic turns it off for the whole chain.
                // Otherwise the head's fret decides whether it can be applied.
                if (group.head.Effects.Harmonic == HarmonicType.Natural)
                {
                    newHarmonic = HarmonicType.None;
                    newTouch = 0;
                }
                else if (MusicConstants.IsValidNaturalHarmonicFret(group.head.Fret))
                {
                    newHarmonic = HarmonicType.Natural;
                    newTouch = 0; // Natural has no touch point.
                }
                else
                {
                    // The chain is left untouched and reported back through the return value. The
                    // other chains are still processed.
                    anySkipped = true;
                    continue;
                }

                foreach (var n in group.chain)
                {
                    n.Effects.Harmonic = newHarmonic;
                    n.Effects.HarmonicTouchFret = newTouch;
                    // A harmonic and Dead are kept exclusive, as ToggleDead does from the other
                    // side.
                    if (newHarmonic != HarmonicType.None) n.Effects.Dead = false;
                }
            }
            _doc.IsModified = true;
            C.NotifyChanged();
        });
        return anySkipped;
    }

    /// <summary>Apply or set the artificial harmonic touch at fret = pluckFret + touchOffsetFromPluck.
    /// If the current note already has an artificial harmonic, the existing touch is REPLACED
    /// with the new value.</summary>
    public void ApplyArtificialHarmonic(int touchOffsetFromPluck) =>
        ApplyHarmonicWithTouch(HarmonicType.Artificial, touchOffsetFromPluck, "Artificial harmonic");

    /// <summary>Apply or set a tap harmonic with the same semantics as ApplyArtificialHarmonic.</summary>
    public void ApplyTapHarmonic(int touchOffsetFromPluck) =>
        ApplyHarmonicWithTouch(HarmonicType.Tap, touchOffsetFromPluck, "Tap harmonic");

    /// <summary>Returns (pluckFret, touchOffsetFromPluck) for the current target note.
    /// If no harmonic on the note, returns (note.Fret, 12) as a default for display
    /// purposes; with no note, (0, 12).</summary>
    public (int pluck, int offset) CurrentHarmonicTouchContext()
    {
        var n = FindCurrentNoteOnSameString();
        if (n == null) return (0, MusicConstants.DefaultHarmonicTouchOffset);
        // Only artificial and tap harmonics store a touch point. Pluck 5 with touch 17 gives
        // offset 12; any other harmonic kind shows the default 12.
        var offset = n.Effects.Harmonic is HarmonicType.Artificial or HarmonicType.Tap
            ? n.Effects.HarmonicTouchFret - n.Fret
            : MusicConstants.DefaultHarmonicTouchOffset;
        return (n.Fret, offset);
    }

    private void ApplyHarmonicWithTouch(HarmonicType type, int touchOffsetFromPluck, string description)
    {
        if (C.ShowAllVoices) return;
        // Drop the apply silently if the offset isn't valid for this note; keeps the
        // selection unchanged and adds nothing to the undo stack.
        if (!MusicConstants.IsValidHarmonicTouchOffset(touchOffsetFromPluck)) return;
        ExecuteWithHistory(description, () =>
        {
            var track = Track;
            if (track is null) return;
            var targets = CollectNoteEffectTargetsWithPositions();
            if (targets.Count == 0) return;
            // Touch fret is always pluck + offset. Propagate to the full tie chain so
            // downstream notes are marked consistently.
            foreach (var group in CollectTieChainGroups(track, targets))
            {
                // The touch fret comes from the head's fret. With head fret 3 and offset 12, every
                // note in the chain gets touch 15.
                var touchFret = group.head.Fret + touchOffsetFromPluck;
                foreach (var n in group.chain)
                {
                    // This always sets the harmonic and never toggles it; reapplying only replaces
                    // the type and the touch fret.
                    n.Effects.Harmonic = type;
                    n.Effects.HarmonicTouchFret = touchFret;
                    n.Effects.Dead = false;
                }
            }
            _doc.IsModified = true;
            C.NotifyChanged();
        });
    }
}
