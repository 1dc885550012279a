namespace GuitarTabBuilder.Core.Models;

/// <summary>
/// Cómo va del adorno a su nota principal.
/// </summary>
public enum GraceTransition
{
    /// <summary>
    /// None is the default value of the enum.
    /// </summary>
    None,
    HammerPull,
    Slide
}
