namespace GuitarTabBuilder.Core.Music;

/// <summary>
/// Sustituye a MidiProgram; los archivos antiguos se migran (MigrateV25ToV26).
/// </summary>
public enum GuitarTimbre
{
    /// <summary>
    /// MidiProgram 12 and 24 map to Nylon, 22 to Spanish, and any other program to Steel.
    /// </summary>
    Steel, Nylon, Spanish
}
