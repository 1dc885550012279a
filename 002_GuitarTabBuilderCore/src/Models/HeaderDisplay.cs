namespace GuitarTabBuilder.Core.Models;

// Each flag gates whether the matching value shows on the title page and on
// screen.
public sealed class HeaderDisplay
{
    /// <summary>
    /// All flags default to true, so a new score shows every header value until one is turned off.
    /// </summary>
    public bool ShowTitle { get; set; } = true;
    public bool ShowTempo { get; set; } = true;
    public bool ShowTuning { get; set; } = true;
    public bool ShowCapo { get; set; } = true;
    public bool ShowKey { get; set; } = true;
}
