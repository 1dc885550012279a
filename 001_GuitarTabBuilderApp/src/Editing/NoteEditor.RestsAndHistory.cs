using System;
using System.Collections.Generic;
using System.Linq;
using GuitarTabBuilder.App.Diagnostics;
using GuitarTabBuilder.App.Documents;
using GuitarTabBuilder.App.Rendering;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.IO;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App.Editing;

/// <summary>
/// エディタの編集コマンドをまとめたクラス。
/// 編集コマンドは <see cref="ExecuteWithHistory"/> を通してスナップショット
/// 方式の Undo/Redo に乗る。データフローは単方向: コマンド → Score 変更
/// → <see cref="ExecuteWithHistory"/> → <see cref="CursorSnapshot"/> に
/// カーソル状態をキャプチャ → スコア JSON を snapshot → 履歴に
/// プッシュする。
/// </summary>
public sealed partial class NoteEditor
{
    /// <summary>
    /// 休符操作の対象（選択範囲または現在の beat）のうち、休符グリフが
    /// 非表示になっているものを再表示するコマンド。非表示でないものは対象外。
    /// </summary>
    public void ShowRestTargets()
    {
        // 選択範囲内の非表示休符を集める。
        var targets = CollectRestActionTargets().Where(b => b.HideRestGlyph).ToList();
        // With no hidden rest among the targets no history entry is created.
        if (targets.Count == 0) return;

        ExecuteWithHistory("Show rests", () =>
        {
            foreach (var b in targets) b.HideRestGlyph = false;
            _doc.IsModified = true;
            C.NotifyChanged();
        });
    }

    /// <summary>
    /// 選択・カーソル位置の小節範囲を (小→大) で返す。選択があればその範囲、
    /// なければ現在の beat 位置を 1 小節として扱う。トラックがない場合や
    /// 範囲が track の境界外の場合は null を返す。
    /// </summary>
    private (int min, int max)? GetSelectedMeasureRange()
    {
        var track = Track;
        if (track == null) return null;

        var sel = GetEffectiveRange();
        int startM, endM;
        if (sel != null)
        {
            startM = sel.Value.StartMeasureIndex;
            endM = sel.Value.EndMeasureIndex;
        }
        else
        {
            startM = C.MeasureIndex;
            endM = C.MeasureIndex;
        }
        // Either end being outside the track makes the whole range invalid. It is not clipped to
        // the part that fits.
        if (startM < 0 || endM < 0 || startM >= track.Measures.Count || endM >= track.Measures.Count)
            return null;
        // Selection ends can come in reverse order when selecting backwards, so they are swapped
        // to keep min ≤ max for the loops.
        if (startM > endM) (startM, endM) = (endM, startM);
        return (startM, endM);
    }

    /// <summary>
    /// 選択範囲に複数の小節が含まれるかどうか。
    /// </summary>
    public bool IsSelectedMeasureRangeMulti()
    {
        var r = GetSelectedMeasureRange();
        return r != null && r.Value.min != r.Value.max;
    }

    /// <summary>
    /// 「選択小節のすべての休符を非表示にする」が実行可能か。非表示に
    /// なっていない休符が 1 つでもあれば true。
    /// </summary>
    public bool CanHideAllRestsInSelectedMeasures()
    {
        var range = GetSelectedMeasureRange();
        if (range == null) return false;
        var track = Track;

        for (int m = range.Value.min; m <= range.Value.max; m++)
        {
            foreach (var v in AllVoices)
            {
                foreach (var b in track.Measures[m].GetBeats(v))
                {
                    if (b.IsRest && !b.HideRestGlyph) return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// 選択範囲の小節内の全ての休符を非表示にする。範囲は選択があれば選択範
    /// 囲、なければ現在の beat を含む小節 1 つ。選択中の小節に既に非表示
    /// でない休符が 1 つでもあれば、小節内の全休符を非表示にする。
    /// </summary>
    public void HideAllRestsInSelectedMeasures()
    {
        var range = GetSelectedMeasureRange();
        if (range == null) return;
        var track = Track;

        bool any = false;
        // The check stops at the first visible rest. The mutation below still hides every rest in
        // the range, including those in measures not yet scanned.
        for (int m = range.Value.min; m <= range.Value.max && !any; m++)
        {
            foreach (var v in AllVoices)
            {
                foreach (var b in track.Measures[m].GetBeats(v))
                {
                    if (b.IsRest && !b.HideRestGlyph) { any = true; break; }
                }
            }
        }
        if (!any) return;

        var (min, max) = range.Value;
        // Bounds are copied out of the range before the closure so the lambda works on plain
        // values.
        ExecuteWithHistory("Hide all rests in measures", () =>
        {
            var t = Track!;
            for (int m = min; m <= max; m++)
            {
                foreach (var v in AllVoices)
                {
                    foreach (var b in t.Measures[m].GetBeats(v))
                    {
                        // Only rests get the flag. Note beats in the range keep their
                        // HideRestGlyph value.
                        if (b.IsRest) b.HideRestGlyph = true;
                    }
                }
            }
            _doc.IsModified = true;
            C.NotifyChanged();
        });
    }

    /// <summary>
    /// 「選択小節の全ての非表示休符を再表示する」が実行可能か（非表示休符が
    /// 選択範囲内に 1 つでもあれば true）。
    /// </summary>
    public bool CanShowAllHiddenRestsInSelectedMeasures()
    {
        var range = GetSelectedMeasureRange();
        if (range == null) return false;
        var track = Track;

        for (int m = range.Value.min; m <= range.Value.max; m++)
        {
            foreach (var v in AllVoices)
            {
                foreach (var b in track.Measures[m].GetBeats(v))
                {
                    if (b.IsRest && b.HideRestGlyph) return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// 選択範囲の小節内に非表示休符が 1 つでもあるとき、そこにある休符
    /// の非表示を一括で解除する。
    /// </summary>
    public void ShowAllHiddenRestsInSelectedMeasures()
    {
        var range = GetSelectedMeasureRange();
        if (range == null) return;
        var track = Track;

        bool any = false;
        for (int m = range.Value.min; m <= range.Value.max && !any; m++)
        {
            foreach (var v in AllVoices)
            {
                foreach (var b in track.Measures[m].GetBeats(v))
                {
                    if (b.IsRest && b.HideRestGlyph) { any = true; break; }
                }
            }
        }
        if (!any) return;

        var (min, max) = range.Value;
        ExecuteWithHistory("Show all hidden rests in measures", () =>
        {
            var t = Track!;
            for (int m = min; m <= max; m++)
            {
                foreach (var v in AllVoices)
                {
                    foreach (var b in t.Measures[m].GetBeats(v))
                    {
                        if (b.IsRest) b.HideRestGlyph = false;
                    }
                }
            }
            _doc.IsModified = true;
            C.NotifyChanged();
        });
    }

    /// <summary>
    /// トラック全体の beat から、個別に設定された休符グリフの非表示フラグを
    /// まとめて解除する。非表示フラグが 1 つもなければ何もしない。
    /// </summary>
    public void ClearAllIndividualRestHidden()
    {
        var track = Track;
        if (track == null) return;

        bool any = false;
        foreach (var m in track.Measures)
        {
            foreach (var v in AllVoices)
            {
                foreach (var b in m.GetBeats(v))
                {
                    // Any beat counts here, not only rests, so a stray flag on a note beat also
                    // allows the command to run.
                    if (b.HideRestGlyph) { any = true; break; }
                }
                if (any) break;
            }
            if (any) break;
        }
        if (!any) return;

        ExecuteWithHistory("Clear all individual rest hidden", () =>
        {
            foreach (var m in track.Measures)
            {
                foreach (var v in AllVoices)
                {
                    foreach (var b in m.GetBeats(v))
                        b.HideRestGlyph = false;
                }
            }
            _doc.IsModified = true;
            C.NotifyChanged();
        });
    }

    public bool CanUndo => _doc.History.CanUndo;
    public bool CanRedo => _doc.History.CanRedo;

    public void Undo()
    {
        var tx = _doc.History.Undo();
        if (tx == null) { Log.Write("NoteEditor.Undo: (nothing to undo)"); return; }
        Log.Write($"NoteEditor.Undo: {tx.Description} | before=(m={tx.CursorBefore.MeasureIndex},b={tx.CursorBefore.BeatIndex},v={tx.CursorBefore.CurrentVoice},all={tx.CursorBefore.ShowAllVoices})");
        ApplyState(tx.ScoreJsonBefore, tx.CursorBefore);
    }

    public void Redo()
    {
        var tx = _doc.History.Redo();
        if (tx == null) { Log.Write("NoteEditor.Redo: (nothing to redo)"); return; }
        Log.Write($"NoteEditor.Redo: {tx.Description} | after=(m={tx.CursorAfter.MeasureIndex},b={tx.CursorAfter.BeatIndex},v={tx.CursorAfter.CurrentVoice},all={tx.CursorAfter.ShowAllVoices})");
        ApplyState(tx.ScoreJsonAfter, tx.CursorAfter);
    }

    private void ApplyState(string scoreJson, CursorSnapshot cursor)
    {
        // The score is replaced by a fresh deserialized copy, so a Beat or Track held from before
        // Undo/Redo no longer belongs to the document.
        _doc.Score = ScoreFile.Deserialize(scoreJson);
        // The document counts as modified even when Undo returns it to the state it was saved in.
        _doc.IsModified = true;
        C.CurrentDuration = cursor.CurrentDuration;
        C.CurrentDots = cursor.CurrentDots;
        C.CurrentTuplet = cursor.CurrentTuplet;
        C.CurrentVoice = cursor.CurrentVoice;
        C.ShowAllVoices = cursor.ShowAllVoices;
        // The duration, voice and view settings are restored before the position, so Set runs with
        // the snapshot's voice already in place.
        C.Set(cursor.MeasureIndex, cursor.BeatIndex, cursor.StringIndex);
    }

    private void ExecuteWithHistory(string description, Action mutation)
    {
        // Both the score and the cursor are captured before the mutation runs. Undo restores the
        // score JSON and the cursor taken here.
        string jsonBefore = ScoreFile.Serialize(Score);
        var cursorBefore = SnapshotCursor();
        mutation();
        string jsonAfter = ScoreFile.Serialize(Score);
        var cursorAfter = SnapshotCursor();

        // Skip pushing transactions that changed neither the score nor the cursor.
        if (jsonBefore == jsonAfter && cursorBefore.Equals(cursorAfter))
        {
            Log.Write("ExecuteWithHistory[skip no-op]: " + description);
            return;
        }

        _doc.History.Push(new EditTransaction(description, jsonBefore, cursorBefore, jsonAfter, cursorAfter));
        bool scoreChanged = jsonBefore != jsonAfter;
        Log.Write($"ExecuteWithHistory[push]: {description} | before=(m={cursorBefore.MeasureIndex},b={cursorBefore.BeatIndex},v={cursorBefore.CurrentVoice},all={cursorBefore.ShowAllVoices}) after=(m={cursorAfter.MeasureIndex},b={cursorAfter.BeatIndex},v={cursorAfter.CurrentVoice},all={cursorAfter.ShowAllVoices}) scoreChanged={scoreChanged}");
        C.NotifyChanged();
    }

    private CursorSnapshot SnapshotCursor()
        => new(C.MeasureIndex, C.BeatIndex, C.StringIndex,
               C.CurrentDuration, C.CurrentDots, C.CurrentTuplet, C.CurrentVoice, C.ShowAllVoices);

    private void EnsureMeasureExists(Track track, int idx)
    {
        // Empty measures are appended until index idx exists, so an index several past the end
        // adds several measures.
        while (track.Measures.Count <= idx)
        {
            track.Measures.Add(new Measure());
            _doc.IsModified = true;
        }
    }

    /// <summary>
    /// Return the beat at slot <paramref name="slotIdx"/> of the current
    /// measure/voice. If the slot has no beat yet, filler rests are added up
    /// to the slot's time position and a new beat with the cursor's current
    /// duration is appended. Without a track or slot positions, the new beat
    /// is simply appended.
    /// </summary>
    private Beat EnsureBeat(List<Beat> beats, int slotIdx)
    {
        var ts = EffectiveTs(C.MeasureIndex);
        var track = Track;
        if (track == null)
        {
            var fallback = new Beat { Duration = new Duration { Base = C.CurrentDuration, Dots = C.CurrentDots, Tuplet = C.CurrentTuplet } };
            beats.Add(fallback);
            return fallback;
        }

        int existing = LayoutHelpers.SlotToBeatIndex(track, C.MeasureIndex, C.CurrentVoice, ts, slotIdx);
        // An existing beat at the slot is returned as is, and in that case no filler rests are
        // added.
        if (existing >= 0) return beats[existing];

        var slotTimes = LayoutHelpers.ComputeSlotTimePositions(track, C.MeasureIndex, ts);
        // With no slot positions there is no target time, so the beat is appended at the end
        // without padding.
        if (slotTimes.Length == 0)
        {
            var fallback = new Beat { Duration = new Duration { Base = C.CurrentDuration, Dots = C.CurrentDots, Tuplet = C.CurrentTuplet } };
            beats.Add(fallback);
            return fallback;
        }
        // A slot index past the last computed position is pulled back to the final slot, so an
        // out-of-range click pads up to the last slot instead of indexing outside the array.
        int clampedSlot = Math.Clamp(slotIdx, 0, slotTimes.Length - 1);
        var targetTime = slotTimes[clampedSlot];
        FillRestsToTarget(beats, targetTime, ts);
        var newBeat = new Beat { Duration = new Duration { Base = C.CurrentDuration, Dots = C.CurrentDots, Tuplet = C.CurrentTuplet } };
        beats.Add(newBeat);
        return newBeat;
    }

    /// <summary>
    /// Top up <paramref name="beats"/> with filler rests until accumulated
    /// time reaches <paramref name="target"/>. Rests of the beat step of
    /// <paramref name="ts"/> are added first, then successively shorter
    /// rests down to the 64th.
    /// </summary>
    private static void FillRestsToTarget(List<Beat> beats, Rational target, TimeSignature ts)
    {
        var acc = Rational.Zero;
        // Time already used in this voice comes from the existing beats, so filler only covers the
        // gap between the last beat and the target, never time already taken.
        foreach (var b in beats) acc += b.Duration.Length();
        var beatStep = LayoutHelpers.BeatStepDurationBase(ts.Denominator);
        var beatStepLen = new Rational(1, ts.Denominator);
        // Whole beat-step rests go first while they still fit; e.g. in 4/4 with 0 already used and
        // a target of 7/8, this adds three quarter rests (3/4) and leaves 1/8 for the finer pass
        // below.
        while (acc + beatStepLen <= target)
        {
            beats.Add(new Beat { Duration = new Duration { Base = beatStep }, IsRest = true });
            acc += beatStepLen;
        }
        // Each shorter base is tried in turn with a greedy fit, so with 1/8 left after the
        // quarters a single eighth rest closes the gap. Any remainder finer than a 64th is left
        // unfilled.
        for (var b = beatStep + 1; b <= DurationBase.SixtyFourth; b++)
        {
            var bLen = new Duration { Base = b }.Length();
            while (acc + bLen <= target)
            {
                beats.Add(new Beat { Duration = new Duration { Base = b }, IsRest = true });
                acc += bLen;
            }
        }
    }

    /// <summary>
    /// Return the index in <paramref name="beats"/> at which a new beat should
    /// be inserted so that it aligns with blueprint slot <paramref name="slotIdx"/>.
    /// If the slot already has a beat in the current layout, return its index.
    /// Otherwise top up the measure with filler rests up to the slot's time
    /// and return the position immediately after the last rest.
    /// </summary>
    private int EnsureSlotInsertionPoint(List<Beat> beats, int slotIdx)
    {
        var ts = EffectiveTs(C.MeasureIndex);
        var track = Track;
        if (track == null) return beats.Count;

        int existing = LayoutHelpers.SlotToBeatIndex(track, C.MeasureIndex, C.CurrentVoice, ts, slotIdx);
        if (existing >= 0) return existing;

        var slotTimes = LayoutHelpers.ComputeSlotTimePositions(track, C.MeasureIndex, ts);
        // With no slot positions the insertion point is the end of the list, and the list is left
        // unchanged.
        if (slotTimes.Length == 0) return beats.Count;
        int clampedSlot = Math.Clamp(slotIdx, 0, slotTimes.Length - 1);
        var targetTime = slotTimes[clampedSlot];

        FillRestsToTarget(beats, targetTime, ts);
        // The index equals the count after padding, so the new beat goes right after the last
        // filler rest.
        return beats.Count;
    }

    /// <summary>
    /// The cycle starts at Voice2, unlike AllVoices, so the order of these entries sets the order
    /// voices are cycled in.
    /// </summary>
    private static readonly Voice[] CycleOrder = [Voice.Bass, Voice.Melody, Voice.Other];

    private static readonly Voice[] AllVoices = [Voice.Melody, Voice.Bass, Voice.Other];

    /// <summary>
    /// Clear the dynamics from the beats in the selection, or, when nothing
    /// is selected, from the beat at the cursor. Does nothing when none of
    /// the target beats has dynamics.
    /// </summary>
    private void ClearSelectionDynamics()
    {
        var sel = GetEffectiveRange();
        if (sel != null)
        {
            var beats = CollectBeatsInRange(sel.Value);
            if (beats.Count == 0) return;
            // When no beat in the selection has dynamics the document is not marked modified and
            // no change is raised.
            if (!beats.Any(b => b.Dynamics != null)) return;
            foreach (var b in beats) b.Dynamics = null;
            _doc.IsModified = true;
            C.NotifyChanged();
            return;
        }
        var target = ResolveTargetBeatForDynamics();
        if (target == null || target.Dynamics == null) return;

        target.Dynamics = null;
        _doc.IsModified = true;
        C.NotifyChanged();
    }

    /// <summary>A rectangular range of beats and strings across measures.</summary>
    private readonly record struct BeatStringRange(
        int StartMeasureIndex,
        int StartBeatIndex,
        int EndMeasureIndex,
        int EndBeatIndex,
        int MinString,
        int MaxString);

    public enum BeamBreakState
    {
        AllBroken = 0,
        AllJoined = 1,
        Mixed = 2,
    }
}
