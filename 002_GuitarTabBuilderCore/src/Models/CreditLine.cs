namespace GuitarTabBuilder.Core.Models;

public sealed class CreditLine
{
    public string Label { get; set; } = "";
    public string Name  { get; set; } = "";
    public bool   Visible { get; set; } = true;

    // Returns "Label Name" with empty fragments shed and a single space between
    // when both are present.
    public string Format() => (Label + " " + Name).Trim();

    /// <summary>
    /// Copies every field, so edits to the clone never reach the original line.
    /// </summary>
    public CreditLine Clone() => new()
    {
        Label = Label,
        Name = Name,
        Visible = Visible,
    };
}
