/*
 * Edits one track's notes and measures through the NoteEditor partial class: slur, slide, tie,
 * hammer/pull and rest toggles, voice switching, copy and cut, measure insertion and deletion,
 * measure markers, and the flags that decide where tab systems break. Each public edit first
 * checks its preconditions, then runs its changes as an action passed to ExecuteWithHistory under
 * a readable description. Actions that change the score set _doc.IsModified, and most of them call
 * C.NotifyChanged. The Can... and flag queries are read-only and use the same note lookups as the
 * toggles. Voice changes always go through RemapCursor, so BeatIndex stays valid for the newly
 * shown voice.
 */
using GuitarTabBuilder.App.Diagnostics;
using GuitarTabBuilder.App.Documents;
using GuitarTabBuilder.App.Rendering;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;
namespace GuitarTabBuilder.App.Editing;

/// <summary>
/// Undo/Redo 付きで拍の編集を行うサービス。
/// </summary>
public sealed partial class NoteEditor
{
    // =========================================================
    // スラー（タブ上の細カーブ線）
    // 範囲選択の先頭拍と末尾拍（同一小節内）のノートを接続する。
    // =========================================================

    /// <summary>
    /// 選択範囲の両端ノートにスラーが設定済みか。
    /// </summary>
    public bool SelectionSlurActive()
    {
        // True only when both ends are flagged. A start note with SlurStart but an end note
        // without SlurEnd counts as no slur, which matches how ToggleSlur decides between clearing
        // and setting.
        var (start, end) = FindSlurEndpointNotes();
        if (start?.Effects.SlurStart == true) return end?.Effects.SlurEnd ?? false;
        return false;
    }

    /// <summary>
    /// 選択範囲の両端にノートがあり、スラーを切り替えられるか。
    /// </summary>
    public bool CanToggleSlur()
    {
        // Uses the same endpoint search as ToggleSlur, so the check passes exactly when ToggleSlur
        // would get past its "no note in beat" step.
        var (start, end) = FindSlurEndpointNotes();
        return start is not null && end is not null;
    }

    /// <summary>
    /// Repeats ToggleSlur's checks without logging. It returns (null, null) in the all-voices view,
    /// with no range, for a range spanning two measures, for a missing track or measure, or when
    /// the endpoints do not resolve to two different beats.
    /// </summary>
    private (Note? Start, Note? End) FindSlurEndpointNotes()
    {
        if (C.ShowAllVoices) return (null, null);
        var range = GetEffectiveRange();
        if (range is null) return (null, null);
        if (range.Value.StartMeasureIndex != range.Value.EndMeasureIndex) return (null, null);

        var track = Track;
        if (track is null || range.Value.StartMeasureIndex >= track.Measures.Count) return (null, null);

        var beats = track.Measures[range.Value.StartMeasureIndex].GetBeats(C.CurrentVoice);
        var ts = EffectiveTs(range.Value.StartMeasureIndex);
        // Range positions are slot indices. SlotToBeatIndex turns them into indices into the beats
        // list, and a negative result means the slot has no beat.
        int startReal = LayoutHelpers.SlotToBeatIndex(track, range.Value.StartMeasureIndex, C.CurrentVoice, ts, range.Value.StartBeatIndex);
        int endReal = LayoutHelpers.SlotToBeatIndex(track, range.Value.EndMeasureIndex, C.CurrentVoice, ts, range.Value.EndBeatIndex);
        // Both ends on the same beat cannot form a slur, because a slur connects two distinct
        // beats.
        if (startReal < 0 || endReal < 0 || startReal == endReal) return (null, null);

        // 現在の弦のノートを優先し、無ければ拍の先頭ノート
        var startNote = beats[startReal].Notes.FirstOrDefault(n => n.StringIndex == C.StringIndex)
            ?? beats[startReal].Notes.FirstOrDefault();
        // If the end beat has no note on the current string, its first note is used instead, so
        // the two ends can lie on different strings.
        var endNote = beats[endReal].Notes.FirstOrDefault(n => n.StringIndex == C.StringIndex)
            ?? beats[endReal].Notes.FirstOrDefault();
        return (startNote, endNote);
    }

    /// <summary>
    /// The flags come from the earlier note of the pair (FindPrevNoteOnSameString), the same note
    /// that CanToggleTie and CanToggleHammerPull inspect. It returns all false when no such note
    /// exists.
    /// </summary>
    public (bool HasTie, bool HasHammerOn, bool HasPullOff) CurrentNoteEffectFlags()
    {
        var note = FindPrevNoteOnSameString();
        if (note is null) return (false, false, false);
        return (note.Effects.Tie, note.Effects.HammerOn, note.Effects.PullOff);
    }

    /// <summary>
    /// 現在の弦にノートがあるか。
    /// </summary>
    public bool HasCurrentNoteOnString() => FindCurrentNoteOnSameString() is not null;

    /// <summary>
    /// 選択範囲の両端ノートのスラーをトグルする。小節をまたぐ範囲は対象外。
    /// </summary>
    public void ToggleSlur()
    {
        // In the all-voices view no single voice is being edited, so there is no beat list to
        // resolve the range against.
        if (C.ShowAllVoices)
        {
            Log.Write("ToggleSlur: skip (ShowAllVoices)");
            return;
        }
        var range = GetEffectiveRange();
        if (range is null)
        {
            Log.Write("ToggleSlur: skip (no range selection)");
            return;
        }
        var r = range.Value;
        if (r.StartMeasureIndex != r.EndMeasureIndex)
        {
            Log.Write("ToggleSlur: skip (cross-measure not supported)");
            return;
        }
        var track = Track;
        if (track is null || r.StartMeasureIndex >= track.Measures.Count)
        {
            Log.Write("ToggleSlur: skip (no track / measure out of range)");
            return;
        }

        var beats = track.Measures[r.StartMeasureIndex].GetBeats(C.CurrentVoice);
        var ts = EffectiveTs(r.StartMeasureIndex);
        int startReal = LayoutHelpers.SlotToBeatIndex(track, r.StartMeasureIndex, C.CurrentVoice, ts, r.StartBeatIndex);
        int endReal = LayoutHelpers.SlotToBeatIndex(track, r.EndMeasureIndex, C.CurrentVoice, ts, r.EndBeatIndex);
        // Logs the slot range next to the resolved beat indices, so a skip for invalid indices can
        // be traced back to its slot positions.
        Log.Write($"ToggleSlur: voice={C.CurrentVoice} range=({r.StartMeasureIndex},{r.StartBeatIndex})-({r.EndMeasureIndex},{r.EndBeatIndex}) startReal={startReal} endReal={endReal} string={C.StringIndex} beatsCount={beats.Count}");
        if (startReal < 0 || endReal < 0 || startReal == endReal)
        {
            Log.Write("ToggleSlur: skip (invalid real indices)");
            return;
        }

        var firstNote = beats[startReal].Notes.FirstOrDefault(n => n.StringIndex == C.StringIndex)
            ?? beats[startReal].Notes.FirstOrDefault();
        var lastNote = beats[endReal].Notes.FirstOrDefault(n => n.StringIndex == C.StringIndex)
            ?? beats[endReal].Notes.FirstOrDefault();
        Log.Write("ToggleSlur: firstNote=" + (firstNote is null ? "null" : $"string={firstNote.StringIndex} fret={firstNote.Fret}")
            + " lastNote=" + (lastNote is null ? "null" : $"string={lastNote.StringIndex} fret={lastNote.Fret}"));
        if (firstNote is null || lastNote is null)
        {
            Log.Write("ToggleSlur: skip (no note in beat)");
            return;
        }

        // The slur is cleared only when both ends already carry their flag. Any partial state, for
        // example SlurStart set but SlurEnd missing, is overwritten by setting both flags.
        bool currentlySet = firstNote.Effects.SlurStart && lastNote.Effects.SlurEnd;
        // The description is chosen before the action runs, because the action flips the same
        // flags that currentlySet was read from.
        ExecuteWithHistory(currentlySet ? "Clear slur" : "Set slur", () =>
        {
            firstNote.Effects.SlurStart = !currentlySet;
            lastNote.Effects.SlurEnd = !currentlySet;
            _doc.IsModified = true;
            C.NotifyChanged();
        });
        // Runs after ExecuteWithHistory, so it logs the flag values as they stand once the action
        // has completed.
        Log.Write($"ToggleSlur: applied. SlurStart={firstNote.Effects.SlurStart} SlurEnd={lastNote.Effects.SlurEnd}");
    }

    // --- スライド ---

    public bool HasPrevNoteOnSameString() => FindPrevNoteOnSameString() is not null;

    /// <summary>
    /// An existing slide on the earlier note can always be removed. A new slide needs a current
    /// note on the same string at a different fret, because a slide between equal frets would go
    /// nowhere.
    /// </summary>
    public bool CanToggleSlide()
    {
        var prev = FindPrevNoteOnSameString();
        if (prev is null) return false;
        if (prev.Effects.Slide.IsConnected()) return true;
        var cur = FindCurrentNoteOnSameString();
        if (cur is null) return false;
        return cur.Fret != prev.Fret;
    }

    // --- アーティキュレーション / Tie / ハンマリング・プリング ---

    public (bool HasAccent, bool HasStaccato, HarmonicType Harmonic) CurrentNoteArticulationFlags()
    {
        var cur = FindCurrentNoteOnSameString();
        // Returns default for the harmonic when there is no current note on the string.
        if (cur is null) return (false, false, default);
        return (cur.Effects.Accent, cur.Effects.Staccato, cur.Effects.Harmonic);
    }

    /// <summary>
    /// Clearing an existing tie is always allowed. Otherwise the current note must be on the same
    /// fret. With no current note at all this still returns true, so a tie can be started before
    /// the following note exists.
    /// </summary>
    public bool CanToggleTie()
    {
        var prev = FindPrevNoteOnSameString();
        if (prev is null) return false;
        // Tie 設定済みなら解除可。それ以外は同じフレットが必要。
        if (prev.Effects.Tie) return true;
        var cur = FindCurrentNoteOnSameString();
        if (cur is null) return true;
        return cur.Fret == prev.Fret;
    }

    /// <summary>
    /// Returns true if either effect is already set, so the user can remove it. Otherwise a current
    /// note on a different fret is required.
    /// </summary>
    public bool CanToggleHammerPull()
    {
        // 同じ弦上の連続音 2 音のフレットが同じならプル/ハンマーを入れられない。
        var prev = FindPrevNoteOnSameString();
        if (prev is null) return false;
        if (prev.Effects.HammerOn || prev.Effects.PullOff) return true;
        var cur = FindCurrentNoteOnSameString();
        return cur is not null && cur.Fret != prev.Fret;
    }

    // --- 休符 ---

    public void ToggleRest()
    {
        // Rests are toggled per voice, so this does nothing in the all-voices view.
        if (C.ShowAllVoices) return;
        ExecuteWithHistory("Toggle rest", () =>
        {
            var track = Track;
            if (track is null) return;

            // The cursor may point past the last measure. The measure is created first so that the
            // indexer below cannot fail.
            EnsureMeasureExists(track, C.MeasureIndex);
            var m = track.Measures[C.MeasureIndex];
            var arr = CurrentBeats(m);

            // A non-negative index means a beat already sits at the cursor slot and is toggled.
            // Otherwise a new beat is created at BeatIndex and marked as a rest.
            int realIdx = RealBeatIndex();
            if (realIdx >= 0)
            {
                var beat = arr[realIdx];
                // Turning a beat into a rest discards its notes. Turning a rest back off leaves
                // the beat empty, with no notes restored.
                if (beat.IsRest) beat.IsRest = false;
                else { beat.Notes.Clear(); beat.IsRest = true; }
            }
            else
            {
                EnsureBeat(arr, C.BeatIndex).IsRest = true;
            }

            // Notes may have just been removed, so connections and tie chains that pointed at them
            // are re-checked across the score.
            Score.SanitizeOrphanForwardConnections();
            Score.SanitizeTieChainEffects();
            _doc.IsModified = true;
            C.NotifyChanged();
        });
    }

    /// <summary>
    /// Steps through the voices in CycleOrder plus one extra "All" state after them; direction is
    /// added to the state index, which then wraps.
    /// </summary>
    public void CycleVoice(int direction)
    {
        // All ボイスを含めた状態をサイクルに含める。
        int nStates = CycleOrder.Length + 1;
        int allStateIndex = CycleOrder.Length;
        // If CurrentVoice is not in CycleOrder, IndexOf returns -1 and a step of +1 lands on state
        // 0.
        int curState = C.ShowAllVoices ? allStateIndex : Array.IndexOf(CycleOrder, C.CurrentVoice);
        // The double modulo keeps the result non-negative for negative directions. Example with
        // three voices: nStates = 4, and from state 0 with direction -1, ((0 - 1) % 4 + 4) % 4 =
        // 3, which is the All state.
        int next = ((curState + direction) % nStates + nStates) % nStates;

        Log.Write($"NoteEditor.CycleVoice(dir={direction}) curr=(v={C.CurrentVoice},all={C.ShowAllVoices},state={curState}) next=(state={next})");

        // All のみ特殊経路
        ExecuteWithHistory("Voice → " + (direction > 0 ? "next" : "prev"), () =>
        {
            // Old values are captured inside the action, so RemapCursor sees the state from just
            // before the switch.
            bool oldAll = C.ShowAllVoices;
            Voice oldVoice = C.CurrentVoice;
            if (next == allStateIndex)
            {
                // Switching from All to All changes nothing but still sends the change
                // notification.
                if (!oldAll)
                {
                    RemapCursor(false, oldVoice, true, oldVoice);
                    _doc.ClearSelections();
                    C.ShowAllVoices = true;
                }
            }
            else
            {
                var nextVoice = CycleOrder[next];
                RemapCursor(oldAll, oldVoice, false, nextVoice);
                // Selections made in the all-voices view are dropped when leaving it. A switch
                // between single voices keeps them.
                if (oldAll) _doc.ClearSelections();
                C.ShowAllVoices = false;
                C.CurrentVoice = nextVoice;
            }
            C.NotifyChanged();
        });
    }

    /// <summary>声部を直接指定する。既に有効な声部なら何もしない。</summary>
    public void SetCurrentVoice(Voice voice)
    {
        // Calling with the current voice while All is shown is not skipped, because it still
        // leaves the all-voices view.
        if (C.CurrentVoice == voice && !C.ShowAllVoices) return;
        Log.Write($"NoteEditor.SetCurrentVoice({voice}) curr=(v={C.CurrentVoice},all={C.ShowAllVoices})");
        ExecuteWithHistory($"Voice = {voice}", () =>
        {
            bool oldAll = C.ShowAllVoices;
            Voice oldVoice = C.CurrentVoice;
            RemapCursor(oldAll, oldVoice, false, voice);
            if (oldAll) _doc.ClearSelections();
            C.CurrentVoice = voice;
            C.ShowAllVoices = false;
            C.NotifyChanged();
        });
    }

    /// <summary>全ボイスを重ね表示モードにする。すでに有効なら何もしない。</summary>
    public void SetShowAllVoices()
    {
        if (C.ShowAllVoices) return;
        Log.Write($"NoteEditor.SetShowAllVoices curr=(v={C.CurrentVoice},all={C.ShowAllVoices})");
        ExecuteWithHistory("Voice = All", () =>
        {
            RemapCursor(false, C.CurrentVoice, true, C.CurrentVoice);
            _doc.ClearSelections();
            C.ShowAllVoices = true;
            C.NotifyChanged();
        });
    }

    /// <summary>
    /// 声部や全声表示の切替に合わせてカーソルの BeatIndex を正しい値へ再マップする。
    ///   - 選択状態 clear は呼び出し側（CycleVoice / SetCurrentVoice / SetShowAllVoices）の責任
    ///   - 切替前後のどちらかが All：BeatIndex = 0
    ///   - 同じ声部：変更なし
    ///   - 各声部⇄各声部：BeatIndex を新声部の拍数範囲 0..bound-1 へクランプし、拍の先頭へ正規化する
    /// </summary>
    private void RemapCursor(bool wasAll, Voice oldVoice, bool nowAll, Voice newVoice)
    {
        // With no track, or a measure index past the end, BeatIndex is left as is.
        var track = Track;
        if (track is null) return;
        if (C.MeasureIndex >= track.Measures.Count) return;

        // The non-short-circuit | evaluates both operands, which are plain bools here, so the
        // result is the same as ||.
        if (wasAll | nowAll)
        {
            C.BeatIndex = 0;
            return;
        }
        if (oldVoice == newVoice) return;

        var ts = EffectiveTs(C.MeasureIndex);
        int newBound = LayoutHelpers.VoiceBeatBound(track, C.MeasureIndex, newVoice, ts);
        // Clamps to the new voice's last slot. Example: BeatIndex 7 with newBound 4 gives 3. When
        // newBound is 0, Math.Max keeps the result at 0 rather than -1.
        int clamped = Math.Min(C.BeatIndex, Math.Max(0, newBound - 1));
        // A clamped slot can fall inside a beat that spans several slots, so it is moved to the
        // start of that beat.
        C.BeatIndex = LayoutHelpers.NormalizeToBeatStart(track, C.MeasureIndex, newVoice, ts, clamped);
    }

    // --- コピー / カット / 削除 ---

    public bool CopySelection()
    {
        // Three paths follow: all voices with a range copies whole measures; a single voice with a
        // range across measures copies that voice's beats grouped by measure; otherwise the
        // range's beats, or only the cursor beat, are copied.
        var range = GetEffectiveRange();

        // 全声表示中は範囲内の小節をまとめてコピーする。
        if (C.ShowAllVoices)
        {
            if (range is null) return false;
            var measuresAll = CollectMeasuresInRange(range.Value);
            if (measuresAll.Count == 0) return false;
            ClipboardData.SetMeasures(measuresAll);
            Log.Write($"NoteEditor.CopySelection: {measuresAll.Count} measures (all voices)");
            return true;
        }

        // A range inside one measure, or no range, falls through to CollectCopyTarget.
        if (range is not null && range.Value.StartMeasureIndex != range.Value.EndMeasureIndex)
        {
            var beatsByMeasure = CollectBeatsByMeasureInRange(range.Value);
            if (beatsByMeasure.Count == 0) return false;
            ClipboardData.SetSingleVoiceMeasures(C.CurrentVoice, beatsByMeasure);
            Log.Write($"NoteEditor.CopySelection: {beatsByMeasure.Count} measures of voice={C.CurrentVoice} (single-voice cross-measure)");
            return true;
        }

        var target = CollectCopyTarget(range);
        if (target.Count == 0) return false;
        ClipboardData.SetBeats(target);
        Log.Write($"NoteEditor.CopySelection: {target.Count} beats from voice={C.CurrentVoice}");
        return true;
    }

    public void CutSelection()
    {
        // Read before copying, to decide whether RemoveSelection or the single-beat path performs
        // the deletion.
        bool hadRange = _doc.HasRangeSelection;
        // Without a range, the all-voices view has nothing to cut, because CopySelection would
        // also return false there.
        if (C.ShowAllVoices && !hadRange) return;
        // Nothing is removed unless the copy succeeded, so a cut never deletes content that was
        // not placed in ClipboardData.
        if (!CopySelection()) return;
        if (hadRange)
        {
            RemoveSelection();
            return;
        }
        ExecuteWithHistory("Cut beat", () =>
        {
            var track = Track;
            if (track is null) return;
            if (C.MeasureIndex >= track.Measures.Count) return;
            var m = track.Measures[C.MeasureIndex];
            var arr = CurrentBeats(m);
            int realIdx = RealBeatIndex();
            if (realIdx < 0) return;
            arr.RemoveAt(realIdx);
            // Removing a beat shifts the later beats forward, so the cursor slot is re-clamped
            // against the shortened voice.
            ClampCursorToValidSlotAfterBeatRemoval(track);
            Score.SanitizeOrphanForwardConnections();
            Score.SanitizeTieChainEffects();
            _doc.IsModified = true;

            C.NotifyChanged();
        });
    }

    /// <summary>
    /// With no range, the target is the single beat at the cursor. An empty list means there is
    /// nothing to copy.
    /// </summary>
    private List<Beat> CollectCopyTarget(BeatStringRange? range)
    {
        if (range is not null) return CollectBeatsInRange(range.Value);

        var track = Track;
        if (track is null) return new();
        if (C.MeasureIndex >= track.Measures.Count) return new();
        var m = track.Measures[C.MeasureIndex];
        var arr = CurrentBeats(m);
        int realIdx = RealBeatIndex();
        if (realIdx < 0) return new();
        return new List<Beat> { arr[realIdx] };
    }

    public void InsertMeasureAfter()
    {
        InsertMeasureAt(C.MeasureIndex + 1, "Insert measure after");
    }

    public void InsertMeasureBefore()
    {
        InsertMeasureAt(C.MeasureIndex, "Insert measure before");
    }

    private void InsertMeasureAt(int insertIdx, string description)
    {
        ExecuteWithHistory(description, () =>
        {
            var track = Track;
            if (track is null) return;
            // Clamping lets any index beyond the end append the new measure; for example,
            // inserting after the last of 5 measures gives idx 5.
            int idx = Math.Clamp(insertIdx, 0, track.Measures.Count);
            track.Measures.Insert(idx, new Measure());
            _doc.IsModified = true;
            // The cursor moves to beat 0 of the new measure, and selections are cleared because
            // measure indices after idx have shifted.
            C.Set(idx, 0);
            _doc.ClearSelections();
            C.NotifyChanged();
        });
    }

    /// <summary>
    ///   選択中の小節が小節数より少ない場合：その範囲を削除
    ///   選択中の小節が小節数以上の場合（=全体選択）：残る1小節目はクリアして保持
    /// </summary>
    public void DeleteSelectedMeasures()
    {
        var track = Track;
        if (track is null) return;

        // The range is read before ExecuteWithHistory, so the action uses the start and end
        // captured at call time.
        var range = GetSelectedMeasureRange();
        if (range is null) return;

        var (start, end) = range.Value;

        ExecuteWithHistory("Delete measures", () =>
        {
            // Example: with 5 measures and measures 1..2 selected, 2 < 5, so measure 2 and then
            // measure 1 are removed; the cursor goes to min(1, 2) = 1. Removing from the end keeps
            // the lower indices valid.
            if ((end - start + 1) < track.Measures.Count)
            {
                for (int i = end; i >= start; i--)
                    track.Measures.RemoveAt(i);
                C.Set(Math.Min(start, track.Measures.Count - 1), 0);
            }
            else
            {
                // 全小節選択：1小節目の拍だけクリアして保持
                for (int i = track.Measures.Count - 1; i >= 1; i--)
                    track.Measures.RemoveAt(i);
                // The track is never left without a measure. Measure 0 keeps its markers and
                // layout flags; only its beat lists are emptied.
                var firstMeasure = track.Measures[0];
                firstMeasure.MelodyBeats.Clear();
                firstMeasure.BassBeats.Clear();
                firstMeasure.OtherBeats.Clear();
                C.Set(0, 0);
            }
            _doc.IsModified = true;
            _doc.ClearSelections();
            C.NotifyChanged();
        });
    }

    /// <summary>
    /// Returns the measure's own Markers list rather than a copy. An empty array is returned when
    /// the cursor is outside the track.
    /// </summary>
    public IReadOnlyList<MeasureMarker> GetCurrentMeasureMarkers()
    {
        var track = Track;
        if (track is null || C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count)
            return Array.Empty<MeasureMarker>();
        return track.Measures[C.MeasureIndex].Markers;
    }

    public void SetCurrentMeasureMarkers(List<MeasureMarker> markers)
    {
        ExecuteWithHistory("Set measure markers", () =>
        {
            var track = Track;
            if (track is null || C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count) return;
            // The passed list itself becomes the measure's Markers.
            track.Measures[C.MeasureIndex].Markers = markers;
            _doc.IsModified = true;
        });
    }

    /// <summary>
    /// The system spans firstMeasure..firstMeasure+measureCount-1, and nextHead is the first
    /// measure of the following system. Example: first 4, count 3 gives nextHead 7 (pulled into
    /// this system) and afterNew 8 (which now starts the next one).
    /// </summary>
    public void GrowSystemByOne(int firstMeasure, int measureCount)
    {
        var track = Track;
        if (track is null) return;
        int nextHead = firstMeasure + measureCount;
        // If no measure follows the system, nothing changes and no history entry is recorded.
        if (nextHead >= track.Measures.Count) return;
        int afterNew = nextHead + 1;
        ExecuteWithHistory("Grow system by one measure", () =>
        {
            var t = Track;
            if (t is null || nextHead >= t.Measures.Count) return;
            // Pins this system's start with an explicit break, so the layout cannot shift it.
            // Measure 0 needs no break.
            if (firstMeasure > 0)
            {
                var pm = t.Measures[firstMeasure];
                pm.SystemBreakBefore = true;
                pm.KeepWithPrevious = false;
            }
            var nm = t.Measures[nextHead];
            nm.KeepWithPrevious = true;
            nm.SystemBreakBefore = false;
            if (afterNew < t.Measures.Count)
            {
                var em = t.Measures[afterNew];
                em.SystemBreakBefore = true;
                em.KeepWithPrevious = false;
            }
            _doc.IsModified = true;
        });
    }

    /// <summary>
    /// Pushes the system's last measure onto the next line. Example: first 4, count 3 gives
    /// lastMeasure 6, which gets SystemBreakBefore. A system of one measure cannot shrink.
    /// </summary>
    public void ShrinkSystemByOne(int firstMeasure, int measureCount)
    {
        var track = Track;
        if (track is null || measureCount <= 1) return;
        int lastMeasure = firstMeasure + measureCount - 1;
        // Measure 0 cannot carry a break before it, so lastMeasure must be at least 1.
        if (lastMeasure <= 0 || lastMeasure >= track.Measures.Count) return;
        ExecuteWithHistory("Shrink system by one measure", () =>
        {
            var t = Track;
            if (t is null || lastMeasure >= t.Measures.Count) return;
            if (firstMeasure > 0)
            {
                var pm = t.Measures[firstMeasure];
                pm.SystemBreakBefore = true;
                pm.KeepWithPrevious = false;
            }
            var lm = t.Measures[lastMeasure];
            lm.SystemBreakBefore = true;
            lm.KeepWithPrevious = false;
            _doc.IsModified = true;
        });
    }

    /// <summary>
    /// Does no bounds checking; callers clamp endExclusive to the measure count.
    /// </summary>
    private void ClearSystemLayoutFlagsInRange(Track track, int firstMeasure, int endExclusive)
    {
        for (int j = firstMeasure; j < endExclusive; j++)
        {
            var m = track.Measures[j];
            m.KeepWithPrevious = false;
            m.SystemBreakBefore = false;
        }
    }

    /// <summary>
    /// After the flags are cleared, a break is put back on firstMeasure (unless it is 0), so the
    /// system still starts at the same measure.
    /// </summary>
    public void ResetSystemLayoutFlags(int firstMeasure, int measureCount)
    {
        var track = Track;
        if (track is null) return;
        int last = Math.Min(firstMeasure + measureCount, track.Measures.Count);
        if (firstMeasure < 0 || firstMeasure >= last) return;
        ExecuteWithHistory("Reset system layout flags", () =>
        {
            var t = Track;
            if (t is null) return;
            int endEx = Math.Min(last, t.Measures.Count);
            ClearSystemLayoutFlagsInRange(t, firstMeasure, endEx);
            if (firstMeasure > 0)
                t.Measures[firstMeasure].SystemBreakBefore = true;
            _doc.IsModified = true;
        });
    }

    /// <summary>
    /// Returns true if any measure in the clamped range has either layout flag. Callers use it to
    /// avoid recording a history entry that would change nothing.
    /// </summary>
    public bool HasSystemLayoutFlags(int firstMeasure, int measureCount)
    {
        var track = Track;
        if (track is null) return false;
        int last = Math.Min(firstMeasure + measureCount, track.Measures.Count);
        for (int j = firstMeasure; j < last; j++)
        {
            var m = track.Measures[j];
            if (m.KeepWithPrevious || m.SystemBreakBefore) return true;
        }
        return false;
    }

    /// <summary>
    /// Resets every measure from firstMeasure to the end of the track. Returns false, without a
    /// history entry, if none of them has a flag.
    /// </summary>
    public bool ResetSystemLayoutFlagsFromMeasure(int firstMeasure)
    {
        var track = Track;
        if (track is null || firstMeasure < 0 || firstMeasure >= track.Measures.Count) return false;
        int measureCount = track.Measures.Count - firstMeasure;
        if (!HasSystemLayoutFlags(firstMeasure, measureCount)) return false;
        ExecuteWithHistory("Reset system layout flags from measure", () =>
        {
            var t = Track;
            if (t is null) return;
            ClearSystemLayoutFlagsInRange(t, firstMeasure, t.Measures.Count);
            if (firstMeasure > 0)
                t.Measures[firstMeasure].SystemBreakBefore = true;
            _doc.IsModified = true;
        });
        return true;
    }

    /// <summary>
    /// Unlike the ranged resets, no break is kept, so the layout of every system is left free.
    /// </summary>
    public bool ResetAllSystemLayoutFlags()
    {
        var track = Track;
        if (track is null || track.Measures.Count == 0) return false;
        if (!HasSystemLayoutFlags(0, track.Measures.Count)) return false;
        ExecuteWithHistory("Reset all system layout flags", () =>
        {
            var t = Track;
            if (t is null) return;
            ClearSystemLayoutFlagsInRange(t, 0, t.Measures.Count);
            _doc.IsModified = true;
        });
        return true;
    }

    /// <summary>
    /// Starts at measure 0, and passes null priorSystemFirsts because no systems come before it.
    /// </summary>
    public void ApplyFixedMeasuresPerSystemAll(int measuresPerSystem)
    {
        ApplyFixedMeasuresPerSystemFromIndex(
            0,
            measuresPerSystem,
            $"Apply fixed measures per system: {measuresPerSystem}",
            priorSystemFirsts: null);
    }

    /// <summary>
    /// fixedMeasures モードで、指定小節以降のフラグを構成する。
    /// </summary>
    public void ApplyFixedMeasuresPerSystemFromMeasure(
        int firstMeasure,
        int measuresPerSystem,
        IReadOnlyList<int>? priorSystemFirsts)
    {
        // The priorSystemFirsts passed in are forwarded unchanged to
        // ApplyFixedMeasuresPerSystemFromIndex, together with a description that names the
        // starting measure.
        ApplyFixedMeasuresPerSystemFromIndex(
            firstMeasure,
            measuresPerSystem,
            $"Apply fixed measures per system from m{firstMeasure}: {measuresPerSystem}",
            priorSystemFirsts);
    }
}
