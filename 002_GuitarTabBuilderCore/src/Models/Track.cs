/*
 * One instrument part: name, tuning, capo fret, optional timbre and its ordered measures, with a
 * standard-tuned guitar as the default.
 */
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.Core.Models;

public sealed class Track
{
    public string Name { get; set; } = "Guitar";
    public Tuning Tuning { get; set; } = TuningPresets.Standard;
    public int CapoFret { get; set; }
    public GuitarTimbre? Timbre { get; set; }
    public List<Measure> Measures { get; set; } = new();
}
