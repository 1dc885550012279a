/*
 * Static helpers build small scores for the Core tests, plus a temp directory that removes itself
 * when disposed.
 */
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.Core.Tests;

/// <summary>Builds small scores for the tests.</summary>
internal static class Build
{
    /// <summary>
    /// A beat with no notes is marked as a rest.
    /// </summary>
    public static Beat Beat(DurationBase d, params (int String, int Fret)[] notes) => new()
    {
        Duration = new Duration { Base = d },
        Notes = notes.Select(n => new Note { StringIndex = n.String, Fret = n.Fret }).ToList(),
        IsRest = notes.Length == 0,
    };

    public static Measure Measure(params Beat[] beats) => new() { MelodyBeats = beats.ToList() };

    public static Score Score(params Measure[] measures)
    {
        // The score starts from CreateEmpty, titled "Test", and its first track's measures are
        // replaced by the given ones.
        var score = Models.Score.CreateEmpty("Test");
        score.Tracks[0].Measures = measures.ToList();
        return score;
    }

    /// <summary>A path in a fresh temp directory; the directory is removed by Dispose.</summary>
    public sealed class TempDir : IDisposable
    {
        /// <summary>
        /// Each instance creates its own new directory, so tests that run at the same time do not
        /// share files.
        /// </summary>
        public string Path { get; } = Directory.CreateTempSubdirectory("gtb-tests").FullName;
        public string File(string name) => System.IO.Path.Combine(Path, name);
        public void Dispose() => Directory.Delete(Path, recursive: true);
    }
}
