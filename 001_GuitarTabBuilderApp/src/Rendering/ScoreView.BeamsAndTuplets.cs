using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App.Rendering;

public sealed partial class ScoreView : FrameworkElement
{
    // ComputeRestVoiceOffset: computes the vertical offset, in staff steps, for a rest so it doesn't collide
    // with the notes of its own or other voices at or near its slot.
    private int ComputeRestVoiceOffset(
        Voice voice, DurationBase restDuration,
        List<Beat> voiceBeats, int[] beatToSlot, bool[] effectiveStemUp,
        int beatIdx, Rational beatUnit,
        Dictionary<(Voice voice, int slot), SlotStepInfo> slotStepRanges,
        HashSet<(Voice voice, int slot)> visibleRestSlots)
    {
        // Default offset puts Voice1 rests 4 steps up (two spaces) and Voice2 rests 4 steps down;
        // any other voice starts centered, and this is also the fallback for every early return.
        int restVoiceOffsetSteps = voice switch
        {
            Voice.Melody => StaffPitch.RestVoiceOffsetMelody,
            Voice.Bass => StaffPitch.RestVoiceOffsetBass,
            _ => StaffPitch.RestVoiceOffsetOther
        };

        // A beat with no slot at its start time (-1) has no neighbors to check against, so it
        // keeps the default offset.
        int inSlot = beatToSlot[beatIdx];
        if (inSlot < 0)
        {
            return restVoiceOffsetSteps;
        }

        // Skip the adjacency check when another voice already draws a rest at this slot.
        const int restCenterStep = StaffPitch.MiddleLineStep;
        bool otherVoiceRestAtSlot = false;
        foreach (var v in AllVoices)
        {
            if (v == voice)
            {
                continue;
            }

            if (visibleRestSlots.Contains((v, inSlot)))
            {
                otherVoiceRestAtSlot = true;
                break;
            }
        }

        // With another voice's rest at this slot, adjacency is skipped, so resultSteps stays at
        // the default and only the slot bounds below apply.
        var adjacent = otherVoiceRestAtSlot ? null : FindAdjacentNoteBeat(voiceBeats, beatToSlot, beatIdx, beatUnit);
        int resultSteps = restVoiceOffsetSteps;
        // Selects which edge of the adjacent note's range the rest aligns to: true uses the top
        // (Max), false the bottom (Min). Voice2 is the only voice that starts on the bottom.
        bool alignToTop = voice != Voice.Bass;

        if (adjacent is int adjBeat && slotStepRanges.TryGetValue((voice, beatToSlot[adjBeat]), out var info))
        {
            // Voice3 follows the adjacent note's stem direction.
            if (voice == Voice.Other)
            {
                alignToTop = effectiveStemUp[adjBeat];
            }

            // Offset relative to the rest's center step 34. Example: an adjacent range with Max 39
            // gives raw 5, which rounds up to 6 for an upper rest; Min 31 gives raw -3, which
            // rounds down to -4 for a lower rest.
            int raw = (alignToTop ? info.Max : info.Min) - restCenterStep;
            // Keep the offset on an even step, rounding toward the side the rest is placed on.
            resultSteps = raw % 2 == 0 ? raw : (alignToTop ? raw + 1 : raw - 1);
        }
        else if (voice == Voice.Other)
        {
            // A Voice3 rest with no adjacent note in its own voice is not lane-fitted and keeps
            // offset 0.
            return restVoiceOffsetSteps;
        }

        // These extents turn the step bounds into clearances that count the rest glyph's own ink
        // height, not just its center.
        var (aboveStaff, belowStaff) = RestVerticalExtentSteps(restDuration);
        const double laneGapSteps = 1.0;
        double restRestNoteClearanceSteps = aboveStaff + laneGapSteps;
        double restNoteBelowRestClearanceSteps = belowStaff + laneGapSteps;

        if (voice == Voice.Other)
        {
            // Fit the rest above Voice2's notes and below Voice1's notes at this slot; when there is
            // no room between them, center it between the two.
            int plainVoice3RestCenterStep = restCenterStep + resultSteps;
            const double restBelowRestNoteMargin = 1.0;
            double? minRestTipBelowBlockingRestTip = null;
            double? minBlockingNoteTop = null;
            if (slotStepRanges.TryGetValue((Voice.Bass, inSlot), out var voice2SlotExtent))
            {
                minRestTipBelowBlockingRestTip = voice2SlotExtent.Max + restBelowRestNoteMargin;
            }

            if (slotStepRanges.TryGetValue((Voice.Melody, inSlot), out var voice1SlotExtent))
            {
                minBlockingNoteTop = voice1SlotExtent.Min - restBelowRestNoteMargin;
            }

            // Lowest allowed center: the Voice2 top plus the margin plus the rest's upper ink,
            // rounded up onto a line step. With no Voice2 notes at this slot there is no floor
            // (int.MinValue).
            int minCenterStep = minRestTipBelowBlockingRestTip is { } restTipFloor
                ? CeilToLineStep(restTipFloor + restRestNoteClearanceSteps)
                : int.MinValue;
            // Highest allowed center: the Voice1 bottom minus the margin minus the rest's lower
            // ink, rounded down onto a line step. With no Voice1 notes there is no ceiling
            // (int.MaxValue).
            int maxCenterStep = minBlockingNoteTop is { } noteTopCeiling
                ? FloorToLineStep(noteTopCeiling - restNoteBelowRestClearanceSteps)
                : int.MaxValue;

            // A lane exists only when the floor does not pass the ceiling. Both sentinels keep
            // this true when a voice is missing, so the clamp does nothing on that side.
            if (minCenterStep <= maxCenterStep)
            {
                int clampedCenterStep = System.Math.Clamp(plainVoice3RestCenterStep, minCenterStep, maxCenterStep);
                return clampedCenterStep - restCenterStep;
            }

            // The half-sum gives a step midpoint. The second 0.5 turns it into staff spaces so it
            // can be rounded and then doubled back to an even step. A missing bound counts as step
            // 0.
            double midpointCenterStep = ((minRestTipBelowBlockingRestTip ?? 0.0)
                + (minBlockingNoteTop ?? 0.0)
                + aboveStaff - belowStaff) * 0.5 * 0.5;
            // Ties round toward the side given by the adjacent stem: up when alignToTop is true,
            // down otherwise.
            double balancedVoice3RestCenterStep = alignToTop
                ? System.Math.Floor(midpointCenterStep + 0.5)
                : System.Math.Ceiling(midpointCenterStep - 0.5);

            // Doubling turns the rounded space count back into an even staff step; the center step
            // is then subtracted to get an offset.
            return (int)balancedVoice3RestCenterStep * 2 - restCenterStep;
        }

        // Bound the rest offset by the other voices' notes at the same slot, rounding the bound onto
        // a staff-line step so the result stays on a line position.
        int? nearestRestBoundAbove = null;
        // Only the extreme Max and Min across all other voices at the slot are kept. A voice with
        // no entry for the slot is ignored.
        int? nearestRestBoundBelow = null;
        foreach (var v in AllVoices)
        {
            if (v == voice || !slotStepRanges.TryGetValue((v, inSlot), out var neighborRange))
            {
                continue;
            }

            if (nearestRestBoundAbove is null || neighborRange.Max > nearestRestBoundAbove)
            {
                nearestRestBoundAbove = neighborRange.Max;
            }

            if (nearestRestBoundBelow is null || neighborRange.Min < nearestRestBoundBelow)
            {
                nearestRestBoundBelow = neighborRange.Min;
            }
        }

        // Voice1 can only move farther up and Voice2 only farther down from their default or
        // adjacent position. Other voices, or a voice with no other-voice notes at the slot, keep
        // resultSteps.
        return voice switch
        {
            Voice.Melody when nearestRestBoundAbove is { } aboveBound =>
                System.Math.Max(resultSteps,
                    CeilToLineStep(OccupiedTopOfNoteBelowRest(aboveBound) + restRestNoteClearanceSteps) - restCenterStep),
            Voice.Bass when nearestRestBoundBelow is { } belowBound =>
                System.Math.Min(resultSteps,
                    FloorToLineStep(OccupiedBottomOfNoteAboveRest(belowBound) - restNoteBelowRestClearanceSteps) - restCenterStep),
            _ => resultSteps
        };
    }

    // CeilToLineStep / FloorToLineStep nudge a fractional staff step to the nearest on-line step in
    // the given direction, keeping the rest glyph on a line position.
    private static int CeilToLineStep(double step)
    {
        int raw = (int)System.Math.Ceiling(step);
        // Assumes steps alternate between line and space, so one step in the rounding direction
        // always lands on a line.
        return StaffPitch.IsOnLine(raw) ? raw : raw + 1;
    }

    private static int FloorToLineStep(double step)
    {
        int raw = (int)System.Math.Floor(step);
        return StaffPitch.IsOnLine(raw) ? raw : raw - 1;
    }

    // RestVerticalExtentSteps: how far a rest glyph's ink reaches above and below the rest note center,
    // in staff steps (two per staff space).
    private (double AboveStaff, double BelowStaff) RestVerticalExtentSteps(DurationBase restDuration)
    {
        // The metric is in staff spaces, so multiplying by 2 gives staff steps.
        var metric = GetBravuraGlyphMetricSs(RestGlyphFor(restDuration), RenderConstants.GlyphSize);
        double totalHeightSteps = (metric.AboveBaseline + metric.BelowBaseline) * 2.0;
        const double fiveSpaceBassGlyphBottomLiftSpaces = 2.0;
        const double singleLineSpaceAdjustmentStep = 0.0;

        return restDuration switch
        {
            DurationBase.Whole => (totalHeightSteps - fiveSpaceBassGlyphBottomLiftSpaces, fiveSpaceBassGlyphBottomLiftSpaces),
            DurationBase.Half => (-singleLineSpaceAdjustmentStep, totalHeightSteps + singleLineSpaceAdjustmentStep),
            _ => (totalHeightSteps * 0.5, totalHeightSteps * 0.5)
        };
    }

    // OccupiedTopOfNoteBelowRest / OccupiedBottomOfNoteAboveRest clamp a nearby other-voice notehead's
    // occupied top/bottom edge to the staff band (28 to 40 steps), so a note far outside the staff
    // counts as sitting at the staff edge instead of pushing the rest far away.
    private static double OccupiedTopOfNoteBelowRest(int step) => step >= 28 ? step + 1.0 : 28.0;
    /// <summary>
    /// Both edges add one step for the notehead's half height. Steps outside 28..40 are pinned to
    /// the staff edge, so a ledger note never pushes the rest farther than the staff boundary.
    /// </summary>
    private static double OccupiedBottomOfNoteAboveRest(int step) => step <= 40 ? step - 1.0 : 40.0;

    // FindAdjacentNoteBeat returns the index of the nearest non-rest note in the given voice next to
    // the rest at restBeatIdx, or null if none is found. Prefers a neighbor within the same beat
    // and falls back to searching outward from the rest.
    private static int? FindAdjacentNoteBeat(
        List<Beat> voiceBeats, int[] beatToSlot,
        int restBeatIdx, Rational beatUnit)
    {
        // Only pitched beats that have a slot count as neighbors; rests, empty beats and beats
        // without a slot are skipped.
        bool IsNote(int h) => !voiceBeats[h].IsRest
            && voiceBeats[h].Notes.Count > 0
            && beatToSlot[h] >= 0;
        // Recomputes the cumulative time on every call, so each check costs time in proportion to
        // the beat index.
        long BeatNumberOf(int k) => LayoutHelpers.BeatNumberAt(
            LayoutHelpers.CumulativeTimeAt(voiceBeats, k), beatUnit);

        long restBeatNumber = BeatNumberOf(restBeatIdx);
        // The first two loops search only within the rest's own beat (the same beatUnit count) and
        // look backward before forward. The wider search below runs only when that fails.
        for (int h = restBeatIdx - 1; h >= 0 && BeatNumberOf(h) == restBeatNumber; h--)
        {
            if (IsNote(h))
            {
                return h;
            }
        }
        for (int h = restBeatIdx + 1; h < voiceBeats.Count && BeatNumberOf(h) == restBeatNumber; h++)
        {
            if (IsNote(h))
            {
                return h;
            }
        }
        for (int h = restBeatIdx - 1; h >= 0; h--)
        {
            if (IsNote(h))
            {
                return h;
            }
        }
        for (int h = restBeatIdx + 1; h < voiceBeats.Count; h++)
        {
            if (IsNote(h))
            {
                return h;
            }
        }
        return null;
    }

    // -- Beam/Stem/Tuplet helpers --------------------------------------

    // MapVoiceBeatsToSlots maps each beat in a voice's chronological list to the global slot index
    // of the shared-timepoint slot it renders into (-1 when no slot starts at its time), so that
    // beam-group geometry can look up the correct slot even in measures where voices have different
    // beat counts (e.g. Voice1 has 2 beats while Voice2 has four sixteenths).
    private static int[] MapVoiceBeatsToSlots(List<Beat> beats, MeasureHit mh)
    {
        var result = new int[beats.Count];
        var t = Rational.Zero;
        for (int i = 0; i < beats.Count; i++)
        {
            // Comparing times exactly relies on Rational values. Beats whose start falls between
            // slot times get -1, and callers must skip them.
            result[i] = FindSlotByTime(mh, t);
            t += beats[i].Duration.Length();
        }
        return result;
    }

    private static int FindSlotByTime(MeasureHit mh, Rational time)
    {
        for (int i = 0; i < mh.Slots.Length; i++)
        {
            if (mh.Slots[i].TimePosition == time)
            {
                return i;
            }
        }
        return -1;
    }

    // BuildBeatToGroupMap expands each group's beat range into a per-beat lookup so the staff loop
    // can fetch in O(1) instead of scanning all groups per beat.
    private static BeamGroup[] BuildBeatToGroupMap(int beatsCount, List<BeamGroup> groups)
    {
        var map = new BeamGroup[beatsCount];
        foreach (var g in groups)
        {
            for (int k = 0; k < g.BeatCount; k++)
            {
                int idx = g.FirstBeatIndex + k;
                // Guards against a group that reaches past the voice's beat count; those indices
                // are dropped. Beats outside every group stay null.
                if (idx < beatsCount)
                {
                    map[idx] = g;
                }
            }
        }
        return map;
    }

    // DetectBeamGroups scans one voice's beats for beam groups and records each group's stem direction.
    private List<BeamGroup> DetectBeamGroups(Measure measure, Voice voice, TimeSignature ts)
    {
        var groups = new List<BeamGroup>();
        var beats = measure.GetBeats(voice);
        foreach (var rng in LayoutHelpers.EnumerateBeamGroupRanges(beats, ts))
        {
            groups.Add(new BeamGroup
            {
                FirstBeatIndex = rng.StartBeatIndex,
                BeatCount = rng.BeatCount,
                MinDuration = rng.MinDuration,
                Voice = voice,
                StemUp = LayoutHelpers.StemUp(voice, beats[rng.StartBeatIndex])
            });
        }
        return groups;
    }

    // ComputeBeamGroupGeometry calculates beam line coordinates and stem endpoints.
    // beatToSlot: maps each beat index of the group's voice to the global slot index in mh.Slots.
    private void ComputeBeamGroupGeometry(
        BeamGroup group, Measure measure, Track track,
        MeasureHit mh, double staffTop, double ss,
        KeySignature key, bool autoConcertKey, int[] beatToSlot)
    {
        var voiceBeats = measure.GetBeats(group.Voice);
        int firstIdx = group.FirstBeatIndex;
        int lastIdx = firstIdx + group.BeatCount - 1;

        int firstSlotIdx = beatToSlot[firstIdx];
        int lastSlotIdx = beatToSlot[lastIdx];

        // Sets BeamX2 equal to BeamX1, which is what DrawBeamLines checks (BeamX2 <= BeamX1) to
        // skip drawing an unplaceable group.
        if (firstSlotIdx < 0 || lastSlotIdx < 0)
        {
            group.BeamX2 = group.BeamX1 = 0;
            return;
        }

        // Stems sit about 0.59 space right of the slot x for up-stems and left for down-stems. The
        // same offset is used in DrawBeamLines and for tuplets, so the values must match.
        double stemOffset = ss * RenderConstants.NoteheadHalfWidthInSpaces;
        double stemDx = group.StemUp ? stemOffset : -stemOffset;

        double bx1 = mh.Slots[firstSlotIdx].LeftX + stemDx;
        double bx2 = mh.Slots[lastSlotIdx].LeftX + stemDx;

        // Ideal stem endpoints: directly from note positions.
        double startY = ComputeOuterY(voiceBeats[firstIdx], track, staffTop, ss, group.StemUp, key, autoConcertKey);
        double endY = ComputeOuterY(voiceBeats[lastIdx], track, staffTop, ss, group.StemUp, key, autoConcertKey);

        // Prefer ~3.5 spaces from the outer note to the beam, less the height of any extra beams.
        double baseTotal = ss * 3.5;
        double beamThick = ss * RenderConstants.BeamThicknessInSpaces;
        double beamSpacing = ss * RenderConstants.BeamSpacingInSpaces;

        int beams = BeamCountFor(group.MinDuration);
        // Each extra beam takes off one thickness plus one gap. Example: with 3 beams (32nds), 2 ×
        // 0.65 = 1.3 spaces off 3.5, giving 2.2 spaces.
        double stackSs = beams > 1 ? ((beams - 1) * (beamThick + beamSpacing)) : 0;
        double targetSep = baseTotal - stackSs;

        // Adjust for stem direction
        if (!group.StemUp)
        {
            double endpointLimitSs = ComputeMaxStemEndDownY(staffTop, ss);
            double stackThicknessSs = BeamStackThicknessPx(beams, beamThick, beamSpacing);
            double outerMaxStemEndSs = endpointLimitSs - stackThicknessSs;
            // Stem-down: keep the beam stack within the lowest allowed stem end.
            double outerStemEndAtStart = outerMaxStemEndSs - startY;
            double outerStemEndAtEnd = outerMaxStemEndSs - endY;
            // For down-stems the beam may shrink so the whole stack ends above the lowest allowed
            // stem end. This can make targetSep small or negative before the clamp that follows.
            targetSep = System.Math.Min(targetSep, System.Math.Min(outerStemEndAtStart, outerStemEndAtEnd));
        }

        // Clamp targetSep to the duration's minimum stem length.
        targetSep = System.Math.Max(targetSep, ss * MinStemTotalInSpacesForDuration(group.MinDuration));

        double startOuterEndY = group.StemUp ? startY - targetSep : startY + targetSep;
        double endOuterEndY = group.StemUp ? endY - targetSep : endY + targetSep;

        // Minimum stem length every note in the group keeps.
        double pairStackSs = ss * MinStemTotalInSpacesForDuration(group.MinDuration);

        // For every beat in the group, shift the beam so that its stem is at least pairStackSs long.
        {
            double beamDx = bx2 - bx1;
            double maxStretchNeeded = 0;
            for (int i = firstIdx; i <= lastIdx; i++)
            {
                double noteY = ComputeOuterY(voiceBeats[i], track, staffTop, ss, group.StemUp, key, autoConcertKey);
                int beatSlotIdx = beatToSlot[i];
                if (beatSlotIdx >= 0)
                {
                    double beatStemX = mh.Slots[beatSlotIdx].LeftX + stemDx;
                    // A zero-width group (first and last stems on the same x) treats every stem as
                    // sitting at the beam's start.
                    double t = System.Math.Abs(beamDx) < double.Epsilon ? 0 : (beatStemX - bx1) / beamDx;
                    double beamYatBeat = startOuterEndY + t * (endOuterEndY - startOuterEndY);
                    // A positive value means the stem at this beat would be shorter than the
                    // minimum. The whole beam shifts by the largest shortfall, so the slope is
                    // unchanged.
                    double neededStretch = group.StemUp
                        ? beamYatBeat - noteY + pairStackSs
                        : noteY - beamYatBeat + pairStackSs;
                    if (neededStretch > maxStretchNeeded)
                    {
                        maxStretchNeeded = neededStretch;
                    }
                }
            }

            // The beam is only ever moved away from the notes here, never pulled closer.
            if (maxStretchNeeded > 0)
            {
                double stretch = group.StemUp ? -maxStretchNeeded : maxStretchNeeded;
                startOuterEndY += stretch;
                endOuterEndY += stretch;
            }
        }

        // Limit the beam's slope to half its horizontal span, keeping its midpoint.
        {
            double tipSpanEnd = bx2 - bx1;
            if (tipSpanEnd > 0)
            {
                // Limits the slope to a rise of 0.5 per unit of run. It is applied after the
                // stem-length shift, so it can bring a middle stem back below its minimum.
                double bound = RenderConstants.MaxBeamSlopeRatio * tipSpanEnd;
                double tipDiff = endOuterEndY - startOuterEndY;
                if (System.Math.Abs(tipDiff) > bound)
                {
                    double midTipY = (startOuterEndY + endOuterEndY) * 0.5;
                    double tilt = System.Math.Sign(tipDiff) * bound;
                    startOuterEndY = midTipY - tilt * 0.5;
                    endOuterEndY = midTipY + tilt * 0.5;
                }
            }
        }

        // Voice3 beams share slots with the other voices: where the beam stack would crowd the
        // other voice's notes at a shared slot, pull the beam back toward Voice3's own notes,
        // but never below the minimum stem length of any beat in the group.
        if (group.Voice == Voice.Other)
        {
            double stackThickSs = BeamStackThicknessPx(beams, beamThick, beamSpacing);
            double gapSs = ss * 0.5;
            double headOffsetSs = ss * 0.5;
            // An up-stem Voice3 beam rises toward Voice1's notes and a down-stem one falls toward
            // Voice2's notes. Each is checked against that voice's notehead nearest the beam.
            var otherVoice = group.StemUp ? Voice.Melody : Voice.Bass;
            var otherVoiceBeats = measure.GetBeats(otherVoice);

            double maxShareStretch = 0.0;
            for (int slotIdx = firstSlotIdx; slotIdx <= lastSlotIdx; slotIdx++)
            {
                var slotTime = mh.Slots[slotIdx].TimePosition;
                var accumulatedTime = Rational.Zero;
                foreach (var otherBeat in otherVoiceBeats)
                {
                    // Walks the other voice from the start of the measure until a beat starts
                    // exactly at this slot's time.
                    if (accumulatedTime == slotTime)
                    {
                        if (otherBeat.IsRest || otherBeat.Notes.Count == 0)
                        {
                            break;
                        }

                        // Uses the opposite stem direction, so the other voice's note edge facing
                        // Voice3 is the one measured.
                        double otherNoteY = ComputeOuterY(otherBeat, track, staffTop, ss, !group.StemUp, key, autoConcertKey);
                        double tSlot = System.Math.Abs(bx2 - bx1) < double.Epsilon
                            ? 0.0
                            : System.Math.Clamp((mh.Slots[slotIdx].LeftX - bx1) / (bx2 - bx1), 0.0, 1.0);
                        double beamYatSlot = startOuterEndY + tSlot * (endOuterEndY - startOuterEndY);
                        // The overlap between the far edge of the beam stack and the other
                        // notehead, plus its half-height and a half-space gap. A positive value
                        // means the stack would crowd that note.
                        double neededStretch = group.StemUp
                            ? otherNoteY + headOffsetSs + gapSs - (beamYatSlot - stackThickSs)
                            : beamYatSlot + stackThickSs - (otherNoteY - headOffsetSs - gapSs);
                        if (neededStretch > maxShareStretch)
                        {
                            maxShareStretch = neededStretch;
                        }

                        break;
                    }

                    accumulatedTime += otherBeat.Duration.Length();

                    if (accumulatedTime > slotTime)
                    {
                        break; // no beat of the other voice starts at this slot
                    }
                }
            }

            if (maxShareStretch > 0.0)
            {
                // The pull-back may shorten Voice3 stems down to one space or the duration
                // minimum, whichever is smaller, rather than to the full minimum.
                double minStemSs = System.Math.Min(pairStackSs, ss * 1.0);
                double minPairStackSs = double.PositiveInfinity;
                for (int beatIdx = firstIdx; beatIdx <= lastIdx; beatIdx++)
                {
                    int beatSlotIdx = beatToSlot[beatIdx];
                    if (beatSlotIdx < 0)
                    {
                        continue;
                    }

                    double noteY = ComputeOuterY(voiceBeats[beatIdx], track, staffTop, ss, group.StemUp, key, autoConcertKey);
                    double t2 = System.Math.Abs(bx2 - bx1) < double.Epsilon
                        ? 0.0
                        : (mh.Slots[beatSlotIdx].LeftX + stemDx - bx1) / (bx2 - bx1);
                    double beamYAtBeat = startOuterEndY + t2 * (endOuterEndY - startOuterEndY);
                    double beamToNoteInSpaces = group.StemUp
                        ? noteY - beamYAtBeat
                        : beamYAtBeat - noteY;
                    minPairStackSs = System.Math.Min(minPairStackSs, beamToNoteInSpaces - minStemSs);
                }

                // The pull-back is capped by the least spare stem length in the group, so no stem
                // gets shorter than minStemSs. If there is no spare length, nothing moves.
                double shareStretch = System.Math.Min(maxShareStretch, System.Math.Max(0.0, minPairStackSs));
                if (shareStretch > 0.0)
                {
                    // The shift goes toward Voice3's own notes: down for up-stems, up for
                    // down-stems. This is the opposite of the earlier stretch.
                    double shift = group.StemUp ? shareStretch : -shareStretch;
                    startOuterEndY += shift;
                    endOuterEndY += shift;
                }
            }
        }

        group.BeamX1 = bx1;
        group.BeamY1 = startOuterEndY;
        group.BeamX2 = bx2;
        group.BeamY2 = endOuterEndY;
    }

    // ComputeOuterY: the Y of the beat's note nearest the beam — the highest staff position for
    // up-stems, the lowest for down-stems — or staffTop when the beat has no notes.
    private static double ComputeOuterY(Beat beat, Track track, double staffTop, double ss,
        bool stemUp, KeySignature key, bool autoConcertKey)
    {
        bool found = false;
        // Screen Y grows downward while staff steps grow upward. The highest step is the one
        // nearest an up-beam and the lowest the one nearest a down-beam.
        int bestPos = stemUp ? int.MinValue : int.MaxValue;

        foreach (var note in beat.Notes)
        {
            int step = PitchConverter.ToStaffPosition(
                note.StringIndex, note.Fret, note.Effects.Harmonic, note.Effects.HarmonicTouchFret,
                track.Tuning, track.CapoFret, autoConcertKey, key).Item1;
            bool isFarther = stemUp ? step > bestPos : step < bestPos;
            if (isFarther)
            {
                bestPos = step;
                found = true;
            }
        }

        if (!found)
        {
            return staffTop;
        }

        return StaffPitch.StepToY(bestPos, staffTop, ss);
    }

    // DrawBeamLines renders each level of a beam group as filled parallelogram segments, with
    // half-length hooks for lone beats, and records the beam's outer edge in the outside-staff ledger.
    private void DrawBeamLines(IRenderSurface dc, BeamGroup group, Measure measure, MeasureHit mh, double ss, int[] beatToSlot)
    {
        int beams = BeamCountFor(group.MinDuration);
        if (beams <= 0)
        {
            return;
        }

        // Also skips the groups that ComputeBeamGroupGeometry left unplaced, and any group whose
        // stems run right to left.
        if (group.BeamX2 <= group.BeamX1)
        {
            return;
        }

        var voiceBeats = measure.GetBeats(group.Voice);
        int beatCount = group.BeatCount;
        var beatBeamCounts = new int[beatCount];
        var beatStemX = new double[beatCount]; // per-beat stem x for correct interpolation

        double stemOffset = ss * RenderConstants.NoteheadHalfWidthInSpaces;
        double stemDx = group.StemUp ? stemOffset : -stemOffset;

        for (int i = 0; i < beatCount; i++)
        {
            beatBeamCounts[i] = BeamCountFor(voiceBeats[group.FirstBeatIndex + i].Duration.Base);
            int slotIdx = beatToSlot[group.FirstBeatIndex + i];
            // Assumes every beat in a placed group has a slot. A -1 here would throw.
            beatStemX[i] = mh.Slots[slotIdx].LeftX + stemDx;
        }

        // These values are the same thickness and spacing as used in ComputeBeamGroupGeometry
        // (0.4 thick, 0.25 gap).
        double beamThick = ss * RenderConstants.BeamThicknessInSpaces;
        double beamSpacing = ss * RenderConstants.BeamSpacingInSpaces;

        double beamDx = group.BeamX2 - group.BeamX1;
        double InterpY(double x) => System.Math.Abs(beamDx) < double.Epsilon
            ? group.BeamY1
            : group.BeamY1 + ((x - group.BeamX1) / beamDx) * (group.BeamY2 - group.BeamY1);

        for (int level = 0; level < beams; level++)
        {
            int b = 0;
            while (b < beatCount)
            {
                // Each level draws only the beats with at least level+1 beams. Consecutive beats
                // at a level form one solid segment.
                if (beatBeamCounts[b] <= level)
                {
                    b++;
                    continue;
                }

                int runEnd = b;
                while (runEnd + 1 < beatCount && beatBeamCounts[runEnd + 1] > level)
                {
                    runEnd++;
                }

                if (runEnd > b)
                {
                    double sx1 = beatStemX[b];
                    double sx2 = beatStemX[runEnd];
                    DrawBeamSegment(dc, sx1, InterpY(sx1), sx2, InterpY(sx2), level, beams, beamThick, beamSpacing, group.StemUp);
                }
                else
                {
                    // A lone beat hooks forward toward the next stem, except the last beat of the
                    // group, which hooks back. A single-beat group would index past the array
                    // here.
                    bool extendForward = b == 0 || b != beatCount - 1;
                    double sx1 = beatStemX[b];
                    double sx2 = extendForward
                        ? sx1 + (beatStemX[b + 1] - sx1) * 0.5
                        : sx1 - (sx1 - beatStemX[b - 1]) * 0.5;
                    DrawBeamSegment(dc, sx1, InterpY(sx1), sx2, InterpY(sx2), level, beams, beamThick, beamSpacing, group.StemUp);
                }

                b = runEnd + 1;
            }
        }

        // The outer edge of the full stack recorded per beat, so later outside-staff items stack
        // beyond the beams.
        double stackThicknessSs = (beams - 1) * beamSpacing + beams * beamThick;
        var whichSide = group.StemUp ? StaffSide.Above : StaffSide.Below;

        for (int i = 0; i < beatCount; i++)
        {
            double beamYAtBeat = InterpY(beatStemX[i]);
            double yAlongGroupBoundary = group.StemUp
                ? beamYAtBeat - stackThicknessSs
                : beamYAtBeat + stackThicknessSs;
            int elementIdx = group.FirstBeatIndex + i;
            _outsideLedger.Update(StaffArea.Staff, whichSide, group.Voice, mh.MeasureIndex, elementIdx, yAlongGroupBoundary);
        }
    }

    // DrawBeamSegment fills one beam level between two stem positions as a parallelogram, stacked
    // away from the beam's anchor line according to its level.
    private void DrawBeamSegment(IRenderSurface dc, double x1, double y1, double x2, double y2, int level, int maxBeamCount, double thickness, double spacing, bool stemUp)
    {
        if (x2 == x1)
        {
            return;
        }

        if (x2 < x1)
        {
            (x1, x2) = (x2, x1);
            (y1, y2) = (y2, y1);
        }

        // Level 0 (the primary beam) gets the largest stackIndex. The beam line (BeamY) is the
        // inner edge of the innermost beam, and the primary beam sits farthest from the notes, at
        // the stem tip end.
        int stackIndex = maxBeamCount - 1 - level;
        double offsetFromAnchor;
        double offsetFromAnchorEnd;
        if (stemUp)
        {
            offsetFromAnchorEnd = -stackIndex * (thickness + spacing);
            offsetFromAnchor = offsetFromAnchorEnd - thickness;
        }
        else
        {
            offsetFromAnchor = stackIndex * (thickness + spacing);
            offsetFromAnchorEnd = offsetFromAnchor + thickness;
        }

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(new Point(x1, y1 + offsetFromAnchor), true, true);
            ctx.LineTo(new Point(x2, y2 + offsetFromAnchor), false, false);
            ctx.LineTo(new Point(x2, y2 + offsetFromAnchorEnd), false, false);
            ctx.LineTo(new Point(x1, y1 + offsetFromAnchorEnd), false, false);
        }
        // Freezing lets WPF treat the geometry as immutable once it is built.
        geometry.Freeze();
        dc.DrawGeometry(InkBrush, null, geometry);
    }

    // BeamCountFor: how many beams (or flags) a duration takes.
    private static int BeamCountFor(DurationBase d) => LayoutHelpers.BeamCountForBase(d);

    // DrawTupletGroups draws tuplet brackets and numbers as a separate pass from the main voice loop,
    // once the voice's stem directions are settled, so each group uses the final stem direction of its
    // first beat. Written groups get one bracket across the group; other runs get one per beat.
    private void DrawTupletGroups(
        IRenderSurface dc, Track track, Voice voice, List<Beat> voiceBeats,
        int[] beatToSlot, BeamGroup[] beatToGroup, MeasureHit mh,
        double staffTop, double ss, double bravuraSize, double dpi,
        KeySignature key, bool autoConcertKey, bool[] effectiveStemUp)
    {
        double stemOffsetFromCenter = ss * RenderConstants.NoteheadHalfWidthInSpaces;
        double glyphBoundsSs = ss * RenderConstants.TupletBracketDigitHalfHeightInSpaces;

        foreach (var (first, lastInclusive, isWritten) in EnumerateTupletGroups(voiceBeats, beatToGroup))
        {
            // Uses the stem direction of the run's first beat for the whole bracket.
            bool stemUp = effectiveStemUp[first];
            var whichSide = stemUp ? StaffSide.Above : StaffSide.Below;
            double stemFront = stemUp ? stemOffsetFromCenter : -stemOffsetFromCenter;
            int firstSlotIdx = beatToSlot[first];
            int lastSlotIdx = beatToSlot[lastInclusive];
            if (firstSlotIdx < 0 || lastSlotIdx < 0 || firstSlotIdx >= mh.Slots.Length || lastSlotIdx >= mh.Slots.Length)
            {
                continue;
            }

            // Runs from EnumerateTupletGroups always start on a beat with a tuplet, so Value
            // cannot be null here.
            var tuplet = voiceBeats[first].Duration.Tuplet!.Value;
            if (isWritten)
            {
                double leftX = mh.Slots[firstSlotIdx].LeftX + stemFront;
                double rightX = mh.Slots[lastSlotIdx].LeftX + stemFront;
                double bracketY = ComputeTupletBracketY(track, voiceBeats, beatToSlot, beatToGroup, mh, first, lastInclusive, staffTop, ss, key, autoConcertKey, stemUp);
                DrawTupletBracket(dc, leftX, rightX, bracketY, ss, tuplet.ActualCount, dpi, stemUp);

                // For up-stems the number glyph sits about 0.7 space above the bracket line, so
                // the recorded edge includes it.
                double bracketEdgeY = stemUp ? bracketY - glyphBoundsSs : bracketY;
                for (int i = first; i <= lastInclusive; i++)
                {
                    _outsideLedger.Update(StaffArea.Staff, whichSide, voice, mh.MeasureIndex, i, bracketEdgeY);
                }
            }
            else
            {
                for (int i = first; i <= lastInclusive; i++)
                {
                    int slotIdx = beatToSlot[i];
                    if (slotIdx < 0 || slotIdx >= mh.Slots.Length)
                    {
                        continue;
                    }

                    double noteX = mh.Slots[slotIdx].LeftX + stemFront;
                    double noteBracketY = ComputeTupletBracketY(track, voiceBeats, beatToSlot, beatToGroup, mh, i, i, staffTop, ss, key, autoConcertKey, stemUp);
                    DrawTupletBracket(dc, noteX, noteX, noteBracketY, ss, tuplet.ActualCount, dpi, stemUp);

                    double edgeY = stemUp ? noteBracketY - glyphBoundsSs : noteBracketY;
                    _outsideLedger.Update(StaffArea.Staff, whichSide, voice, mh.MeasureIndex, i, edgeY);
                }
            }
        }
    }

    // EnumerateTupletGroups walks the voice's chronological beats once, yielding each run of beats
    // that share a tuplet, in order. A run closes once its length reaches the tuplet's count of its
    // shortest unit; `Written` marks runs that fill that length exactly (a full bracket + number).
    private static IEnumerable<(int First, int LastInclusive, bool Written)> EnumerateTupletGroups(
        List<Beat> voiceBeats, BeamGroup[] beatToGroup)
    {
        int tupletScan = 0;
        while (tupletScan < voiceBeats.Count)
        {
            var tupletNullable = voiceBeats[tupletScan].Duration.Tuplet;
            if (tupletNullable is null)
            {
                tupletScan++;
                continue;
            }

            var tgForTupletBreak = beatToGroup[tupletScan];
            int groupEndIdxForTupletBreak = tgForTupletBreak is not null
                ? System.Math.Min(tgForTupletBreak.FirstBeatIndex + tgForTupletBreak.BeatCount, voiceBeats.Count)
                : -1;

            var unitLen = voiceBeats[tupletScan].Duration.Length();
            // Expected length is the shortest unit seen so far times ActualCount. Example: a
            // triplet of eighths closes after three eighths. If a sixteenth appears, the target
            // drops to three sixteenths.
            var expected = unitLen * new Rational(tupletNullable.Value.ActualCount, 1);
            var accumulated = Rational.Zero;
            int closeIdx = tupletScan;
            var firstBase = voiceBeats[tupletScan].Duration.Base;
            bool crossesBase = false;
            while (closeIdx < voiceBeats.Count && SameTuplet(voiceBeats[closeIdx], tupletNullable.Value))
            {
                if (voiceBeats[closeIdx].Duration.Base != firstBase)
                {
                    crossesBase = true;
                }

                var beatLen = voiceBeats[closeIdx].Duration.Length();
                if (beatLen < unitLen)
                {
                    unitLen = beatLen;
                    expected = unitLen * new Rational(tupletNullable.Value.ActualCount, 1);
                }
                accumulated += beatLen;
                closeIdx++;

                // A run mixing base durations stays open up to the end of its beam group, so the
                // whole group is bracketed together.
                bool insideMixedGroup = tgForTupletBreak is not null && closeIdx < groupEndIdxForTupletBreak && crossesBase;
                // A run closes at the first beat where it reaches or passes the target. Passing it
                // leaves written false, so each beat gets its own bracket.
                if (!insideMixedGroup && accumulated >= expected)
                {
                    break;
                }
            }

            bool written = accumulated == expected;
            // A mixed-duration run that reaches the end of its beam group is still drawn as one
            // bracket.
            if (!written && tgForTupletBreak is not null && closeIdx == groupEndIdxForTupletBreak && crossesBase)
            {
                // A mixed-duration run that reaches the end of its beam group is still drawn as one bracket.
                written = true;
            }

            yield return (tupletScan, closeIdx - 1, written);
            // The next scan starts after the closed run, so every beat belongs to at most one run.
            tupletScan = closeIdx;
        }
    }

    private static bool SameTuplet(Beat beat, Tuplet tuplet) =>
        LayoutHelpers.SameTuplet(beat.Duration.Tuplet, tuplet);

    // ComputeTupletBracketY places a tuplet bracket one space beyond the farthest stem tip of its
    // beats and at least one space outside the staff; a downward bracket never goes below
    // ComputeTupletBracketMaxDownY.
    private double ComputeTupletBracketY(
        Track track, List<Beat> voiceBeats, int[] beatToSlot, BeamGroup[] beatToGroup, MeasureHit mh,
        int firstIdx, int lastIdx, double staffTop, double ss, KeySignature key, bool autoConcertKey, bool stemUp)
    {
        double extremeTipY = stemUp ? double.PositiveInfinity : double.NegativeInfinity;
        for (int i = firstIdx; i <= lastIdx; i++)
        {
            int slotIdx = beatToSlot[i];
            if (slotIdx < 0 || slotIdx >= mh.Slots.Length)
            {
                continue;
            }

            double noteX = mh.Slots[slotIdx].LeftX;
            double? tipY = ComputeStemTipY(voiceBeats[i], beatToGroup[i], noteX, staffTop, ss, track, key, autoConcertKey, stemUp);
            if (tipY is { } y)
            {
                extremeTipY = stemUp ? System.Math.Min(extremeTipY, y) : System.Math.Max(extremeTipY, y);
            }
        }

        // Neither infinity was replaced, so no beat in the range has a slot or a stem tip.
        if (stemUp ? double.IsPositiveInfinity(extremeTipY) : double.IsNegativeInfinity(extremeTipY))
        {
            // No stem tips to clear: keep a fixed distance from the staff.
            double fallbackGap = ss * RenderConstants.TupletBracketStaffFallbackOffsetInSpaces;
            if (!stemUp)
            {
                // Down-brackets keep 5.5 spaces below the bottom staff line (staffTop + 4 spaces)
                // but no lower than the max-down limit.
                return System.Math.Min(staffTop + ss * 4.0 + fallbackGap, ComputeTupletBracketMaxDownY(staffTop, ss));
            }

            return staffTop - fallbackGap;
        }

        double tipGap = ss * RenderConstants.TupletBracketStemClearanceInSpaces;
        double bracketY = stemUp ? extremeTipY - tipGap : extremeTipY + tipGap;
        double staffEdgeY = stemUp ? staffTop : staffTop + ss * 4.0;
        double staffGap = ss * RenderConstants.TupletBracketStaffMinClearanceInSpaces;
        if (!stemUp)
        {
            // The lower limit wins over the one-space staff gap, so a down bracket can end up
            // inside that gap.
            return System.Math.Min(System.Math.Max(bracketY, staffEdgeY + staffGap), ComputeTupletBracketMaxDownY(staffTop, ss));
        }

        return System.Math.Min(bracketY, staffEdgeY - staffGap);
    }

    private double ComputeTupletBracketMaxDownY(double staffTop, double ss) =>
        ComputeMaxStemEndDownY(staffTop, ss) - ss * RenderConstants.TupletBracketDigitHalfHeightInSpaces;

    // FindTupletGroupRange returns the beat range bracketed together with beatIdx: the whole group
    // when it is written, the beat alone otherwise, or null when the beat is not in a tuplet.
    private static (int First, int Last)? FindTupletGroupRange(List<Beat> voiceBeats, BeamGroup[] beatToGroup, int beatIdx)
    {
        if (beatIdx < 0 || beatIdx >= voiceBeats.Count)
        {
            return null;
        }

        if (voiceBeats[beatIdx].Duration.Tuplet is null)
        {
            return null;
        }

        foreach (var (first, lastInclusive, isWritten) in EnumerateTupletGroups(voiceBeats, beatToGroup))
        {
            if (beatIdx >= first && beatIdx <= lastInclusive)
            {
                // A beat in an unwritten run gets its own bracket, matching how DrawTupletGroups
                // draws those runs.
                return isWritten ? (first, lastInclusive) : (beatIdx, beatIdx);
            }
        }

        return null;
    }

    // ComputeTupletBracketEdgeForLabel returns the bracket edge farthest from the staff among the
    // source and target beats' tuplets (the smaller Y for up-stems, the larger for down-stems),
    // or null when neither beat is in a tuplet.
    private double? ComputeTupletBracketEdgeForLabel(
        Track track, List<Beat> voiceBeats, int[] beatToSlot, BeamGroup[] beatToGroup, MeasureHit mh,
        int srcBeatIdx, int tgtBeatIdx, double staffTop, double ss, KeySignature key, bool autoConcertKey, bool stemUp)
    {
        double? srcEdge = ComputeBracketEdgeIfTuplet(track, voiceBeats, beatToSlot, beatToGroup,
            mh, srcBeatIdx, staffTop, ss, key, autoConcertKey, stemUp);
        // The same beat is computed only once.
        double? tgtEdge = tgtBeatIdx != srcBeatIdx
            ? ComputeBracketEdgeIfTuplet(track, voiceBeats, beatToSlot, beatToGroup,
                mh, tgtBeatIdx, staffTop, ss, key, autoConcertKey, stemUp)
            : null;

        if (srcEdge is null && tgtEdge is null)
        {
            return null;
        }

        if (srcEdge is null)
        {
            return tgtEdge;
        }

        if (tgtEdge is null)
        {
            return srcEdge;
        }

        // Of the two edges, the one farther from the staff wins: the smaller Y above, the larger Y
        // below.
        return stemUp ? System.Math.Min(srcEdge.Value, tgtEdge.Value) : System.Math.Max(srcEdge.Value, tgtEdge.Value);
    }
}
