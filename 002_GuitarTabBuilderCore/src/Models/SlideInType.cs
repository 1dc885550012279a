namespace GuitarTabBuilder.Core.Models;

/// <summary>Extremo de entrada del arrastre. El arrastre puede ser de entrada, de salida o de las dos cosas.</summary>
public enum SlideInType
{
    /// <summary>
    /// None is the default value of the enum.
    /// </summary>
    None,
    FromBelow,
    FromAbove
}
