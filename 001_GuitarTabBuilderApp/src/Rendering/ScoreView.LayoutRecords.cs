/*
 * Small layout records that ScoreView's layout code builds and passes between its steps, carrying
 * values such as measure ranges, reserved distances, glyph extents, per-slot demand and obstacle
 * bounds. Most are readonly record structs with init-only properties, so they copy by value,
 * compare by value and can be changed with `with`. Each hand-written Deconstruct lets callers
 * unpack one positionally, as in `var (first, count) = assignment`. BeamGroup is the one mutable
 * class, filled in step by step and shared by reference.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App.Rendering;

public sealed partial class ScoreView : FrameworkElement
{
    private readonly partial record struct SystemAssignment
    {
        /// <summary>
        /// Lets a system assignment unpack into its first measure index and measure count with
        /// tuple syntax.
        /// </summary>
        public void Deconstruct(out int FirstMeasure, out int MeasureCount)
        {
            FirstMeasure = this.FirstMeasure;
            MeasureCount = this.MeasureCount;
        }
    }

    /// <summary>
    /// Both fields are named in staff-space units. Two requirements compare equal only when both
    /// doubles match exactly.
    /// </summary>
    private readonly record struct StaffTabGapRequirement
    {
        public StaffTabGapRequirement(double ExtraInSpaces, double StemEndDownReserveInSpaces)
        {
            this.ExtraInSpaces = ExtraInSpaces;
            this.StemEndDownReserveInSpaces = StemEndDownReserveInSpaces;
        }

        public double ExtraInSpaces { get; init; }
        public double StemEndDownReserveInSpaces { get; init; }

        public void Deconstruct(out double ExtraInSpaces, out double StemEndDownReserveInSpaces)
        {
            ExtraInSpaces = this.ExtraInSpaces;
            StemEndDownReserveInSpaces = this.StemEndDownReserveInSpaces;
        }
    }

    /// <summary>
    /// Holds three separate per-beat reserves, so each kind of tab label can claim its own space.
    /// </summary>
    private readonly record struct TabPerBeatLabelReserve
    {
        public TabPerBeatLabelReserve(double HarmonicLabel, double TapRight, double TapLeft)
        {
            this.HarmonicLabel = HarmonicLabel;
            this.TapRight = TapRight;
            this.TapLeft = TapLeft;
        }

        public double HarmonicLabel { get; init; }
        public double TapRight { get; init; }
        public double TapLeft { get; init; }

        public void Deconstruct(out double HarmonicLabel, out double TapRight, out double TapLeft)
        {
            HarmonicLabel = this.HarmonicLabel;
            TapRight = this.TapRight;
            TapLeft = this.TapLeft;
        }
    }

    /// <summary>
    /// Record equality compares both extents exactly, so values computed by different
    /// floating-point paths may not compare equal.
    /// </summary>
    private readonly record struct GlyphVisualMetricSs
    {
        public GlyphVisualMetricSs(double AboveBaseline, double BelowBaseline)
        {
            this.AboveBaseline = AboveBaseline;
            this.BelowBaseline = BelowBaseline;
        }

        public double AboveBaseline { get; init; }
        public double BelowBaseline { get; init; }

        public void Deconstruct(out double AboveBaseline, out double BelowBaseline)
        {
            AboveBaseline = this.AboveBaseline;
            BelowBaseline = this.BelowBaseline;
        }
    }

    /// <summary>
    /// A reference-type record, so copies share one instance. Its generated equality compares the
    /// arrays by reference, not by content, so two demands built with equal but separate arrays are
    /// not equal.
    /// </summary>
    private sealed record MeasureLayoutDemand(
        Rational[] TimePositions,
        double[] Weights,
        double TotalWeight,
        double[] MinSlotWidths,
        double FrontPadPx,
        double BackPadPx,
        double DemandPx,
        double PrecedingGapPx,
        SlotHorizontalEnvelope[] Envelopes);

    // Tab-staff vibrato run: a vibrato that draws as a single wavy line over
    // the full run. Range endpoints are inclusive; (m, b, m, b) describes a
    // single-beat vibrato.
    private sealed record VibratoRun(
        int StartMeasureIdx,
        int StartBeatIdx,
        int EndMeasureIdx,
        int EndBeatIdx);

    /// <summary>
    /// Record equality compares Steps by reference, so lists with the same items held in different
    /// instances count as different.
    /// </summary>
    private readonly record struct SlotStepInfo
    {
        public SlotStepInfo(int Min, int Max, IReadOnlyList<int> Steps)
        {
            this.Min = Min;
            this.Max = Max;
            this.Steps = Steps;
        }

        public int Min { get; init; }
        public int Max { get; init; }
        public IReadOnlyList<int> Steps { get; init; }

        public void Deconstruct(out int Min, out int Max, out IReadOnlyList<int> Steps)
        {
            Min = this.Min;
            Max = this.Max;
            Steps = this.Steps;
        }
    }

    /// <summary>
    /// Accumulates a group of consecutive beats that are beamed together.
    /// </summary>
    private sealed class BeamGroup
    {
        /// <summary>
        /// Public mutable fields, not init properties, so code holding a reference can grow the
        /// group in place as beats are added.
        /// </summary>
        public int FirstBeatIndex;
        public int BeatCount;
        public DurationBase MinDuration;
        public bool StemUp;
        public Voice Voice;
        // Beam-line endpoints: the reference line connects (X1, Y1) to (X2, Y2).
        public double BeamX1;
        public double BeamY1;
        public double BeamX2;
        public double BeamY2;
    }

    /// <summary>
    /// Left is a single x edge and Top and Bottom are a vertical span, giving the obstacle's bounds
    /// along the staff's left side.
    /// </summary>
    private readonly record struct StaffLeftObstacle
    {
        public StaffLeftObstacle(double Left, double Top, double Bottom)
        {
            this.Left = Left;
            this.Top = Top;
            this.Bottom = Bottom;
        }

        public double Left { get; init; }
        public double Top { get; init; }
        public double Bottom { get; init; }

        public void Deconstruct(out double Left, out double Top, out double Bottom)
        {
            Left = this.Left;
            Top = this.Top;
            Bottom = this.Bottom;
        }
    }
}
