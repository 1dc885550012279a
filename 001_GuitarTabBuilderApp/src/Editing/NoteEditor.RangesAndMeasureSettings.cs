using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;
using GuitarTabBuilder.Core.Style;
using GuitarTabBuilder.App.Documents;
using GuitarTabBuilder.App.Rendering;

namespace GuitarTabBuilder.App.Editing;

/// <summary>Applies user gestures (palette PUSH, clicks, pending toggles) to the current score as document mutations.</summary>
public sealed partial class NoteEditor
{
	/// <summary>Yields measure indices in <paramref name="range"/> respecting normal/reverse traversal and clamping
	/// to the track's measure count.</summary>
	private static IEnumerable<int> EnumerateRangeMeasures(Track track, BeatStringRange range, bool descending = false)
	{
		int lo = Math.Max(0, range.StartMeasureIndex);
		// The end is clamped to the last existing measure, so a selection that outlived measure
		// deletions still enumerates only valid indices. An empty track gives hi = -1 and yields
		// nothing.
		int hi = Math.Min(range.EndMeasureIndex, track.Measures.Count - 1);
		if (lo > hi) yield break;

		if (descending)
		{
			for (int m = hi; m >= lo; m--) yield return m;
		}
		else
		{
			for (int m = lo; m <= hi; m++) yield return m;
		}
	}

	/// <summary>True when no visible note inside <paramref name="range"/> matches by string. Used by the delete /
	/// Backspace restify safety check.</summary>
	private bool IsRangeAllEmpty(Track track, BeatStringRange range)
	{
		foreach (int m in EnumerateRangeMeasures(track, range))
		{
			var measure = track.Measures[m];
			// In the all-voices view every beat of every voice in a touched measure is checked,
			// not just the selected slots. This matches RestifyRangeAllVoices, which also works on
			// whole measures.
			if (C.ShowAllVoices)
			{
				foreach (var v in AllVoices)
				{
					foreach (var beat in measure.GetBeats(v))
						foreach (var note in beat.Notes)
							if (note.StringIndex >= range.MinString && note.StringIndex <= range.MaxString) return false;
				}
			}
			else
			{
				var beats = measure.GetBeats(C.CurrentVoice);
				foreach (int bIdx in SelectedVoiceBeatIndices(track, range, m))
					foreach (var note in beats[bIdx].Notes)
						if (note.StringIndex >= range.MinString && note.StringIndex <= range.MaxString) return false;
			}
		}
		return true;
	}

	/// <summary>Returns the inclusive synthetic-slot range selected in <paramref name="measureIdx"/> for the current
	/// beat-selection range, or <c>null</c> when the measure isn't part of the selection.</summary>
	private (int startSlot, int endSlot)? TryGetSlotRangeForMeasure(Track track, BeatStringRange range, int measureIdx)
	{
		var ts         = track.EffectiveTimeSignatureAt(Score.TimeSignature, measureIdx);
		int slotsCount = LayoutHelpers.SlotCountForMeasure(track, measureIdx, ts);
		// A measure with no slots contributes nothing. Returning null makes callers skip it
		// instead of iterating an empty or inverted range.
		if (slotsCount <= 0) return null;
		// Only the first and last measures of the range are clipped to the selected beat slots.
		// Measures strictly between them are taken whole.
		int start = measureIdx == range.StartMeasureIndex ? Math.Max(0, range.StartBeatIndex) : 0;
		// The end slot is clamped to the measure's slot count, so a range drawn under a wider time
		// signature cannot overrun a shorter measure.
		int end   = measureIdx == range.EndMeasureIndex   ? Math.Min(slotsCount - 1, range.EndBeatIndex) : slotsCount - 1;
		return (start, end);
	}

	/// <summary>Distinct real beat indices in <paramref name="measureIdx"/> that the selected synthetic-slot range
	/// touches in the current voice. For voices with rests aligned to the bar grid the slot count matches the
	/// element count and the mapping is 1:1; for Melody/Other with variable-count beats (chords or beat-groups
	/// spanning multiple slots) several slots may map to the same beat index — this method dedupes them.</summary>
	private IEnumerable<int> SelectedVoiceBeatIndices(Track track, BeatStringRange range, int measureIdx)
	{
		var slotRange = TryGetSlotRangeForMeasure(track, range, measureIdx);
		if (slotRange is null) return Array.Empty<int>();

		var ts            = track.EffectiveTimeSignatureAt(Score.TimeSignature, measureIdx);
		var beats         = track.Measures[measureIdx].GetBeats(C.CurrentVoice);
		// A sorted set both dedupes slots that map to the same beat and keeps indices ascending,
		// which the backward deletion loops rely on.
		var beatIndices   = new SortedSet<int>();
		for (int slot = slotRange.Value.startSlot; slot <= slotRange.Value.endSlot; slot++)
		{
			int beatIdx = LayoutHelpers.SlotToBeatIndex(track, measureIdx, C.CurrentVoice, ts, slot);
			// SlotToBeatIndex may return a negative or out-of-range value for a slot with no real
			// beat behind it. Such slots are dropped, so every index yielded is safe to use on the
			// voice's beat list.
			if (beatIdx >= 0 && beatIdx < beats.Count) beatIndices.Add(beatIdx);
		}
		return beatIndices;
	}

	/// <summary>Marks range notes as rests in the current voice only. Beats whose remaining notes fall outside the
	/// selected string range are left unchanged. A beat left with no notes becomes a rest.</summary>
	private void RestifyRangeSingleVoice(Track track, BeatStringRange range)
	{
		foreach (int m in EnumerateRangeMeasures(track, range))
		{
			var beats = track.Measures[m].GetBeats(C.CurrentVoice);
			foreach (int bIdx in SelectedVoiceBeatIndices(track, range, m))
			{
				var beat = beats[bIdx];
				beat.Notes.RemoveAll(n => n.StringIndex >= range.MinString && n.StringIndex <= range.MaxString);
				if (beat.Notes.Count == 0) beat.IsRest = true;
			}
		}
	}

	/// <summary>Agnostic variant: applies the same string-range rest operation to every populated voice in each
	/// selected measure. Beats whose remaining notes fall outside the selected string range are left unchanged. A beat
	/// left with no notes becomes a rest.</summary>
	private void RestifyRangeAllVoices(Track track, BeatStringRange range)
	{
		foreach (int m in EnumerateRangeMeasures(track, range))
		{
			var measure = track.Measures[m];
			foreach (var voice in AllVoices)
			{
				var beats = measure.GetBeats(voice);
				// Every beat in the measure is restified, not only those under the selected slots.
				// Slot mapping is per voice, so the all-voices view works on whole measures.
				foreach (var beat in beats)
				{
					beat.Notes.RemoveAll(n => n.StringIndex >= range.MinString && n.StringIndex <= range.MaxString);
					if (beat.Notes.Count == 0) beat.IsRest = true;
				}
			}
		}
	}

	/// <summary>Deletes pure rest beats in the selected range for the current voice, stepping backward. Selected beats
	/// that still hold notes are kept.</summary>
	private void DeleteRangeSingleVoice(Track track, BeatStringRange range)
	{
		// Measures are visited in descending order. Removal only touches one measure's beat list
		// at a time, so the order of measures does not change which beats are removed.
		foreach (int m in EnumerateRangeMeasures(track, range, descending: true))
		{
			var beats = track.Measures[m].GetBeats(C.CurrentVoice);
			// Skip the beats that still have notes after the restify step.
			var indices = SelectedVoiceBeatIndices(track, range, m).ToList();
			// Walk the selected indices from last to first so each RemoveAt leaves the lower
			// indices still pointing at the same beats. The list is sorted ascending, so a forward
			// walk would skip or remove the wrong beat after the first removal.
			for (int i = indices.Count - 1; i >= 0; i--)
			{
				int b = indices[i];
				// Only beats the restify step turned into rests are removed. A beat that kept
				// notes on strings outside the selected range stays, so deleting part of a chord
				// never drops its other notes.
				if (b >= 0 && b < beats.Count && beats[b].IsRest)
					beats.RemoveAt(b);
			}
		}
	}

	/// <summary>Deletes every selected beat in the range for the current voice unconditionally (no rest-only check),
	/// stepping backward.</summary>
	private void DeleteRangeSingleVoiceUnconditional(Track track, BeatStringRange range)
	{
		foreach (int m in EnumerateRangeMeasures(track, range, descending: true))
		{
			var beats = track.Measures[m].GetBeats(C.CurrentVoice);
			var indices = SelectedVoiceBeatIndices(track, range, m).ToList();
			// Same backward walk as the rest-only variant: indices come from a sorted set, and
			// removing from the end keeps the earlier ones valid.
			for (int i = indices.Count - 1; i >= 0; i--)
			{
				int b = indices[i];
				if (b >= 0 && b < beats.Count)
					beats.RemoveAt(b);
			}
		}
	}

	/// <summary>Clears every beat of every voice in each measure the selected range touches.</summary>
	private void DeleteRangeAllVoices(Track track, BeatStringRange range)
	{
		foreach (int m in EnumerateRangeMeasures(track, range))
		{
			var measure = track.Measures[m];
			foreach (var voice in AllVoices)
				measure.GetBeats(voice).Clear();
		}
	}

	public void UpdateScoreProperties(ScoreSettings settings)
	{
		ExecuteWithHistory("Edit score properties", () =>
		{
			Score.Title = settings.Title;
			// Credits are cloned so later edits in the settings dialog do not reach into the score
			// outside the undo history.
			Score.Credits = settings.Credits.Select(c => c.Clone()).ToList();
			Score.RunningHeader = settings.RunningHeader;
			Score.FirstPageFooter = settings.FirstPageFooter;
			Score.Tempo = settings.Tempo;
			Score.TimeSignature = settings.TimeSignature;
			Score.KeySignature = settings.KeySignature;
			Score.AutoConcertKey = settings.AutoConcertKey;
			Score.SwingFeel = settings.SwingFeel;
			// Track-level settings apply only when a track is open. Score-level fields are written
			// either way.
			if (Track is not null)
			{
				Track.Tuning = settings.Tuning;
				Track.CapoFret = settings.CapoFret;
				Track.Timbre = settings.Timbre;
			}
			_doc.IsModified = true;
			C.NotifyChanged();
		});
	}

	public void SetStylesheet(Stylesheet newStyle)
	{
		ExecuteWithHistory("Edit settings", () =>
		{
			Score.Stylesheet = newStyle;
			_doc.IsModified = true;
			C.NotifyChanged();
		});
	}

	/// <summary>Applies a change to the score's header-display toggles. Callers pass the change as a lambda that
	/// mutates the score's <see cref="HeaderDisplay"/>.</summary>
	public void SetHeaderDisplay(Action<HeaderDisplay> mutator, string description)
	{
		ExecuteWithHistory(description, () =>
		{
			mutator(Score.HeaderDisplay);
			_doc.IsModified = true;
			C.NotifyChanged();
		});
	}

	public void SetShowDynamics(bool show)
	{
		// An unchanged value returns early so no empty undo step is recorded and the document is
		// not marked modified.
		if (Score.ShowDynamics == show) return;
		ExecuteWithHistory((show ? "Show" : "Hide") + " dynamics markings", () =>
		{
			Score.ShowDynamics = show;
			_doc.IsModified = true;
			C.NotifyChanged();
		});
	}

	public void SetHideVoiceRests(Voice voice, bool hide)
	{
		// A voice outside the three handled ones reads as false. If hide is false it returns
		// early; otherwise a history entry is recorded that changes nothing.
		bool current = voice switch
		{
			Voice.Melody => Score.HideMelodyRests,
			Voice.Bass => Score.HideBassRests,
			Voice.Other => Score.HideOtherRests,
			_ => false,
		};
		if (current == hide) return;
		ExecuteWithHistory($"Toggle Hide {voice} Rests", () =>
		{
			switch (voice)
			{
				case Voice.Melody: Score.HideMelodyRests = hide; break;
				case Voice.Bass:   Score.HideBassRests = hide; break;
				case Voice.Other:  Score.HideOtherRests = hide; break;
			}
			_doc.IsModified = true;
			C.NotifyChanged();
		});
	}

	/// <summary>Inspects the beams affected by the current selection (the span of cells, or the beat at the cursor
	/// when no range is active) and reports whether they're uniformly joined, uniformly broken, or a mix. Returns
	/// <see cref="BeamBreakState.Mixed"/> when there's nothing in the selection that could be toggled.</summary>
	public BeamBreakState GetBeamBreakStateInRange()
	{
		var track = Track;
		if (track is null) return BeamBreakState.Mixed;

		var range = GetEffectiveRange();
		bool? uniform = null;
		if (range.HasValue)
		{
			foreach (int m in EnumerateRangeMeasures(track, range.Value))
			{
				var beats = CurrentBeats(track.Measures[m]);
				foreach (int idx in SelectedVoiceBeatIndices(track, range.Value, m))
				{
					// Index 0 has no preceding beat in the same measure, so it never carries a
					// beam join or break.
					if (idx < 1) continue;
					if (!AreAdjacentBeatsBeamable(beats, idx, m)) continue;
					bool state = beats[idx].BeamBreakBefore;
					if (uniform == null) uniform = state;
					else if (uniform != state) return BeamBreakState.Mixed;
				}
			}
		}
		else
		{
			if (C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count) return BeamBreakState.Mixed;
			int r = RealBeatIndex();
			// The cursor beat must have a predecessor to form a pair; r of 0, or a negative value
			// for no real beat, reports Mixed.
			if (r <= 0) return BeamBreakState.Mixed;
			var beats = CurrentBeats(track.Measures[C.MeasureIndex]);
			if (!AreAdjacentBeatsBeamable(beats, r, C.MeasureIndex)) return BeamBreakState.Mixed;
			uniform = beats[r].BeamBreakBefore;
		}

		// Mixed covers both a disagreement and finding no beamable pair, so callers cannot tell an
		// empty selection from a mixed one by this value alone.
		return uniform switch
		{
			null        => BeamBreakState.Mixed,
			false       => BeamBreakState.AllJoined,
			true        => BeamBreakState.AllBroken,
		};
	}

	/// <summary>True when the Join/Break menu should offer an actionable command for the current selection.</summary>
	public bool CanShowBeamMenu()
	{
		var track = Track;
		if (track is null) return false;

		var range = GetEffectiveRange();
		if (range.HasValue)
			return RangeContainsBeamablePair(track, range.Value);

		if (C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count) return false;
		int r = RealBeatIndex();
		if (r <= 0) return false;
		var beats = CurrentBeats(track.Measures[C.MeasureIndex]);
		return AreAdjacentBeatsBeamable(beats, r, C.MeasureIndex);
	}

	private bool RangeContainsBeamablePair(Track track, BeatStringRange range)
	{
		foreach (int m in EnumerateRangeMeasures(track, range))
		{
			var beats = CurrentBeats(track.Measures[m]);
			foreach (int idx in SelectedVoiceBeatIndices(track, range, m))
			{
				if (idx >= 1 && AreAdjacentBeatsBeamable(beats, idx, m))
					return true;
			}
		}
		return false;
	}

	private bool AreAdjacentBeatsBeamable(List<Beat> beats, int idx, int measureIndex)
	{
		if (idx <= 0 || idx >= beats.Count) return false;
		if (!LayoutHelpers.IsBeamableNoteBeat(beats[idx])) return false;
		if (!LayoutHelpers.IsBeamableNoteBeat(beats[idx - 1])) return false;

		// Two neighbouring beats count as beamable only when the previous beat's start and the
		// current beat's start fall in the same beat-group unit. For example, in a unit of a
		// quarter, eighths starting at 1/4 and 3/8 share a group, while 3/8 and 1/2 do not.
		var unit = LayoutHelpers.BeamGroupBeatUnit(EffectiveTs(measureIndex));
		var cumulative = LayoutHelpers.CumulativeTimeAt(beats, idx);
		// Subtracting the previous beat's length from the current beat's start gives the previous
		// beat's start, without walking the list a second time.
		var prevTime = cumulative - beats[idx - 1].Duration.Length();
		return LayoutHelpers.BeatNumberAt(prevTime, unit) == LayoutHelpers.BeatNumberAt(cumulative, unit);
	}

	/// <summary>Writes <c>BeamBreakBefore</c> across the selected beats. The caller supplies the pivot state; this
	/// method just applies it. Beats become broken (<c>true</c>) or joined (<c>false</c>) — they don't invert each
	/// other, so a uniformly-broken selection toggled with "join" becomes uniformly joined, and vice-versa.</summary>
	public void SetBeamBreakInRange(bool breakBeam)
	{
		if (Track is null) return;

		var beatsToToggle = CollectBeamBreakTargets();
		if (beatsToToggle.Count == 0) return;

		ExecuteWithHistory(breakBeam ? "Break beam" : "Join beam", () =>
		{
			foreach (var beat in beatsToToggle) beat.BeamBreakBefore = breakBeam;
			_doc.IsModified = true;
			C.NotifyChanged();
		});
	}

	/// <summary>Beats whose <c>BeamBreakBefore</c> should be written by a Join/Break command. With a cell-selection
	/// drag active this is every beat in the drag; otherwise it defaults to the single beat under the cursor.</summary>
	private List<Beat> CollectBeamBreakTargets()
	{
		var range = GetEffectiveRange();
		if (range.HasValue)
			return CollectBeatsInRange(range.Value);

		var result = new List<Beat>();
		var track = Track;
		if (track is null || C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count) return result;
		int r = RealBeatIndex();
		// Here r of 0 is accepted, unlike in CanShowBeamMenu. Writing BeamBreakBefore on a first
		// beat is allowed even though the menu does not offer it there.
		if (r < 0) return result;
		var beats = CurrentBeats(track.Measures[C.MeasureIndex]);
		if (r < beats.Count) result.Add(beats[r]);
		return result;
	}

	public GuitarTabBuilder.Core.Music.SwingFeelKind GetEffectiveSwingFeelBefore(int measureIndex)
	{
		var track = Track;
		if (track is null) return Score.SwingFeel;
		return track.EffectiveSwingFeelBefore(Score.SwingFeel, measureIndex);
	}

	public void SetMeasureSwingFeelChange(int measureIndex, GuitarTabBuilder.Core.Music.SwingFeelKind? value)
	{
		var track = Track;
		if (track is null || measureIndex < 0 || measureIndex >= track.Measures.Count) return;
		var measure = track.Measures[measureIndex];
		if (measure.SwingFeelChange == value) return;
		ExecuteWithHistory("Set measure swing feel change", () =>
		{
			measure.SwingFeelChange = value;
			_doc.IsModified = true;
			C.NotifyChanged();
		});
	}

	public double GetEffectiveTempoBefore(int measureIndex)
	{
		var track = Track;
		if (track is null) return Score.Tempo;
		return track.EffectiveTempoBefore(Score.Tempo, measureIndex);
	}

	/// <summary>Effective tempo in BPM at a given time position within a measure (carries forward the last TempoChange).</summary>
	public double GetEffectiveTempoBeforeSlot(int measureIndex, Rational timePosition)
	{
		var track = Track;
		if (track is null) return Score.Tempo;
		return track.EffectiveTempoBeforeSlot(Score.Tempo, measureIndex, timePosition);
	}

	/// <summary>Returns the cumulative beat time position for a synthetic slot index.</summary>
	public Rational GetSlotTimePosition(int measureIndex, int slotIndex)
	{
		var track = Track;
		if (track is null || measureIndex < 0 || measureIndex >= track.Measures.Count) return Rational.Zero;
		var ts = track.EffectiveTimeSignatureAt(Score.TimeSignature, measureIndex);
		var positions = LayoutHelpers.ComputeSlotTimePositions(track, measureIndex, ts);
		if (slotIndex < 0 || slotIndex >= positions.Length) return Rational.Zero;
		return positions[slotIndex];
	}

	/// <summary>Sets a tempo change at a specific time position: clears on all voices at that position, then applies to the beat at that position.</summary>
	public void SetTempoChangeAtTimePosition(int measureIndex, Rational timePosition, double? value)
	{
		var track = Track;
		if (track is null || measureIndex < 0 || measureIndex >= track.Measures.Count) return;
		var measure = track.Measures[measureIndex];
		// The no-op check looks at the first tempo change found across voices at this position.
		// Equal values skip the history entry.
		if (GetTempoChangeAtTimePosition(measureIndex, timePosition) == value) return;

		ExecuteWithHistory("Set tempo change", () =>
		{
			// Clear any existing tempo change at this time position on all voices.
			foreach (var v in new[] { Voice.Melody, Voice.Bass, Voice.Other })
				ClearTempoChangeAtTimePosition(measure, v, timePosition);
			// Set on the first voice that has a beat starting at this time position.
			if (value is not null)
			{
				bool applied = false;
				// Voice order gives precedence: Melody, then Bass, then Other. The getter scans in
				// the same order, so it reads back what was written.
				foreach (var v in new[] { Voice.Melody, Voice.Bass, Voice.Other })
				{
					var beats = measure.GetBeats(v);
					var cum = Rational.Zero;
					for (int i = 0; i < beats.Count; i++)
					{
						// A tempo change can only sit on a beat that starts exactly at the
						// position. A position that falls inside a longer beat in every voice
						// means a non-null value is silently not stored.
						if (cum == timePosition) { beats[i].TempoChange = value; applied = true; break; }
						cum += beats[i].Duration.Length();
						// Beat starts only increase, so once the running time passes the target no
						// later beat can start there.
						if (cum > timePosition) break;
					}
					if (applied) break;
				}
			}
			_doc.IsModified = true;
			C.NotifyChanged();
		});
	}

	/// <summary>Returns the tempo change value at or within the given time-position range.</summary>
	public double? GetTempoChangeAtTimePosition(int measureIndex, Rational timePosition)
	{
		var track = Track;
		if (track is null || measureIndex < 0 || measureIndex >= track.Measures.Count) return null;
		var measure = track.Measures[measureIndex];
		foreach (var v in new[] { Voice.Melody, Voice.Bass, Voice.Other })
		{
			var beats = measure.GetBeats(v);
			var cum = Rational.Zero;
			for (int i = 0; i < beats.Count; i++)
			{
				// A beat starting at the position without a tempo change does not stop the search;
				// later voices are still checked.
				if (cum == timePosition && beats[i].TempoChange is { } tc) return tc;
				cum += beats[i].Duration.Length();
				if (cum > timePosition) break;
			}
		}
		return null;
	}

	/// <summary>Clears tempo change at given time position on any beat of a voice in the measure.</summary>
	private static void ClearTempoChangeAtTimePosition(Measure measure, Voice voice, Rational timePosition)
	{
		var beats = measure.GetBeats(voice);
		var cum = Rational.Zero;
		for (int i = 0; i < beats.Count; i++)
		{
			if (cum == timePosition) { beats[i].TempoChange = null; return; }
			cum += beats[i].Duration.Length();
			if (cum > timePosition) return;
		}
	}

	public GuitarTabBuilder.Core.Music.TimeSignature GetEffectiveTimeSignatureBefore(int measureIndex)
	{
		var track = Track;
		if (track is null) return Score.TimeSignature;
		return track.EffectiveTimeSignatureBefore(Score.TimeSignature, measureIndex);
	}

	public void SetMeasureTimeSignatureChange(int measureIndex, GuitarTabBuilder.Core.Music.TimeSignature? value)
	{
		var track = Track;
		if (track is null || measureIndex < 0 || measureIndex >= track.Measures.Count) return;
		var measure = track.Measures[measureIndex];
		// Nullable.Equals compares the wrapped values, so setting the same signature twice records
		// no history entry.
		if (Nullable.Equals(measure.TimeSignatureChange, value)) return;
		ExecuteWithHistory("Set measure time signature change", () =>
		{
			measure.TimeSignatureChange = value;
			_doc.IsModified = true;
			C.NotifyChanged();
		});
	}

	public GuitarTabBuilder.Core.Music.KeySignature GetEffectiveKeySignatureBefore(int measureIndex)
	{
		var track = Track;
		if (track is null) return Score.KeySignature;
		return track.EffectiveKeySignatureBefore(Score.KeySignature, measureIndex);
	}

	public void SetMeasureKeySignatureChange(int measureIndex, GuitarTabBuilder.Core.Music.KeySignature? value)
	{
		var track = Track;
		if (track is null || measureIndex < 0 || measureIndex >= track.Measures.Count) return;
		var measure = track.Measures[measureIndex];
		if (Nullable.Equals(measure.KeySignatureChange, value)) return;
		ExecuteWithHistory("Set measure key signature change", () =>
		{
			measure.KeySignatureChange = value;
			_doc.IsModified = true;
			C.NotifyChanged();
		});
	}

	public void SetMeasureLyric(int measureIndex, string? value)
	{
		var track = Track;
		if (track is null || measureIndex < 0 || measureIndex >= track.Measures.Count) return;
		var measure = track.Measures[measureIndex];
		// Empty and null lyrics are treated as the same value: an empty string is stored as null,
		// and comparing the two returns early.
		var normalized = string.IsNullOrEmpty(value) ? null : value;
		if (string.Equals(measure.Lyric ?? string.Empty, normalized ?? string.Empty, StringComparison.Ordinal)) return;
		ExecuteWithHistory("Set measure lyric", () =>
		{
			measure.Lyric = normalized;
			_doc.IsModified = true;
			C.NotifyChanged();
		});
	}

	/// <summary>Beats that the rest-glyph Hide/Show context-menu items read or write. Per-voice view returns the rest
	/// beats in the effective beat range (current voice only). Agnostic view returns an empty list — the menu items
	/// are hidden in that mode because there is no per-voice state to toggle.</summary>
	private List<Beat> CollectRestActionTargets()
	{
		// The all-voices view returns no targets, so both Can* checks are false and the hide
		// command does nothing.
		if (C.ShowAllVoices) return new List<Beat>();
		var range = GetEffectiveRange();
		if (range.HasValue)
			return CollectBeatsInRange(range.Value).Where(b => b.IsRest).ToList();
		var track = Track;
		if (track is null || C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count) return new List<Beat>();
		var beats = CurrentBeats(track.Measures[C.MeasureIndex]);
		int r = RealBeatIndex();
		if (r < 0) return new List<Beat>();
		// RealBeatIndex is assumed to be below the beat count here; unlike the beam path, no upper
		// bound is checked before indexing.
		var b0 = beats[r];
		return b0.IsRest ? new List<Beat> { b0 } : new List<Beat>();
	}

	public bool CanHideRestTargets()    => CollectRestActionTargets().Any(b => !b.HideRestGlyph);
	public bool CanShowRestTargets()    => CollectRestActionTargets().Any(b =>  b.HideRestGlyph);

	public void HideRestTargets()
	{
		// Rests already hidden are filtered out, so undo restores only the beats this command
		// changed. An empty result records no history entry.
		var targets = CollectRestActionTargets().Where(b => !b.HideRestGlyph).ToList();
		if (targets.Count == 0) return;
		ExecuteWithHistory("Hide rests", () =>
		{
			foreach (var b in targets) b.HideRestGlyph = true;
			_doc.IsModified = true;
			C.NotifyChanged();
		});
	}
}
