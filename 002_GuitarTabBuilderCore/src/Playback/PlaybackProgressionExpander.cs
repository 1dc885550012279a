using System.Collections.Generic;
using GuitarTabBuilder.Core.Models;

namespace GuitarTabBuilder.Core.Playback;

/// <summary>
/// Expands a <see cref="Track"/>'s measures into the linear sequence the audio player should walk through: translates
/// <see cref="Measure.RepeatStart"/>/<see cref="Measure.RepeatEnd"/> (N times), <see cref="Measure.VoltaNumbers"/> (1./2./3.
/// alternative endings) and D.C./D.S. + Segno + Fine/Coda jump directives into the actual (possibly repeated) playback order. Pure-logic class
/// (no MIDI/audio APIs).
/// </summary>
public static class PlaybackProgressionExpander
{
	/// <summary>Iteration cap per measure — a safety net against the expander re-landing at the same measure
	/// indefinitely; past this point, the expander gives up and returns whatever's been collected so far.</summary>
	private const int MaxIterationsPerMeasure = 1000;

	/// <summary>Minimum pass count for a <see cref="Measure.RepeatEnd"/>: a repeat barline means "play it twice"
	/// unless <see cref="Measure.RepeatEndPasses"/> or the volta endings ask for more.</summary>
	private const int DefaultRepeatPasses = 2;

	/// <summary>
	/// Returns measure indices in playback order and may contain duplicates; an empty track gives
	/// an empty list.
	/// </summary>
	public static List<int> Expand(Track track)
	{
		int n = track.Measures.Count;
		var result = new List<int>(n);
		if (n == 0)
			return result;

		// Both tables are computed once, before the walk, from the static layout; the walk itself
		// only tracks pass state.
		bool[] inLoop = ComputeInRepeatRangeFlags(track);
		var effVolta = ComputeEffectiveVolta(track);
		// Only the first marker of each kind counts; any later duplicate Segno or Coda is ignored.
		int? segnoIdx = FindFirstSectionMark(track, SectionMarkKind.Segno);
		int? doubleSegnoIdx = FindFirstSectionMark(track, SectionMarkKind.DoubleSegno);
		int? codaIdx = FindFirstSectionMark(track, SectionMarkKind.Coda);
		int? doubleCodaIdx = FindFirstSectionMark(track, SectionMarkKind.DoubleCoda);

		int currStart = 0;
		int nextImplicitStart = 0; // first measure after the last loop range reached, as ComputeInRepeatRangeFlags starts it
		// Example: in a loop of measures 2..4 with voltas 1 on 3 and 2 on 4, pass 1 plays 2,3 and
		// pass 2 plays 2,4.
		int passIndex = 1;        // the pass the CURRENT loop iteration represents (1-based)
		bool stopped = false;     // set by an "al Fine" jump — the next Fine directive ends playback
		// "To Coda"/"To Double Coda" gates: armed by an "al Coda"/"al Double Coda" jump and consumed by the next measure
		// carrying the matching <see cref="ToCodaDirectiveKind.ToCoda"/>/<see cref="ToCodaDirectiveKind.ToDoubleCoda"/>
		// flag, which then jumps to the Coda/Double Coda section marker.
		bool codaPending = false;
		bool doubleCodaPending = false;
		// Without this set, a D.C. would land back on itself and loop until the safety cap stops
		// it.
		var jumpedFrom = new HashSet<int>();  // each D.C./D.S. can be taken at most once per play-through

		// Cap scales with track length; hitting it truncates the result silently instead of
		// throwing.
		int safety = n * MaxIterationsPerMeasure;
		int iterations = 0;
		int i = 0;
		while (i < n)
		{
			if (++iterations > safety)
				break;

			Measure m = track.Measures[i];

			// The currStart != i test keeps a repeat-back from resetting passIndex to 1 when it
			// lands on the loop's own start.
			if ((m.RepeatStart || i == nextImplicitStart) && currStart != i)
			{
				currStart = i;
				passIndex = 1;
			}
			// Set on every visit, also when a volta skips this measure, so a loop ended by a skipped
			// ending still moves the implicit start on.
			if (m.RepeatEnd)
				nextImplicitStart = ExtendEndPastTrailingVoltaGroup(track, i) + 1;

			// A measure inside a loop is skipped when its volta list does not include the current
			// pass; it is still visited so jump checks run, but only a played measure ends a pass.
			bool appendThis = !inLoop[i] || effVolta[i].Count == 0 || effVolta[i].Contains(passIndex);
			if (appendThis)
				result.Add(i);

			// Fine only ends playback after an al Fine jump; on the first time through it is
			// played past.
			if (m.JumpDirective == JumpDirectiveKind.Fine && stopped)
				break;

			// "To Coda"/"To Double Coda" redirects to the matching Coda/Double Coda marker when one is armed and present.
			if (m.ToCodaDirective.HasFlag(ToCodaDirectiveKind.ToCoda) && codaPending && codaIdx.HasValue)
			{
				// Coda redirects are checked before the repeat-end check, so a To Coda on a
				// repeat-end measure jumps out instead of repeating.
				int toIdx = codaIdx.Value;
				codaPending = false;
				currStart = toIdx;
				passIndex = LandingPass(effVolta, toIdx);
				i = toIdx;
				continue;
			}
			if (m.ToCodaDirective.HasFlag(ToCodaDirectiveKind.ToDoubleCoda) && doubleCodaPending && doubleCodaIdx.HasValue)
			{
				int toIdx = doubleCodaIdx.Value;
				doubleCodaPending = false;
				currStart = toIdx;
				passIndex = LandingPass(effVolta, toIdx);
				i = toIdx;
				continue;
			}

			// Repeat end: this measure ended a loop body. If we're still short of the number of passes the loop needs (see
			// <see cref="ComputeRequiredPasses"/>), jump back to the loop's start and try again.
			if (m.RepeatEnd && appendThis)
			{
				// Required passes are recomputed on every visit from the current currStart, so it
				// must already point at the loop start.
				int required = ComputeRequiredPasses(track, currStart, i);
				if (passIndex < required)
				{
					passIndex++;
					// Returning to currStart replays from the loop start with the next pass
					// number.
					i = currStart;
					continue;
				}
			}

			// D.C. / D.S. jump at this measure's end: jump to the target. An "al Fine" jump sets stopped; an
			// "al Coda"/"al Double Coda" jump arms its matching pending flag. Each jump can be taken at most once.
			if (m.JumpDirective != JumpDirectiveKind.None && m.JumpDirective != JumpDirectiveKind.Fine && !jumpedFrom.Contains(i))
			{
				// A jump with no matching Segno marker gives null and is skipped; playback simply
				// continues.
				int? target = ComputeJumpTarget(m.JumpDirective, segnoIdx, doubleSegnoIdx);
				if (target.HasValue)
				{
					int t = target.Value;
					jumpedFrom.Add(i);

					if (IsAlFine(m.JumpDirective)) stopped = true;
					if (IsAlCoda(m.JumpDirective)) codaPending = true;
					if (IsAlDoubleCoda(m.JumpDirective)) doubleCodaPending = true;

					// The landing point becomes the loop start, so a RepeatEnd reached after the
					// jump loops back to it rather than to an earlier start.
					currStart = t;
					passIndex = LandingPass(effVolta, t);
					i = t;
					continue;
				}
			}

			// End of pass P through loop body: reset passIndex to 1 for the next pass through the body.
			if (inLoop[i] && (i + 1 >= n || !inLoop[i + 1]))
			{
				// Resets once a loop range (including its trailing volta group) is left, so a
				// later loop starts on pass 1.
				passIndex = 1;
			}

			i++;
		}

		return result;
	}

	/// <summary>Landing pass for a jump to <paramref name="target"/>: the lowest of the target's volta numbers,
	/// or 1 if the target measure has no volta declaration.</summary>
	private static int LandingPass(List<int>[] effVolta, int target)
		=> effVolta[target].Count > 0 ? System.Linq.Enumerable.Min(effVolta[target]) : 1;

	/// <summary>
	/// Linear scan; returns null when the marker is absent so callers can skip the jump.
	/// </summary>
	private static int? FindFirstSectionMark(Track track, SectionMarkKind kind)
	{
		for (int i = 0; i < track.Measures.Count; i++)
			if (track.Measures[i].SectionMark == kind)
				return i;
		return null;
	}

	/// <summary>Target measure index for a D.C./D.S. jump kind, or <c>null</c> when the corresponding Segno/Double Segno
	/// section marker doesn't exist anywhere in the track (bad data, silently ignored rather than crashing).</summary>
	private static int? ComputeJumpTarget(JumpDirectiveKind kind, int? segnoIdx, int? doubleSegnoIdx)
	{
		// Kinds not listed here, None and Fine, fall through to null; the caller already filters
		// them out.
		switch (kind)
		{
			case JumpDirectiveKind.DaCapo:
			case JumpDirectiveKind.DaCapoAlFine:
			case JumpDirectiveKind.DaCapoAlCoda:
			case JumpDirectiveKind.DaCapoAlDoubleCoda:
				return 0;
			case JumpDirectiveKind.DalSegno:
			case JumpDirectiveKind.DalSegnoAlFine:
			case JumpDirectiveKind.DalSegnoAlCoda:
			case JumpDirectiveKind.DalSegnoAlDoubleCoda:
				return segnoIdx;
			case JumpDirectiveKind.DalDoubleSegno:
			case JumpDirectiveKind.DalDoubleSegnoAlFine:
			case JumpDirectiveKind.DalDoubleSegnoAlCoda:
			case JumpDirectiveKind.DalDoubleSegnoAlDoubleCoda:
				return doubleSegnoIdx;
		}
		return null;
	}

	private static bool IsAlFine(JumpDirectiveKind kind) =>
		kind == JumpDirectiveKind.DaCapoAlFine || kind == JumpDirectiveKind.DalSegnoAlFine || kind == JumpDirectiveKind.DalDoubleSegnoAlFine;

	private static bool IsAlCoda(JumpDirectiveKind kind) =>
		kind == JumpDirectiveKind.DaCapoAlCoda || kind == JumpDirectiveKind.DalSegnoAlCoda || kind == JumpDirectiveKind.DalDoubleSegnoAlCoda;

	private static bool IsAlDoubleCoda(JumpDirectiveKind kind) =>
		kind == JumpDirectiveKind.DaCapoAlDoubleCoda || kind == JumpDirectiveKind.DalSegnoAlDoubleCoda || kind == JumpDirectiveKind.DalDoubleSegnoAlDoubleCoda;

	/// <summary>Extends a loop end past the run of measures carrying <c>VoltaNumbers</c> that directly follow it, so the
	/// repeat-range scan (<see cref="ComputeInRepeatRangeFlags"/>) and the pass count (<see cref="ComputeRequiredPasses"/>)
	/// agree about where one loop's range ends.</summary>
	private static int ExtendEndPastTrailingVoltaGroup(Track track, int endIdx)
	{
		int n = track.Measures.Count;
		int e = endIdx;
		while (e + 1 < n && track.Measures[e + 1].VoltaNumbers.Count > 0) e++;
		return e;
	}

	private static bool[] ComputeInRepeatRangeFlags(Track track)
	{
		int n = track.Measures.Count;
		var inLoop = new bool[n];
		int currStart = 0;

		for (int i = 0; i < n; i++)
		{
			// A RepeatEnd without a matching RepeatStart loops from the measure after the previous
			// loop end, or from 0 at the start of the track.
			if (track.Measures[i].RepeatStart)
				currStart = i;

			if (track.Measures[i].RepeatEnd)
			{
				int end = ExtendEndPastTrailingVoltaGroup(track, i);
				for (int k = currStart; k <= end; k++)
					inLoop[k] = true;
				// Measures after an extended end start a new implicit loop range.
				currStart = end + 1;
			}
		}

		return inLoop;
	}

	private static List<int>[] ComputeEffectiveVolta(Track track)
	{
		int n = track.Measures.Count;
		var result = new List<int>[n];
		var currRange = new List<int>();
		bool inLoop = false;

		for (int i = 0; i < n; i++)
		{
			Measure m = track.Measures[i];

			// Starting a loop drops any volta range left over from earlier measures.
			if (m.RepeatStart)
			{
				inLoop = true;
				currRange = [];
			}

			if (m.VoltaNumbers.Count > 0)
			{
				// measure declares its own volta range: use it as the new current range
				currRange = [..m.VoltaNumbers];
				// Copies are stored so that later changes to currRange never alias into entries
				// already stored.
				result[i] = [..currRange];
			}
			else if (inLoop && currRange.Count > 0)
			{
				// measure has no own volta but falls within a declared volta range: inherit
				result[i] = [..currRange];
			}
			else
			{
				result[i] = [];
				if (!inLoop)
				{
					// standalone measure (no repeat loop): clear the current range too
					currRange = [];
				}
			}

			// Checked after assignment, so the RepeatEnd measure itself still inherits the range.
			if (m.RepeatEnd)
			{
				inLoop = false;
				currRange = [];
			}
		}

		return result;
	}

	/// <summary>Number of passes the loop needs: the larger of the largest listed volta number (1.,2.,3. etc.) in the loop
	/// body and its trailing volta group, and the loop-end measure's own <see cref="Measure.RepeatEndPasses"/> (clamped to a
	/// minimum of <see cref="DefaultRepeatPasses"/>).</summary>
	private static int ComputeRequiredPasses(Track track, int startIdx, int endIdx)
	{
		int maxVolta = 0;
		// Uses the same extension as the inLoop scan, so a volta 3 placed after the end barline
		// still demands 3 passes.
		int e = ExtendEndPastTrailingVoltaGroup(track, endIdx);
		for (int j = startIdx; j <= e; j++)
		{
			foreach (int v in track.Measures[j].VoltaNumbers)
				if (v > maxVolta) maxVolta = v;
		}

		int endPasses = track.Measures[endIdx].RepeatEndPasses;
		// A RepeatEndPasses of 0 or 1 is raised to 2, so a repeat barline always repeats at least
		// once.
		if (endPasses < DefaultRepeatPasses)
			endPasses = DefaultRepeatPasses;

		// Example: voltas 1 and 3 with RepeatEndPasses 2 give 3 passes.
		return System.Math.Max(maxVolta, endPasses);
	}
}
