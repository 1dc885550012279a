using System.Collections.Generic;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App.Rendering;

/// <summary>
/// Walks a measure in playback order (per-voice cumulative time, ties voice 0 → 1 → 2) and assigns
/// each note the accidental glyph that should be drawn for its pitch. Standard notation rule:
/// once an accidental appears for a pitch in this measure, every later occurrence of the same
/// pitch (in the same octave) in the same measure drops the accidental-modifier glyph until the
/// next barline; when the pitch actually returns to its key-signature accidental, prints a
/// natural sign instead of silence so the reader can see the cancellation.
/// </summary>
public static class MeasureAccidentalDisplay
{
	/// <summary>
	/// Per-voice playback-order walk. The walk uses each voice's own cumulative timeline, then
	/// sorts by (time, voicePriority) so simultaneous notes from different voices are processed
	/// deterministically and the renderer can match the result back to specific
	/// (beat, string) cells.
	/// </summary>
	/// <param name="measure">Measure being rendered.</param>
	/// <param name="track">Owning track — used for tuning / capo when computing pitch on the fly.</param>
	/// <param name="key">Effective key signature.</param>
	/// <param name="autoConcertKey">Passed through to <see cref="PitchConverter.ToStaffPosition"/>.</param>
	public static IReadOnlyDictionary<Beat, Dictionary<int, Accidental>> Compute(
		Measure measure, Track track, KeySignature key, bool autoConcertKey)
	{
		// Beats that are rests or have no notes get no entry, so Lookup returns the caller's
		// fallback for them.
		Dictionary<Beat, Dictionary<int, Accidental>> result = new Dictionary<Beat, Dictionary<int, Accidental>>();
		IEnumerable<Beat> ordered = OrderBeatsByTime(measure);

		// Cross-voice state: printed accidentals are a visual cue for the whole measure,
		// not a per-voice one.
		Dictionary<int, Accidental> stateByStep = new Dictionary<int, Accidental>();
		// Order matters: state from an earlier beat decides whether a later note shows its
		// accidental, so beats must arrive in playback order, not storage order.
		foreach (Beat beat in ordered)
		{
			if (beat.IsRest || beat.Notes.Count == 0)
			{
				continue;
			}
			// Keyed by string index, so two notes on the same string in one beat keep only the
			// last one's accidental.
			Dictionary<int, Accidental> perString = new Dictionary<int, Accidental>();
			foreach (Note note in beat.Notes)
			{
				(int step, Accidental raw) = PitchConverter.ToStaffPosition(
					note.StringIndex,
					note.Fret,
					note.Effects.Harmonic,
					note.Effects.HarmonicTouchFret,
					track.Tuning,
					track.CapoFret,
					autoConcertKey,
					key);

				// Notes in one beat update the shared state one after another, so a chord holding
				// the same step twice prints the accidental only on the first of them.
				perString[note.StringIndex] = ResolveDisplayAccidental(stateByStep, step, raw, key);
			}
			result[beat] = perString;
		}
		return result;
	}

	/// <summary>
	/// Stores <paramref name="raw"/> as the new state for <paramref name="step"/> and returns
	/// the accidental that should actually be drawn. When raw is silent after a prior
	/// accidental on the same step, the key-signature accidental is drawn, or a natural sign
	/// when the key signature is also silent (so the reader sees the cancellation).
	/// </summary>
	private static Accidental ResolveDisplayAccidental(
		Dictionary<int, Accidental> stateByStep, int step, Accidental raw, KeySignature key)
	{
		// A step with no entry counts as None, so a note at its key-signature spelling with no
		// prior accidental prints nothing.
		Accidental previous = stateByStep.TryGetValue(step, out Accidental p) ? p : Accidental.None;
		if (raw == previous)
		{
			return Accidental.None;
		}
		Accidental display;
		// Example: F# then plain F on the same step in C major: the signature gives None, so a
		// natural is drawn. In a key whose signature alters this step, the signature accidental is
		// redrawn instead.
		if (raw == Accidental.None && previous != Accidental.None)
		{
			Accidental sig = PitchConverter.SignatureAccidentalForAbsoluteStep(step, key);
			display = sig != Accidental.None ? sig : Accidental.Natural;
		}
		else
		{
			display = raw;
		}
		// Stores the raw accidental, not the displayed one, so a drawn natural after a sharp
		// leaves None as state and a third plain note prints nothing.
		stateByStep[step] = raw;
		return display;
	}

	/// <summary>
	/// Walks the measure's voice timelines in playback order — for each voice in priority
	/// order (voice 0 → voice 1 → voice 2), accumulates that voice's beat durations to compute
	/// its timeline, then sorts the combined entries by (time, voice priority). Simultaneous
	/// notes from different voices flow through the state machine voice-0-first.
	/// </summary>
	private static IEnumerable<Beat> OrderBeatsByTime(Measure measure)
	{
		List<(Rational Time, int Priority, Beat Beat)> entries = new List<(Rational, int, Beat)>();
		AddVoice(entries, measure.GetBeats(Voice.Melody), 0);
		AddVoice(entries, measure.GetBeats(Voice.Bass), 1);
		AddVoice(entries, measure.GetBeats(Voice.Other), 2);
		// The sort is not stable, so ties in both time and priority could reorder; within one
		// voice times only tie where a beat has zero length.
		entries.Sort((a, b) =>
		{
			int c = a.Time.CompareTo(b.Time);
			return c != 0 ? c : a.Priority.CompareTo(b.Priority);
		});
		foreach ((Rational time, int priority, Beat beat) in entries)
		{
			yield return beat;
		}
	}

	private static void AddVoice(
		List<(Rational Time, int Priority, Beat Beat)> entries, List<Beat> beats, int voicePriority)
	{
		// Each voice restarts at zero, so times compare across voices as offsets from the start of
		// the measure.
		Rational time = Rational.Zero;
		foreach (Beat beat in beats)
		{
			entries.Add((time, voicePriority, beat));
			time += beat.Duration.Length();
		}
	}

	/// <summary>
	/// Looks up the display accidental for a single (<paramref name="beat"/>,
	/// <paramref name="stringIndex"/>) cell, falling back to <paramref name="fallback"/> when
	/// the map is missing or the beat or string isn't part of the computed map.
	/// </summary>
	public static Accidental Lookup(
		IReadOnlyDictionary<Beat, Dictionary<int, Accidental>>? map,
		Beat beat,
		int stringIndex,
		Accidental fallback)
	{
		if (map == null)
		{
			return fallback;
		}
		if (!map.TryGetValue(beat, out Dictionary<int, Accidental>? perString))
		{
			return fallback;
		}
		if (!perString.TryGetValue(stringIndex, out Accidental overridden))
		{
			return fallback;
		}
		return overridden;
	}
}
