using System;
using System.Collections.Generic;
using System.Linq;
using GuitarTabBuilder.App.Documents;
using GuitarTabBuilder.App.Rendering;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App.Editing;

/// <summary>
/// Document-format edits and measure navigation on <see cref="NoteEditor"/>: toggling the
/// measure repeat / ending / jump state, rehearsal marks and section names, inserting blank
/// beats, paste-insert and paste-overwrite (both move the cursor past the pasted beats) and
/// measure-level paste. Each mutating command runs via <see cref="ExecuteWithHistory"/> and
/// sets <see cref="ScoreDocument.IsModified"/>.
/// </summary>
public sealed partial class NoteEditor
{
    /// <summary>
    /// Re-applies a fixed-per-system layout starting at an explicit 0-based measure index
    /// (the layout anchor). Used after a Ctrl+Enter line split, which inserts a forced system
    /// break inside an existing fixed-per-system run — re-chunking the whole run from the
    /// score's first measure, as <see cref="ScoreDocument.ApplyFixedMeasuresPerSystem"/> does,
    /// would shift every manual split already made above the cursor. Instead the region above
    /// the anchor is rebuilt as a sequence of segments delimited by the given existing system
    /// beginnings (<paramref name="priorSystemFirsts"/>): one system per segment, so every
    /// measure in between keeps the system it already has, and from the anchor onward the
    /// pattern restarts: <c>startIndex + n×<paramref name="measuresPerSystem"/></c>. Preserves
    /// the manual split the user just made at the cursor. No-ops when there is no track, no
    /// pattern, or <paramref name="startIndex"/> is out of range.
    /// </summary>
    private void ApplyFixedMeasuresPerSystemFromIndex(
        int startIndex, int measuresPerSystem, string description,
        IReadOnlyList<int>? priorSystemFirsts)
    {
        var track = Track;
        if (track == null || measuresPerSystem <= 0) return;
        if (startIndex < 0 || startIndex >= track.Measures.Count) return;
        ExecuteWithHistory(description, () =>
        {
            // Track is read again inside the history action because that action is what runs,
            // possibly later, so the check on the outer variable does not cover it.
            var t = Track;
            if (t == null) return;

            if (priorSystemFirsts != null)
            {
                // Segment boundaries: the run's start, the anchor, and every system beginning
                // above the anchor. Each segment start gets a SystemBreakBefore and every
                // measure inside a segment is kept with its predecessor, so a stale manual
                // break inside a segment cannot cut it short.
                var boundaries = new SortedSet<int> { 0, startIndex };
                foreach (var p in priorSystemFirsts)
                {
                    // Only existing starts strictly between 0 and the anchor are kept. A start at
                    // or after the anchor would clash with the pattern pass that follows.
                    if (p > 0 && p < startIndex) boundaries.Add(p);
                }
                var bounds = boundaries.ToArray();

                for (int s = 0; s < bounds.Length - 1; s++)
                {
                    int segStart = bounds[s];
                    // The last bound is startIndex, so this loop never touches the anchor measure
                    // or anything after it. Those measures belong to the pattern pass.
                    int segEnd = bounds[s + 1]; // exclusive
                    // The first segment begins at measure 0, which never takes a break flag. For
                    // that segment only the interior measures are glued.
                    if (segStart > 0)
                    {
                        t.Measures[segStart].SystemBreakBefore = true;
                        t.Measures[segStart].KeepWithPrevious = false;
                    }
                    for (int i = segStart + 1; i < segEnd; i++)
                    {
                        t.Measures[i].KeepWithPrevious = true;
                        t.Measures[i].SystemBreakBefore = false;
                    }
                }
            }

            for (int i = startIndex; i < t.Measures.Count; i++)
            {
                // Worked example: startIndex 5, measuresPerSystem 4 puts system starts at 5, 9, 13
                // and so on, so the pattern counts from the anchor and not from measure 0.
                bool isLineStart = ((i - startIndex) % measuresPerSystem) == 0;
                // Measure 0 never gets SystemBreakBefore, even when it is the anchor, because
                // nothing comes before it to break from.
                t.Measures[i].SystemBreakBefore = isLineStart && i > 0;
                // KeepWithPrevious is cleared from the anchor onward so that glue left by the
                // segment pass, or by earlier layouts, cannot merge two pattern systems.
                t.Measures[i].KeepWithPrevious = false;
            }

            // The stylesheet keeps the per-system count, and the page metrics are then refreshed
            // from it, so later layout passes use the same value.
            _doc.Score.Stylesheet.MeasuresPerSystem = measuresPerSystem;
            PageMetrics.ApplyStylesheet(_doc.Score.Stylesheet);

            _doc.IsModified = true;
        });
    }

    /// <summary>
    /// Reads <see cref="Measure.RepeatStart"/> / <see cref="Measure.RepeatEnd"/> and
    /// <see cref="Measure.VoltaNumbers"/> / <see cref="Measure.RepeatEndPasses"/> of the
    /// current-cursor measure in one call (saves 4 getter ceremonies in the toolbar sync).
    /// </summary>
    public (bool Start, bool End, List<int> Voltas, int RepeatEndPasses) GetCurrentMeasureRepeatState()
    {
        var track = Track;
        // When there is no track or the cursor is out of range, the code returns defaults with a
        // pass count of 2, which matches the minimum the setter enforces.
        if (track == null || C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count)
            return (false, false, new List<int>(), MusicConstants.DefaultRepeatPasses);
        var m = track.Measures[C.MeasureIndex];
        // The volta list is copied, so callers such as ToggleCurrentMeasureVoltaNumber can change
        // it without touching the measure.
        return (m.RepeatStart, m.RepeatEnd, new List<int>(m.VoltaNumbers), m.RepeatEndPasses);
    }

    /// <summary>
    /// Writes the full repeat / ending group on the current-cursor measure in one undoable
    /// history entry. <paramref name="voltaNumbers"/> is normalised (distinct, positive,
    /// ascending); the pass count is at least 2.
    /// </summary>
    public void SetCurrentMeasureRepeatState(
        bool repeatStart, bool repeatEnd, IEnumerable<int> voltaNumbers, int repeatEndPasses)
    {
        // The numbers are normalised before the history action, so the action assigns a list it
        // owns. Zero, negative and duplicate numbers are dropped.
        var normalized = voltaNumbers
            .Where(n => n > 0)
            .Distinct()
            .OrderBy(n => n)
            .ToList();
        ExecuteWithHistory("Set measure repeats", () =>
        {
            var track = Track;
            if (track == null || C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count) return;
            var m = track.Measures[C.MeasureIndex];
            m.RepeatStart = repeatStart;
            m.RepeatEnd = repeatEnd;
            m.VoltaNumbers = normalized;
            // Pass counts below 2 are raised to 2, even when repeatEnd is false. The stored value
            // is therefore never below 2.
            m.RepeatEndPasses = Math.Max(MusicConstants.DefaultRepeatPasses, repeatEndPasses);
            _doc.IsModified = true;
        });
    }

    /// <summary>
    /// Reads the jump / section-mark pair of the current-cursor measure.
    /// </summary>
    public (JumpDirectiveKind Jump, SectionMarkKind Section) GetCurrentMeasureJumpState()
    {
        var track = Track;
        if (track == null || C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count)
            return (JumpDirectiveKind.None, SectionMarkKind.None);
        var m = track.Measures[C.MeasureIndex];
        return (m.JumpDirective, m.SectionMark);
    }

    /// <summary>
    /// Writes the full jump / section-mark pair on the current-cursor measure.
    /// </summary>
    public void SetCurrentMeasureJumpState(JumpDirectiveKind jump, SectionMarkKind section)
    {
        ExecuteWithHistory("Set measure jump", () =>
        {
            var track = Track;
            if (track == null || C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count) return;
            var m = track.Measures[C.MeasureIndex];
            m.JumpDirective = jump;
            m.SectionMark = section;
            _doc.IsModified = true;
        });
    }

    /// <summary>Returns the rehearsal text of the current-cursor measure, or <c>null</c> if no rehearsal mark is set.</summary>
    public string? GetCurrentMeasureRehearsalText()
        => GetCurrentMeasureMarkers().FirstOrDefault(mm => mm.Kind == MeasureMarkerKind.RehearsalLetter)?.Text;

    /// <summary>
    /// Sets or clears the rehearsal-mark text of the current-cursor measure. Any existing
    /// rehearsal-mark entries are replaced; other marker kinds (section name) are preserved.
    /// Pass <c>null</c> or empty to clear only this kind.
    /// </summary>
    public void SetCurrentMeasureRehearsalText(string? text)
    {
        // Markers are rebuilt from the full list, so other marker kinds stay in their existing
        // order. The new rehearsal entry is always added last.
        var all = GetCurrentMeasureMarkers().ToList();
        all.RemoveAll(mm => mm.Kind == MeasureMarkerKind.RehearsalLetter);
        // Both null and empty text clear the mark, so an empty rehearsal string is never stored.
        if (!string.IsNullOrEmpty(text))
            all.Add(new MeasureMarker { Kind = MeasureMarkerKind.RehearsalLetter, Text = text });
        SetCurrentMeasureMarkers(all);
    }

    /// <summary>Returns the section-mark label of the current-cursor measure, or <c>null</c>.</summary>
    public string? GetCurrentMeasureSectionName()
        => GetCurrentMeasureMarkers().FirstOrDefault(mm => mm.Kind == MeasureMarkerKind.SectionName)?.Text;

    /// <summary>Sets or clears the section-mark label of the current-cursor measure (a top
    /// metadata marker, see <see cref="MeasureMarkerKind.SectionName"/>).</summary>
    public void SetCurrentMeasureSectionName(string? text)
    {
        var all = GetCurrentMeasureMarkers().ToList();
        all.RemoveAll(mm => mm.Kind == MeasureMarkerKind.SectionName);
        if (!string.IsNullOrEmpty(text))
            all.Add(new MeasureMarker { Kind = MeasureMarkerKind.SectionName, Text = text });
        SetCurrentMeasureMarkers(all);
    }

    /// <summary>Toggles the repeat-start bit on the current-cursor measure.</summary>
    public void ToggleCurrentMeasureRepeatStart()
    {
        var (start, end, voltas, passes) = GetCurrentMeasureRepeatState();
        SetCurrentMeasureRepeatState(!start, end, voltas, passes);
    }

    /// <summary>
    /// Sets the repeat-end state of the current-cursor measure to the given pass count
    /// (<c>:N</c>). 0 turns the state off; positive values are raised to at least 2.
    /// </summary>
    public void SetCurrentMeasureRepeatEnd(int passes)
    {
        var (start, _, voltas, _) = GetCurrentMeasureRepeatState();
        // Turning the repeat end off resets the pass count to 2, so switching it back on starts
        // from the default.
        if (passes <= 0)
            SetCurrentMeasureRepeatState(start, false, voltas, MusicConstants.DefaultRepeatPasses);
        else
            SetCurrentMeasureRepeatState(start, true, voltas, Math.Max(MusicConstants.DefaultRepeatPasses, passes));
    }

    /// <summary>Toggles a repeat-end bit on the current-cursor measure (shortcut form: off ↔ 2 passes).</summary>
    public void ToggleCurrentMeasureRepeatEnd()
    {
        var (_, end, _, _) = GetCurrentMeasureRepeatState();
        SetCurrentMeasureRepeatEnd(end ? 0 : MusicConstants.DefaultRepeatPasses);
    }

    /// <summary>
    /// Toggles one volta (ending) number in the <see cref="Measure.VoltaNumbers"/> set of the
    /// current-cursor measure.
    /// </summary>
    public void ToggleCurrentMeasureVoltaNumber(int number)
    {
        // Non-positive numbers are rejected here as well, because the setter would drop them
        // anyway and that toggle would be lost without notice.
        if (number <= 0) return;
        var (start, end, voltas, passes) = GetCurrentMeasureRepeatState();
        if (voltas.Contains(number)) voltas.Remove(number);
        else voltas.Add(number);
        SetCurrentMeasureRepeatState(start, end, voltas, passes);
    }

    /// <summary>Clears every volta number on the current-cursor measure (shortcut form).</summary>
    public void ClearCurrentMeasureVoltaNumbers()
    {
        var (start, end, _, passes) = GetCurrentMeasureRepeatState();
        SetCurrentMeasureRepeatState(start, end, Array.Empty<int>(), passes);
    }

    /// <summary>Replaces just the jump kind on the current-cursor measure (keeps the section sign).</summary>
    public void SetCurrentMeasureJump(JumpDirectiveKind kind)
    {
        var (_, section) = GetCurrentMeasureJumpState();
        SetCurrentMeasureJumpState(kind, section);
    }

    /// <summary>
    /// Sets the ToCoda jump direction on the current-cursor measure;
    /// <see cref="ToCodaDirectiveKind.None"/> clears it.
    /// </summary>
    public void SetCurrentMeasureToCodaDirective(ToCodaDirectiveKind kind)
    {
        ExecuteWithHistory("Set ToCoda directive", () =>
        {
            var track = Track;
            if (track == null || C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count) return;
            track.Measures[C.MeasureIndex].ToCodaDirective = kind;
            _doc.IsModified = true;
        });
    }

    /// <summary>Returns the ToCoda jump direction on the current-cursor measure (None when absent).</summary>
    public ToCodaDirectiveKind CurrentMeasureToCodaDirective()
    {
        var track = Track;
        if (track == null || C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count)
            return ToCodaDirectiveKind.None;
        return track.Measures[C.MeasureIndex].ToCodaDirective;
    }

    /// <summary>Replaces just the section sign on the current-cursor measure (keeps the jump kind).</summary>
    public void SetCurrentMeasureSectionMark(SectionMarkKind kind)
    {
        var (jump, _) = GetCurrentMeasureJumpState();
        SetCurrentMeasureJumpState(jump, kind);
    }

    /// <summary>Reads <see cref="Measure.RepeatStart"/> of the current-cursor measure.</summary>
    public bool CurrentMeasureRepeatStart() => GetCurrentMeasureRepeatState().Start;

    /// <summary>Reads whether the current-cursor measure ends a repeat section.</summary>
    public bool CurrentMeasureRepeatEnd() => GetCurrentMeasureRepeatState().End;

    /// <summary>Reads the <see cref="Measure.VoltaNumbers"/> group of the current-cursor measure (empty when absent).</summary>
    public IReadOnlyList<int> CurrentMeasureVoltaNumbers() => GetCurrentMeasureRepeatState().Voltas;

    /// <summary>
    /// Reads <see cref="Measure.RepeatEndPasses"/> of the current-cursor measure (the literal
    /// <c>:N</c>) — meaningful when <see cref="CurrentMeasureRepeatEnd"/> is
    /// <c>true</c>.
    /// </summary>
    public int CurrentMeasureRepeatEndPasses() => GetCurrentMeasureRepeatState().RepeatEndPasses;

    /// <summary>Reads the <see cref="JumpDirectiveKind"/> of the current-cursor measure.</summary>
    public JumpDirectiveKind CurrentMeasureJump() => GetCurrentMeasureJumpState().Jump;

    /// <summary>Reads the <see cref="SectionMarkKind"/> of the current-cursor measure.</summary>
    public SectionMarkKind CurrentMeasureSectionMark() => GetCurrentMeasureJumpState().Section;

    /// <summary>
    /// Whether the current cursor position holds a beat. True when the measure has a real beat
    /// at <c>C.BeatIndex</c> for the selected voice.
    /// </summary>
    public bool HasBeatAtCursor()
    {
        var track = Track;
        if (track == null) return false;
        // No lower-bound check is made on MeasureIndex here. That case is left to RealBeatIndex.
        if (C.MeasureIndex >= track.Measures.Count) return false;
        return RealBeatIndex() >= 0;
    }

    // -------- Paste --------

    /// <summary>
    /// Pastes the clipboard starting at the cursor in "overwrite" mode: the pasted beats
    /// replace the selected slots or, without a usable selection, the slots at the cursor
    /// whose total duration matches the pasted content.
    /// In ShowAll mode paste is measure-targeted rather than voice-targeted.
    /// </summary>
    public void PasteOverwrite()
    {
        // In ShowAll mode, and for a voice-scoped clipboard, the measure-level paths run whatever
        // mode was asked for. Overwrite and insert only differ for a beat clipboard.
        if (C.ShowAllVoices)
        {
            PasteMeasures();
            return;
        }

        if (ClipboardData.HasSingleVoiceMeasures)
        {
            PasteSingleVoiceMeasures();
            return;
        }

        var pasteData = ClipboardData.GetBeats();
        if (pasteData.Count == 0) return;

        ExecuteWithHistory($"Paste (overwrite) {pasteData.Count} beats", () =>
        {
            var t = Track;
            if (t == null) return;
            // The cursor may sit past the last measure, so the measure is created before it is
            // indexed.
            EnsureMeasureExists(t, C.MeasureIndex);
            var measure = t.Measures[C.MeasureIndex];
            var voiceBeats = CurrentBeats(measure);

            // Preference order for the insertion point:
            //   1. If the current selection is a well-formed single-measure range on the active
            //      voice, overwrite strictly that range.
            //   2. Otherwise overwrite starting at the cursor and delete slots whose total
            //      duration matches the pasted content; a lone cursor with no visible selection
            //      is a legitimate overwrite target, not an insert request.
            var (insertAt, removeCount) = ComputeOverwriteInsertion(t, voiceBeats, pasteData);

            // The removal must happen before the inserts. Otherwise the removed range would be
            // measured from a list that already contains the pasted beats.
            voiceBeats.RemoveRange(insertAt, removeCount);
            for (int i = 0; i < pasteData.Count; i++)
                voiceBeats.Insert(insertAt + i, pasteData[i]);

            MoveCursorAfterPastedBeats(t, voiceBeats, insertAt, pasteData.Count);
            _doc.ClearSelections();
            // Pasted beats can break tie and forward links at both edges of the paste, so both
            // sanitizers run after every structural change.
            Score.SanitizeOrphanForwardConnections();
            Score.SanitizeTieChainEffects();
            _doc.IsModified = true;
            C.NotifyChanged();
        });
    }

    /// <summary>
    /// Pastes the clipboard at the cursor in "insert" mode: the pasted beats go in before the
    /// cursor slot without removing anything, and the cursor moves past them. Measure-level
    /// clipboards take the same paths as <see cref="PasteOverwrite"/>.
    /// </summary>
    public void PasteInsert()
    {
        if (C.ShowAllVoices)
        {
            PasteMeasures();
            return;
        }

        if (ClipboardData.HasSingleVoiceMeasures)
        {
            PasteSingleVoiceMeasures();
            return;
        }

        var pasteData = ClipboardData.GetBeats();
        if (pasteData.Count == 0) return;

        ExecuteWithHistory($"Paste (insert) {pasteData.Count} beats", () =>
        {
            var t = Track;
            if (t == null) return;
            EnsureMeasureExists(t, C.MeasureIndex);
            var measure = t.Measures[C.MeasureIndex];
            var voiceBeats = CurrentBeats(measure);

            int insertAt = EnsureSlotInsertionPoint(voiceBeats, C.BeatIndex);
            for (int i = 0; i < pasteData.Count; i++)
                voiceBeats.Insert(insertAt + i, pasteData[i]);

            MoveCursorAfterPastedBeats(t, voiceBeats, insertAt, pasteData.Count);
            _doc.ClearSelections();
            Score.SanitizeOrphanForwardConnections();
            Score.SanitizeTieChainEffects();
            _doc.IsModified = true;
            C.NotifyChanged();
        });
    }

    /// <summary>
    /// Decides where an overwrite paste should land and how many existing beats should be removed.
    /// <para>
    /// Case 1 (well-formed single-measure range on the active voice): insertion at the range start,
    /// remove the slot count the range covers. Paste length may differ from the range.
    /// </para>
    /// <para>
    /// Case 2 (no usable selection): insertion at the cursor, remove slots whose total duration
    /// covers the pasted content.
    /// </para>
    /// </summary>
    private (int InsertAt, int RemoveCount) ComputeOverwriteInsertion(
        Track track, List<Beat> voiceBeats, List<Beat> pasteData)
    {
        var eff = GetEffectiveRange();
        // A selection counts only when it covers a single measure and that measure is the
        // cursor's. Any other selection falls through to the length-based overwrite at the cursor.
        if (eff.HasValue
            && eff.Value.StartMeasureIndex == eff.Value.EndMeasureIndex
            && eff.Value.StartMeasureIndex == C.MeasureIndex)
        {
            var sel = SelectedVoiceBeatIndices(track, eff.Value, C.MeasureIndex).ToList();
            if (sel.Count > 0)
            {
                int selInsert = sel[0];
                // The remove count spans from the first selected slot to the last, including any
                // unselected gaps between them. The paste may be longer or shorter than that span,
                // so the measure length can change.
                int selRemove = sel[sel.Count - 1] - sel[0] + 1;
                return (selInsert, selRemove);
            }
        }

        int insertAt = EnsureSlotInsertionPoint(voiceBeats, C.BeatIndex);
        int removeCount = ComputeOverwriteRemoveCountByLength(voiceBeats, insertAt, pasteData);
        return (insertAt, removeCount);
    }

    /// <summary>
    /// Counts how many slots starting at <paramref name="insertAt"/> cover the pasted content's
    /// total duration (so the landing voice stays length-neutral). Stops at the end of the
    /// voice when it runs out without covering.
    /// </summary>
    private static int ComputeOverwriteRemoveCountByLength(
        List<Beat> voiceBeats, int insertAt, List<Beat> pasteData)
    {
        var targetDur = Rational.Zero;
        // Starts from zero, so a paste whose durations sum to zero removes nothing and acts like
        // an insert.
        for (int i = 0; i < pasteData.Count; i++) targetDur = targetDur + pasteData[i].Duration.Length();

        var accum = Rational.Zero;
        int removeCount = 0;
        // Whole beats are removed until their total duration reaches the paste length. If the last
        // beat overshoots, it is still removed in full. For example, pasting one quarter over
        // eighth, eighth, quarter removes 2 beats, and pasting a dotted quarter over quarter,
        // quarter removes both. At the end of the voice the count stops short, so the paste grows
        // the voice.
        while (accum < targetDur && (insertAt + removeCount) < voiceBeats.Count)
        {
            accum = accum + voiceBeats[insertAt + removeCount].Duration.Length();
            removeCount++;
        }
        return removeCount;
    }

    /// <summary>
    /// After a paste, moves the cursor one slot past the last pasted slot (or as close
    /// as the voice permits). The destination slot is looked up via
    /// <see cref="LayoutHelpers.CursorBeatIndexForTime"/> so it always falls on a boundary.
    /// </summary>
    private void MoveCursorAfterPastedBeats(
        Track track, List<Beat> voiceBeats, int insertAt, int pastedCount)
    {
        var stopRat = Rational.Zero;
        // The count is clamped to the voice length so the summing loop stays inside the list.
        int stop = Math.Min(insertAt + pastedCount, voiceBeats.Count);
        for (int i = 0; i < stop; i++)
            stopRat = stopRat + voiceBeats[i].Duration.Length();
        // The cursor slot is resolved from the time offset at the end of the pasted beats rather
        // than from a list index, because slots and list beats do not map one to one.
        int newIdx = LayoutHelpers.CursorBeatIndexForTime(track, C.MeasureIndex, EffectiveTs(C.MeasureIndex), stopRat);
        C.Set(beatIndex: newIdx);
    }

    /// <summary>
    /// Paste path used after a voice-scoped copy/cut: stamps the carried measures onto the
    /// target measures (one per carried measure, starting at the measure of the active
    /// selection, or the cursor) — replacing the source voice in each spanned measure. Other
    /// voices in every spanned measure are untouched. If the target range would run past the
    /// last existing measure, the track is grown to fit via <see cref="EnsureMeasureExists"/>.
    /// The cursor anchors at the first pasted measure's beat 0.
    /// </summary>
    private void PasteSingleVoiceMeasures()
    {
        var perMeasure = ClipboardData.GetSingleVoiceMeasures();
        if (perMeasure.Count == 0) return;
        var targetVoice = ClipboardData.SingleVoiceSource;
        // If the user had a selection when they pressed Ctrl+V, prefer the selection's
        // start as the anchor (that is where they visually saw the highlight).
        var eff = GetEffectiveRange();
        // The anchor is resolved outside the history action, so it uses the selection as it stood
        // before this command clears it.
        int anchorMeasureIdx = eff.HasValue ? eff.Value.StartMeasureIndex : C.MeasureIndex;
        // The anchor is clamped at 0 so a negative index cannot reach EnsureMeasureExists or the
        // Measures indexer.
        if (anchorMeasureIdx < 0) anchorMeasureIdx = 0;

        ExecuteWithHistory($"Paste {perMeasure.Count} measures of voice={targetVoice}", () =>
        {
            var t = Track;
            if (t == null) return;
            for (int i = 0; i < perMeasure.Count; i++)
            {
                int target = anchorMeasureIdx + i;
                EnsureMeasureExists(t, target);
                var m = t.Measures[target];
                // Only the carried voice's beat list is assigned. A voice value not handled here
                // leaves the measure unchanged while still being counted as part of the paste.
                switch (targetVoice)
                {
                    case Voice.Melody: m.MelodyBeats = perMeasure[i]; break;
                    case Voice.Bass: m.BassBeats = perMeasure[i]; break;
                    case Voice.Other: m.OtherBeats = perMeasure[i]; break;
                }
            }
            // Anchor the cursor on the first pasted beat and drop any prior selection.
            C.Set(anchorMeasureIdx, 0);
            _doc.ClearSelections();
            Score.SanitizeOrphanForwardConnections();
            Score.SanitizeTieChainEffects();
            _doc.IsModified = true;
            C.NotifyChanged();
        });
    }

    private void PasteMeasures()
    {
        var measures = ClipboardData.GetMeasures();
        if (measures.Count == 0) return;

        // Anchor on the selection's beginning (if any) or the cursor. Then:
        // - if the clipboard has N measures, we replace the measures from `anchor` to
        //   anchor+N-1 (growing the track as needed);
        // - all three voices of each target measure are replaced.
        var eff = GetEffectiveRange();
        int anchorMeasureIdx = eff.HasValue ? eff.Value.StartMeasureIndex : C.MeasureIndex;
        if (anchorMeasureIdx < 0) anchorMeasureIdx = 0;

        ExecuteWithHistory($"Paste {measures.Count} measures", () =>
        {
            var t = Track;
            if (t == null) return;
            for (int i = 0; i < measures.Count; i++)
            {
                int target = anchorMeasureIdx + i;
                EnsureMeasureExists(t, target);
                var m = t.Measures[target];
                var src = measures[i];
                // All three voice lists are assigned from the clipboard measure. Other measure
                // properties such as repeats and markers are kept from the target.
                m.MelodyBeats = src.MelodyBeats;
                m.BassBeats = src.BassBeats;
                m.OtherBeats = src.OtherBeats;
            }
            // Anchor at beat 0 of the first pasted measure and clear any stale selection that
            // pointed at now-overwritten content.
            C.Set(anchorMeasureIdx, 0);
            _doc.ClearSelections();
            Score.SanitizeOrphanForwardConnections();
            Score.SanitizeTieChainEffects();
            _doc.IsModified = true;
            C.NotifyChanged();
        });
    }

    // -------- Blank beat insertion --------

    /// <summary>
    /// Inserts a blank beat with the same duration as the beat at the cursor, immediately
    /// before it, in the same voice as the cursor. Undone with Ctrl+Z.
    /// </summary>
    public void InsertBlankBeatBefore()
    {
        if (C.ShowAllVoices) return;

        // When a selection is active, the blank is inserted before the beat the selection
        // starts at — that is where the highlight sits — not before whatever the cursor last
        // rested on; without the selection the cursor keeps insert-at-cursor semantics.
        var track = Track;
        if (track == null) return;
        int targetMeasureIdx;
        int targetBeatIdx;
        var eff = GetEffectiveRange();
        if (eff.HasValue)
        {
            targetMeasureIdx = eff.Value.StartMeasureIndex;
            targetBeatIdx = eff.Value.StartBeatIndex;
        }
        else
        {
            targetMeasureIdx = C.MeasureIndex;
            targetBeatIdx = C.BeatIndex;
        }
        // The selection start has priority over the cursor. The index is range-checked here
        // because a stale selection may point past the last measure.
        if (targetMeasureIdx < 0 || targetMeasureIdx >= track.Measures.Count) return;

        var voiceBeats = track.Measures[targetMeasureIdx].GetBeats(C.CurrentVoice);
        var measureTs = EffectiveTs(targetMeasureIdx);
        int realIdx = LayoutHelpers.SlotToBeatIndex(track, targetMeasureIdx, C.CurrentVoice,
            measureTs, targetBeatIdx);
        // A negative index means no real beat sits at that slot, for example an empty slot or one
        // past the end. In that case nothing has a duration to copy.
        if (realIdx < 0) return;

        // Duration of the beat at realIdx.
        var srcDuration = voiceBeats[realIdx].Duration;

        ExecuteWithHistory($"Insert blank beat", () =>
        {
            var blank = new Beat { Duration = srcDuration, IsRest = true };
            // Inserting at realIdx moves the original beat one place to the right, so the blank
            // beat now sits at realIdx.
            voiceBeats.Insert(realIdx, blank);

            // Anchor cursor on the inserted blank beat, looked up by its time position.
            var blankStart = Rational.Zero;
            // Summing the durations before realIdx gives the start time of the blank beat, which
            // does not change after the insert.
            for (int i = 0; i < realIdx; i++) blankStart = blankStart + voiceBeats[i].Duration.Length();
            int newIdx = LayoutHelpers.CursorBeatIndexForTime(track, targetMeasureIdx, measureTs, blankStart);
            C.Set(targetMeasureIdx, newIdx);

            _doc.ClearSelections();
            Score.SanitizeOrphanForwardConnections();
            Score.SanitizeTieChainEffects();
            _doc.IsModified = true;
            C.NotifyChanged();
        });
    }

    /// <summary>
    /// This repeats the target choice and slot check of InsertBlankBeatBefore, so that command
    /// stays enabled exactly when it would do something.
    /// </summary>
    public bool CanInsertBlankBeat()
    {
        if (C.ShowAllVoices) return false;
        var track = Track;
        if (track == null) return false;
        int targetMeasureIdx;
        int targetBeatIdx;
        var eff = GetEffectiveRange();
        if (eff.HasValue)
        {
            targetMeasureIdx = eff.Value.StartMeasureIndex;
            targetBeatIdx = eff.Value.StartBeatIndex;
        }
        else
        {
            targetMeasureIdx = C.MeasureIndex;
            targetBeatIdx = C.BeatIndex;
        }
        if (targetMeasureIdx < 0 || targetMeasureIdx >= track.Measures.Count) return false;
        var measureTs = EffectiveTs(targetMeasureIdx);
        return LayoutHelpers.SlotToBeatIndex(track, targetMeasureIdx, C.CurrentVoice,
            measureTs, targetBeatIdx) >= 0;
    }

    // -------- Selection helpers --------

    /// <summary>
    /// Returns every measure spanned by <paramref name="range"/>, as the current track's
    /// measure objects.
    /// </summary>
    private List<Measure> CollectMeasuresInRange(BeatStringRange range)
    {
        var result = new List<Measure>();
        var track = Track;
        if (track == null) return result;
        // The false argument is passed through unchanged to EnumerateRangeMeasures. Measures are
        // returned in the order that call yields them.
        foreach (int mi in EnumerateRangeMeasures(track, range, false)) result.Add(track.Measures[mi]);
        return result;
    }

    /// <summary>
    /// Returns the beats of each per-measure slice. Multi-measure selections produce
    /// one List per measure so the copy path can preserve the measure-group structure.
    /// </summary>
    private List<List<Beat>> CollectBeatsByMeasureInRange(BeatStringRange range)
    {
        var result = new List<List<Beat>>();
        var track = Track;
        if (track == null) return result;
        foreach (int mi in EnumerateRangeMeasures(track, range, false))
        {
            var slice = new List<Beat>();
            var beats = CurrentBeats(track.Measures[mi]);
            // Beats are read from the cursor's voice for every measure in the range, not from the
            // voice where the selection was made.
            foreach (int idx in SelectedVoiceBeatIndices(track, range, mi))
                slice.Add(beats[idx]);
            result.Add(slice);
        }
        return result;
    }

    /// <summary>Flattened form of the above — for callers that iterate ALL beats at once.</summary>
    private List<Beat> CollectBeatsInRange(BeatStringRange range)
        => CollectBeatsByMeasureInRange(range).SelectMany(x => x).ToList();

    /// <summary>
    /// Returns the selection as a resolved beat-string range, preferring
    /// the document's multi-beat <c>Selection</c> over its <c>NoteSelection</c>. Returns null
    /// only when neither is active. See <see cref="BeatStringRange"/> for the
    /// <b>beat-string semantics</b> rationale.
    /// </summary>
    private BeatStringRange? GetEffectiveRange()
    {
        // Every range built here carries the same fixed min and max string values, so selections are
        // compared by beat position only.
        int minString = 0;
        int maxString = 5;
        // A multi-beat Selection wins over NoteSelection. A Selection covering only one beat is
        // ignored in favour of NoteSelection.
        if (_doc.Selection is { HasMultipleBeats: true } mr)
            return new BeatStringRange(mr.StartMeasureIndex, mr.StartBeatIndex,
                mr.EndMeasureIndex, mr.EndBeatIndex,
                minString, maxString);
        if (_doc.NoteSelection is { } ns)
            return new BeatStringRange(ns.StartMeasureIndex, ns.StartBeatIndex,
                ns.EndMeasureIndex, ns.EndBeatIndex,
                minString, maxString);
        return null;
    }

    /// <summary>Deletes the selection content, keeping the beat positions; an already empty
    /// selection is removed so the positions close up. All under one undo step.</summary>
    public void DeleteSelection()
    {
        var range = GetEffectiveRange();
        if (!range.HasValue) return;
        ExecuteWithHistory("Delete selection", () =>
        {
            var track = Track;
            if (track == null) return;
            // This is a two-stage delete. The first press turns notes into rests and keeps the
            // timing. A second press on a range that is already empty removes the slots.
            if (IsRangeAllEmpty(track, range.Value))
            {
                // Already empty: delete every event so the positions close up. ShowAll
                // mode deletes the same range in each visible voice.
                if (C.ShowAllVoices)
                    DeleteRangeAllVoices(track, range.Value);
                else
                    DeleteRangeSingleVoice(track, range.Value);
                // FinishRangeDeletion already sanitizes and marks the document modified, so the
                // code returns here instead of running the restify tail below.
                FinishRangeDeletion(range.Value);
                return;
            }
            if (C.ShowAllVoices)
                RestifyRangeAllVoices(track, range.Value);
            else
                RestifyRangeSingleVoice(track, range.Value);
            Score.SanitizeOrphanForwardConnections();
            Score.SanitizeTieChainEffects();
            _doc.IsModified = true;
            C.NotifyChanged();
        });
    }

    /// <summary>Removes the selection content (beats disappear, positions close up). Undo with Ctrl+Z.</summary>
    public void RemoveSelection()
    {
        var range = GetEffectiveRange();
        if (!range.HasValue) return;
        ExecuteWithHistory("Remove selection", () =>
        {
            var track = Track;
            if (track == null) return;
            // Remove = close up the selection's time span in the current voice (every
            // visible voice in ShowAll mode), whether or not it holds notes.
            if (C.ShowAllVoices)
                DeleteRangeAllVoices(track, range.Value);
            else
                DeleteRangeSingleVoiceUnconditional(track, range.Value);
            FinishRangeDeletion(range.Value);
        });
    }

    /// <summary>Shared tail of both deletion paths: move the cursor to the selection start,
    /// drop the selection and sanitize the score.</summary>
    private void FinishRangeDeletion(BeatStringRange range)
    {
        // The cursor is first placed at the selection start and then clamped, because deleting
        // beats may leave that slot beyond the new end of the voice.
        C.Set(range.StartMeasureIndex, range.StartBeatIndex);

        // The deletion may have shortened the voice, so pull the cursor back onto a slot
        // that still exists.
        var track = Track;
        if (track != null)
            ClampCursorToValidSlotAfterBeatRemoval(track);

        _doc.ClearSelections();
        Score.SanitizeOrphanForwardConnections();
        Score.SanitizeTieChainEffects();
        _doc.IsModified = true;
        C.NotifyChanged();
    }
}
