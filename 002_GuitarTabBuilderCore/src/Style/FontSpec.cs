namespace GuitarTabBuilder.Core.Style;

/// <summary>
/// One text style: a point size and an OS font family. An empty family means the App's default
/// typeface.
/// </summary>
public sealed class FontSpec
{
    public double Size { get; set; }
    public string Family { get; set; } = "";
    public bool Bold { get; set; }
    public bool Italic { get; set; }

    public FontSpec() { }

    public FontSpec(double size, bool bold = false, bool italic = false)
    {
        Size = size;
        Bold = bold;
        Italic = italic;
    }

    public FontSpec Clone() => (FontSpec)MemberwiseClone();
}
