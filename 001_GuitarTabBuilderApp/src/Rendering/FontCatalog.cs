using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;
using GuitarTabBuilder.Core.Style;

namespace GuitarTabBuilder.App.Rendering
{
    /// <summary>Fonts offered in the score font dropdown.</summary>
    public static class FontCatalog
    {
        /// <summary>Fonts offered in the score font dropdown, each as a display name and the OS family name.</summary>
        public static readonly IReadOnlyList<Entry> Fonts = new[]
        {
            new Entry("游ゴシック", "Yu Gothic"),
            new Entry("游明朝", "Yu Mincho"),
            new Entry("メイリオ", "Meiryo"),
            new Entry("MS ゴシック", "MS Gothic"),
            new Entry("MS 明朝", "MS Mincho"),
            new Entry("BIZ UDPゴシック", "BIZ UDPGothic"),
            new Entry("BIZ UDP明朝", "BIZ UDPMincho"),
            new Entry("Segoe UI", "Segoe UI"),
            new Entry("Times New Roman", "Times New Roman"),
            new Entry("Arial", "Arial"),
            new Entry("Georgia", "Georgia"),
        };

        /// <summary>A display-name → OS-family mapping exposed to the score font dropdown.</summary>
        public sealed record Entry(string DisplayName, string Family);
    }

    /// <summary>Holds the Bravura SMuFL font family and the title / text font families used across the renderer.</summary>
    public static class FontResources
    {
        /// <summary>SMuFL-conformant Bravura font that supplies the musical symbols drawn by the renderer.</summary>
        public static System.Windows.Media.FontFamily Bravura { get; } =
            new System.Windows.Media.FontFamily(
                new System.Uri("pack://application:,,,/"),
                "./Assets/Fonts/#Bravura");

        /// <summary>
        /// Mincho title font. Falls back to Yu Mincho → MS Mincho → Times New Roman.
        /// </summary>
        public static System.Windows.Media.FontFamily TitleFont { get; } =
            new System.Windows.Media.FontFamily("游明朝, Yu Mincho, MS Mincho, Times New Roman");

        /// <summary>
        /// Gothic text font. Falls back to Yu Gothic UI → Meiryo → Segoe UI.
        /// </summary>
        public static System.Windows.Media.FontFamily TextFont { get; } =
            new System.Windows.Media.FontFamily("游ゴシック, Yu Gothic UI, Meiryo, Segoe UI");
    }

    /// <summary>Places SMuFL glyphs by their visible bounds rather than by the FormattedText origin.</summary>
    internal static class GlyphPlacement
    {
        /// <summary>Draws the glyph at <paramref name="x"/> so that the anchored edge lands on <paramref name="targetY"/>.</summary>
        public static Rect DrawSmufl(IRenderSurface dc, FormattedText ft, double x, double targetY, BravuraAnchor anchor)
        {
            // Empty bounds (e.g. a whitespace-only glyph) fall back to drawing at the raw point
            // and return a zero-height rect as wide as the text.
            Rect bounds = GetBounds(ft);
            if (bounds.IsEmpty)
            {
                dc.DrawText(ft, new Point(x, targetY));
                return new Rect(x, targetY, ft.Width, 0d);
            }

            double anchorOffset = AnchorOffset(bounds, anchor);
            // This shifts the origin so the chosen ink edge lands on targetY. For example, with
            // bounds.Top 12, targetY 100 and VisualTop, y = 88, so the ink top sits at 100.
            double y = targetY - anchorOffset;
            dc.DrawText(ft, new Point(x, y));
            // The returned rect is the visible ink box in surface coordinates, not the
            // FormattedText layout box.
            return new Rect(x + bounds.X, y + bounds.Y, bounds.Width, bounds.Height);
        }

        /// <summary>Draws the glyph centered horizontally on <paramref name="centerX"/> with the anchored edge on <paramref name="targetY"/>.</summary>
        public static Rect DrawSmuflCenteredX(IRenderSurface dc, FormattedText ft, double centerX, double targetY, BravuraAnchor anchor)
        {
            Rect bounds = GetBounds(ft);
            if (bounds.IsEmpty)
            {
                dc.DrawText(ft, new Point(centerX, targetY));
                return new Rect(centerX, targetY, ft.Width, 0d);
            }

            double anchorOffset = AnchorOffset(bounds, anchor);
            // Example: with bounds Left 2 and Right 10 and centerX 50, x = 44 and the ink spans 46
            // to 54.
            double x = centerX - (bounds.Left + bounds.Right) / 2d;
            double y = targetY - anchorOffset;
            dc.DrawText(ft, new Point(x, y));
            return new Rect(x + bounds.X, y + bounds.Y, bounds.Width, bounds.Height);
        }

        /// <summary>Draws the glyph so that the point at <paramref name="fractionFromTop"/> of its visible height lands on <paramref name="targetY"/>.</summary>
        public static Rect DrawSmuflFraction(IRenderSurface dc, FormattedText ft, double x, double targetY, double fractionFromTop)
        {
            Rect bounds = GetBounds(ft);
            if (bounds.IsEmpty)
            {
                dc.DrawText(ft, new Point(x, targetY));
                return new Rect(x, targetY, ft.Width, 0d);
            }

            // A fraction of 0 is the ink top, 1 the bottom and 0.5 the center. For example, with
            // top 10, bottom 30 and 0.25, the offset is 15.
            double anchorOffset = bounds.Top + fractionFromTop * (bounds.Bottom - bounds.Top);
            double y = targetY - anchorOffset;
            dc.DrawText(ft, new Point(x, y));
            return new Rect(x + bounds.X, y + bounds.Y, bounds.Width, bounds.Height);
        }

        /// <summary>Draws the glyph with its baseline on <paramref name="originY"/>.</summary>
        public static void DrawSmuflAtOrigin(IRenderSurface dc, FormattedText ft, double originX, double originY)
        {
            // Baseline is measured down from the top of the FormattedText box. Unlike the other
            // helpers, this one ignores ink bounds and returns nothing.
            double y = originY - ft.Baseline;
            dc.DrawText(ft, new Point(originX, y));
        }

        /// <summary>Draws the glyph with the center of its visible bounds on the given point.</summary>
        public static Rect DrawSmuflCentered(IRenderSurface dc, FormattedText ft, double centerX, double centerY)
        {
            Rect bounds = GetBounds(ft);
            if (bounds.IsEmpty)
            {
                dc.DrawText(ft, new Point(centerX, centerY));
                return new Rect(centerX, centerY, ft.Width, 0d);
            }

            double boundsCenterX = (bounds.Left + bounds.Right) / 2d;
            double boundsCenterY = (bounds.Top + bounds.Bottom) / 2d;
            double x = centerX - boundsCenterX;
            double y = centerY - boundsCenterY;
            dc.DrawText(ft, new Point(x, y));
            return new Rect(x + bounds.X, y + bounds.Y, bounds.Width, bounds.Height);
        }

        /// <summary>Draws the glyph centered horizontally on <paramref name="centerX"/>, with the point at <paramref name="fractionFromTop"/> of its visible height on <paramref name="targetY"/>.</summary>
        public static Rect DrawSmuflCenteredXFractionY(IRenderSurface dc, FormattedText ft, double centerX, double targetY, double fractionFromTop)
        {
            Rect bounds = GetBounds(ft);
            if (bounds.IsEmpty)
            {
                dc.DrawText(ft, new Point(centerX, targetY));
                return new Rect(centerX, targetY, ft.Width, 0d);
            }

            double boundsCenterX = (bounds.Left + bounds.Right) / 2d;
            double anchorOffset = bounds.Top + fractionFromTop * (bounds.Bottom - bounds.Top);
            double x = centerX - boundsCenterX;
            double y = targetY - anchorOffset;
            dc.DrawText(ft, new Point(x, y));
            return new Rect(x + bounds.X, y + bounds.Y, bounds.Width, bounds.Height);
        }

        public static Rect GetVisualBounds(FormattedText ft) => GetBounds(ft);

        private static double AnchorOffset(Rect bounds, BravuraAnchor anchor)
        {
            switch (anchor)
            {
                case BravuraAnchor.VisualTop:
                    return bounds.Top;
                case BravuraAnchor.VisualBottom:
                    return bounds.Bottom;
                case BravuraAnchor.VisualCenter:
                    return (bounds.Top + bounds.Bottom) / 2d;
                // Any other anchor uses offset 0, so the FormattedText origin (the top of its line
                // box) lands on targetY.
                default:
                    return 0d;
            }
        }

        private static Rect GetBounds(FormattedText ft)
        {
            // The cache is keyed by instance. Changing a cached FormattedText's size or width
            // after its first measure returns the earlier bounds.
            if (_boundsCache.TryGetValue(ft, out StrongBox<Rect>? cached))
            {
                return cached.Value;
            }

            // Geometry is built at (0,0), so the cached bounds are relative to the text origin and
            // can be added to any draw point.
            Rect bounds = ft.BuildGeometry(new Point(0d, 0d))?.Bounds ?? Rect.Empty;
            _boundsCache.AddOrUpdate(ft, new StrongBox<Rect>(bounds));
            return bounds;
        }

        /// <summary>
        /// Font size at which <paramref name="glyph"/> reaches a visible height of <paramref name="targetHeightPx"/>,
        /// measured at size 100 and scaled linearly. Returns the target height when the glyph has no visible extent.
        /// </summary>
        public static double ComputeFontSizeForVisibleHeight(string glyph, System.Windows.Media.FontFamily font, double targetHeightPx, double dpi)
        {
            // Visible height scales linearly with font size. For example, an ink height of 40 at
            // size 100 with a target of 20 gives size 50.
            Rect bounds = GetBounds(TextHelpers.Make(glyph, font, 100d, Brushes.Black, dpi));
            if (bounds.Height <= 0d)
            {
                // With no visible extent there is nothing to scale from, so the target height
                // itself is used as the size.
                return targetHeightPx;
            }

            return 100d * (targetHeightPx / bounds.Height);
        }

        /// <summary>
        /// Cached visible bounding boxes (rect with origin at the FormattedText origin),
        /// keyed by FormattedText, so repeated draws of the same text skip BuildGeometry.
        /// </summary>
        private static readonly ConditionalWeakTable<FormattedText, StrongBox<Rect>> _boundsCache = new();
    }

    /// <summary>Header block geometry: title, credit lines, tempo / swing line and the tuning / capo / key info block.</summary>
    internal readonly struct HeaderLayout
    {
        private const double NoMaxTextWidth = 0d;
        /// <summary>
        /// The probe mixes kana and a digit, so the measured line height covers both scripts.
        /// </summary>
        private const string LineHeightProbeText = "あ0";

        /// <summary>Second-row top: 36 below the page top plus any extra height of a wrapped title.</summary>
        public double SecondRowY { get; }

        /// <summary>Top of the tuning / capo / key info block.</summary>
        public double InfoBlockY { get; }

        /// <summary>Bottom edge of the visible content (title / credit / tempo / info lines), measured from the page top.</summary>
        public double ContentBottom { get; }

        /// <summary>Total drawn height = <see cref="ContentBottom"/> + 3mm.</summary>
        public double Height => ContentBottom + PageMetrics.Mm(3d);

        private HeaderLayout(double secondRowY, double infoBlockY, double contentBottom)
        {
            SecondRowY = secondRowY;
            InfoBlockY = infoBlockY;
            ContentBottom = contentBottom;
        }

        /// <summary>
        /// Build a layout for the given score / track using <paramref name="dpi"/> as the
        /// FormattedText resolution.
        /// </summary>
        public static HeaderLayout Compute(Score score, Track? track, double dpi)
        {
            HeaderDisplay display = score.HeaderDisplay;
            HeaderFontSizes sizes = score.Stylesheet.FontSizes.Header;

            double titleHeight = 0d;
            double titleExtraHeight = 0d;
            if (display.ShowTitle && !string.IsNullOrWhiteSpace(score.Title))
            {
                FormattedText title = TextHelpers.Make(score.Title, sizes.Title, MeasureBrush, dpi, TextAlignment.Center);
                // A width of 0 disables wrapping, which gives the single-line height before
                // wrapping is applied.
                title.MaxTextWidth = NoMaxTextWidth;
                double singleLineHeight = title.Height;
                TextHelpers.WrapAt(title, PageMetrics.ContentWidth);
                titleHeight = title.Height;
                // Only the height added by wrapping pushes the second row down. For example, a
                // single line of 30 that wraps to 60 adds 30.
                titleExtraHeight = Math.Max(0d, titleHeight - singleLineHeight);
            }

            // The second row starts 36 below the page top, and the info block starts 22 below
            // that.
            double secondRowY = RenderConstants.HeaderSecondRowOffsetY + titleExtraHeight;
            double infoBlockY = secondRowY + RenderConstants.HeaderInfoBlockOffsetY;

            double creditBottom = 0d;
            double creditY = secondRowY;
            foreach (CreditLine credit in score.Credits)
            {
                if (!credit.Visible)
                {
                    continue;
                }

                string text = credit.Format();
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                FormattedText line = TextHelpers.Make(text, sizes.Composer, MeasureBrush, dpi, TextAlignment.Right);
                line.MaxTextWidth = PageMetrics.ContentWidth;
                // Credit lines step 16 apart. The bottom is a running maximum because a line
                // wrapped at content width can be taller than the step.
                creditBottom = Math.Max(creditBottom, creditY + line.Height);
                creditY += RenderConstants.HeaderCreditLineHeight;
            }

            double tempoBottom = 0d;
            if (display.ShowTempo)
            {
                tempoBottom = secondRowY + MeasureLineHeight(sizes.TempoText, dpi);
            }
            // The swing line shares the tempo row, so the taller of the two sets tempoBottom.
            if (score.SwingFeel != default(SwingFeelKind))
            {
                tempoBottom = Math.Max(tempoBottom, secondRowY + MeasureLineHeight(sizes.SwingFeelText, dpi));
            }

            double infoBottom = 0d;
            double infoY = infoBlockY;
            void AddInfoLine(FontSpec spec)
            {
                // Lines step 14 apart, and the bottom of the last added line becomes infoBottom.
                infoBottom = infoY + MeasureLineHeight(spec, dpi);
                infoY += RenderConstants.HeaderInfoLineHeight;
            }

            // Without a track, no info lines are counted even when their display flags are on.
            if (track != null)
            {
                if (display.ShowTuning)
                {
                    AddInfoLine(sizes.Tuning);
                }
                // The capo line is counted only when the fret is above zero.
                if (display.ShowCapo && track.CapoFret > 0)
                {
                    AddInfoLine(sizes.Capo);
                }
                if (display.ShowKey)
                {
                    AddInfoLine(sizes.Key);
                }
            }

            // The title is measured from 0 and the other blocks from their rows. The content
            // bottom is the lowest of the four.
            double contentBottom = Math.Max(Math.Max(titleHeight, creditBottom), Math.Max(tempoBottom, infoBottom));
            return new HeaderLayout(secondRowY, infoBlockY, contentBottom);
        }

        private static double MeasureLineHeight(GuitarTabBuilder.Core.Style.FontSpec spec, double dpi)
            => TextHelpers.Make(LineHeightProbeText, spec, MeasureBrush, dpi).Height;

        private static readonly Brush MeasureBrush = Brushes.Black;
    }
}
