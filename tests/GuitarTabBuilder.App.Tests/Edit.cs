using System.Runtime.CompilerServices;

namespace GuitarTabBuilder.App.Tests;

/// <summary>Opens a score the way the window does and reads it back.</summary>
internal static class Edit
{
    /// <summary>
    /// Log, AppPreferencesStore and WindowStateStore fix their paths under LocalApplicationData once, when first
    /// touched; on Linux that folder is $XDG_DATA_HOME, so it is pointed at a temp dir before any test runs.
    /// </summary>
#pragma warning disable CA2255 // a module initializer is what runs before the App's static paths are built
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void KeepTheUserProfileOut()
    {
        DataHome = Directory.CreateTempSubdirectory("gtb-app-tests").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(DataHome, recursive: true);
    }

    public static string DataHome { get; private set; } = "";

    /// <summary>A document on a score of these measures, joined to its editor as MainWindow joins them.</summary>
    public static (ScoreDocument Doc, NoteEditor Editor) Open(params Measure[] measures)
    {
        var doc = new ScoreDocument(Core.Tests.Build.Score(measures));
        return (doc, new NoteEditor(doc));
    }

    public static List<Beat> Beats(this ScoreDocument doc, int measure, Voice voice = Voice.Melody) =>
        doc.Score.Tracks[0].Measures[measure].GetBeats(voice);

    public static Note Note(this ScoreDocument doc, int measure, int beat, int stringIndex = 0) =>
        doc.Beats(measure)[beat].Notes.Single(n => n.StringIndex == stringIndex);

    public static NoteEffects Fx(this ScoreDocument doc, int measure, int beat, int stringIndex = 0) =>
        doc.Note(measure, beat, stringIndex).Effects;

    /// <summary>Puts the cursor on (measure, slot, string) as a click does.</summary>
    public static void At(this ScoreDocument doc, int measure, int slot, int stringIndex = 0) =>
        doc.Cursor.Set(measure, slot, stringIndex);

    /// <summary>How many edits Undo can walk back; the history is left where it was.</summary>
    public static int UndoDepth(this ScoreDocument doc)
    {
        int n = 0;
        while (doc.History.Undo() is not null) n++;
        for (int i = 0; i < n; i++) doc.History.Redo();
        return n;
    }
}
