namespace GuitarTabBuilder.Core.Models;

/// <summary>
/// La indicación de ir al coda/doble coda es independiente del salto; un mismo compás
/// puede llevar ambas.
/// </summary>
[Flags]
public enum ToCodaDirectiveKind
{
    /// <summary>
    /// Values are single bits so that both can be combined, giving 3.
    /// </summary>
    None = 0,
    ToCoda = 1,
    ToDoubleCoda = 2
}
