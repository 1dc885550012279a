namespace GuitarTabBuilder.Core.Models;

/// <summary>Niveles de intensidad dinámica.</summary>
public enum DynamicsKind
{
    Pp, P, Mp, Mf, F, Ff
}
