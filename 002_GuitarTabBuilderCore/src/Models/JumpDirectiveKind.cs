namespace GuitarTabBuilder.Core.Models;

/// <summary>
/// Saltos asociados a un compás (D.C., D.S., D.S.S. y sus variantes al Fine/al Coda).
/// </summary>
public enum JumpDirectiveKind
{
    None = 0,
    DaCapo,                                 // D.C.
    DaCapoAlFine,                           // D.C. al Fine
    DaCapoAlCoda,                           // D.C. al Coda
    DaCapoAlDoubleCoda,                     // D.C. al Double Coda
    DalSegno,                               // D.S.
    DalSegnoAlFine,                         // D.S. al Fine
    DalSegnoAlCoda,                         // D.S. al Coda
    DalSegnoAlDoubleCoda,                   // D.S. al Double Coda
    DalDoubleSegno,                         // D.S.S.
    DalDoubleSegnoAlFine,                   // D.S.S. al Fine
    DalDoubleSegnoAlCoda,                   // D.S.S. al Coda
    DalDoubleSegnoAlDoubleCoda,             // D.S.S. al Double Coda
    Fine                                    // Fine
}
