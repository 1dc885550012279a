namespace GuitarTabBuilder.Core.Models;

public enum SlideType
{
    /// <summary>
    /// None is the default value of the enum, and the other members come in up and down pairs.
    /// </summary>
    None,
    ShiftUp,       // barra hacia arriba
    ShiftDown,     // barra hacia abajo
    GlissandoUp,   // glissando hacia arriba
    GlissandoDown, // glissando hacia abajo
    LegatoUp,      // legato hacia arriba
    LegatoDown     // legato hacia abajo
}
