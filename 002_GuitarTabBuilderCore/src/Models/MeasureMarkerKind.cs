namespace GuitarTabBuilder.Core.Models;

public enum MeasureMarkerKind
{
    /// <summary>
    /// Before v8, RehearsalLetter was stored as Rehearsal.
    /// </summary>
    RehearsalLetter, // letra de ensayo ([B])
    SectionName // nombre de sección ([Chorus])
}
