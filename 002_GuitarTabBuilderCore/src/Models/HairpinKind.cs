namespace GuitarTabBuilder.Core.Models;

/// <summary>Tipo de cuña dinámica (crescendo o decrescendo).</summary>
public enum HairpinKind
{
    /// <summary>
    /// None is the default value of the enum.
    /// </summary>
    None,
    Crescendo,
    Decrescendo
}
