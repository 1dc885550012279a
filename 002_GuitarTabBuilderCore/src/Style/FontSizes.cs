/*
 * Holds every score size in nested group objects whose property initializers are the built-in
 * values. FillUnspecified walks this object and a freshly built one side by side through
 * reflection, descending into each group. It replaces only what is missing or not positive, so
 * sizes read from a file survive and only the gaps take built-in values. Bold, italic and family
 * settings are never reset by it.
 */
using System.Reflection;

namespace GuitarTabBuilder.Core.Style;

/// <summary>
/// Every text and glyph size the score uses, in points, grouped by where it is drawn.
/// A new instance holds the built-in sizes.
/// </summary>
public sealed class FontSizes
{
    public HeaderFontSizes Header { get; set; } = new();
    public AboveStaffFontSizes AboveStaff { get; set; } = new();
    public TabFontSizes Tab { get; set; } = new();
    public BelowFontSizes Below { get; set; } = new();
    public PageFurnitureFontSizes PageFurniture { get; set; } = new();

    /// <summary>
    /// Puts the built-in value back in place of every group, text style or size that a hand-edited
    /// file left out or set to zero or less.
    /// </summary>
    public void FillUnspecified() => Fill(this, new FontSizes());

    /// <summary>
    /// Each public property is handled by its type. Doubles and FontSpecs are checked as sizes, and
    /// other classes except string are treated as groups and recursed into. Anything else, such as
    /// a bool, is left alone.
    /// </summary>
    private static void Fill(object target, object builtIn)
    {
        foreach (var p in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            object? value = p.GetValue(target);
            // This is read from the built-in object at the same level, which has the same type
            // because each recursion passes the matching built-in group.
            object? fallback = p.GetValue(builtIn);
            if (p.PropertyType == typeof(double))
            {
                double d = (double)value!;
                // Example: a file with TempoNote 0 or -2 gets 13 back, and GraceFretScale likewise
                // returns to 0.7.
                if (d <= 0) p.SetValue(target, fallback);
            }
            else if (p.PropertyType == typeof(FontSpec))
            {
                // A missing spec takes the built-in instance whole; that instance comes from the
                // new FontSizes made for this call. A present spec with a size of zero or less
                // keeps its family, bold and italic and takes only the built-in size.
                if (value is not FontSpec spec) p.SetValue(target, fallback);
                else if (spec.Size <= 0) spec.Size = ((FontSpec)fallback!).Size;
            }
            else if (p.PropertyType.IsClass && p.PropertyType != typeof(string))
            {
                // A missing group is replaced by the complete built-in group; a present one is
                // checked property by property.
                if (value == null) p.SetValue(target, fallback);
                else Fill(value, fallback!);
            }
        }
    }
}

/// <summary>
/// Plain doubles carry only a point size, while FontSpec entries also carry family, bold and
/// italic; Fill backfills the size of both kinds.
/// </summary>
public sealed class HeaderFontSizes
{
    public FontSpec Title { get; set; } = new(20, bold: true);
    public FontSpec Composer { get; set; } = new(11);
    public double TempoNote { get; set; } = 13;
    public FontSpec TempoText { get; set; } = new(11);
    public FontSpec Tuning { get; set; } = new(10);
    public FontSpec Capo { get; set; } = new(10);
    public FontSpec Key { get; set; } = new(10);
    public double SwingFeelNote { get; set; } = 13;
    public FontSpec SwingFeelText { get; set; } = new(11);
}

public sealed class AboveStaffFontSizes
{
    public FontSpec RehearsalMark { get; set; } = new(12, bold: true);
    public FontSpec SectionName { get; set; } = new(11, bold: true);
    public double TempoChangeNote { get; set; } = 13;
    public FontSpec TempoChangeText { get; set; } = new(11);
    public double SwingFeelChangeNote { get; set; } = 13;
    public FontSpec SwingFeelChangeText { get; set; } = new(11);
    public double Segno { get; set; } = 18;
    public double Coda { get; set; } = 14;
    public FontSpec JumpDirective { get; set; } = new(11, italic: true);
    public FontSpec Volta { get; set; } = new(10);
    public FontSpec ChordName { get; set; } = new(11);
    public FontSpec Cejilla { get; set; } = new(10);
    public FontSpec LetRing { get; set; } = new(10, italic: true);
    public FontSpec TapLabel { get; set; } = new(11);
    public FontSpec Dynamics { get; set; } = new(11, bold: true, italic: true);
    public double Fermata { get; set; } = 18;
}

public sealed class TabFontSizes
{
    public FontSpec PalmMute { get; set; } = new(10);
    public double HarmonicLabel { get; set; } = 9;
    public double Golpe { get; set; } = 10;
    public double BendLabel { get; set; } = 9;
    public double LeftFinger { get; set; } = 9;
    public double RightFinger { get; set; } = 10;
    public double LegatoLabel { get; set; } = 9;
    public double TrillAuxFret { get; set; } = 9;
    /// <summary>Grace-note fret size as a fraction of the main fret size.</summary>
    public double GraceFretScale { get; set; } = 0.7;
}

public sealed class BelowFontSizes
{
    public FontSpec Lyric { get; set; } = new(12);
}

public sealed class PageFurnitureFontSizes
{
    public FontSpec RunningHeader { get; set; } = new(9);
    public FontSpec FirstPageFooter { get; set; } = new(9);
    public FontSpec PageNumber { get; set; } = new(10);
}
