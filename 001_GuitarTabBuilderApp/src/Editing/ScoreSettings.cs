using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App.Editing;

/// The complete set of score settings the "Score settings" dialog edits, as an immutable snapshot of every exposed
/// property. The compiler-synthesised record equality makes "did anything actually change" a cheap comparison.
public sealed record ScoreSettings(
    string Title,
    System.Collections.Generic.IReadOnlyList<CreditLine> Credits,
    string RunningHeader,
    string FirstPageFooter,
    double Tempo,
    TimeSignature TimeSignature,
    KeySignature KeySignature,
    Tuning Tuning,
    int CapoFret,
    bool AutoConcertKey,
    SwingFeelKind SwingFeel,
    GuitarTimbre Timbre);
