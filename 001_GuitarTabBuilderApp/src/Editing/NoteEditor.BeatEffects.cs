/*
 * Beat- and note-level effect commands for the note editor: vibrato, bends, harmonics, grace
 * notes, trills, stroke/arpeggio/cutting direction, let ring, palm mute, golpe, fermata, stem
 * direction and dynamics. Each command that changes data first returns when C.ShowAllVoices is
 * set, then mutates inside ExecuteWithHistory and finishes by setting _doc.IsModified and calling
 * C.NotifyChanged. Targets come either from the effective range, when there is one, or from the
 * beat at the cursor. Beat effects that span voices use helpers that gather, from every voice, the
 * beat starting at the same time. The matching Current* queries read the same targets so the UI
 * can show the state a toggle will flip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GuitarTabBuilder.App.Documents;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App.Editing;

public sealed partial class NoteEditor
{
  /// <summary>
  /// Static hook that hands harmonic cleanup to Note.NormalizeHarmonic, so the fret-editing code
  /// has one named call to make after a fret changes.
  /// </summary>
  private static void EnforceHarmonicValidityAfterFretChange(Note note)
  {
    note.NormalizeHarmonic();
  }

  public void ToggleVibrato()
  {
    if (C.ShowAllVoices) return;
    ExecuteWithHistory("Toggle vibrato", () =>
    {
      if (Track is not { } track) return;
      List<(Note note, int measureIdx, int beatIdxInMeasure, int stringIndex)> targets = CollectNoteEffectTargetsWithPositions();
      // The early return inside the history action leaves the document untouched and IsModified
      // unchanged when nothing is selected.
      if (targets.Count == 0) return;
      // Each tie chain is flipped as one unit, using its head's state. Tied notes therefore
      // always end with the same vibrato value, even if their values differed before.
      foreach (var (head, chain) in CollectTieChainGroups(track, targets))
      {
        // The head's value decides the new state for its whole chain, so a chain is flipped once
        // and never toggled member by member.
        bool target = !head.Effects.Vibrato;
        foreach (Note member in chain) member.Effects.Vibrato = target;
      }
      _doc.IsModified = true;
      C.NotifyChanged();
    });
  }

  public void SetBend(int peakQuarter, BendShape shape)
  {
    // A peak of zero or less removes the bend rather than storing an empty one.
    ToggleNoteEffectOnCurrent($"Set bend {peakQuarter} quarter {shape}", e =>
      e.Bend = peakQuarter <= 0 ? null : BendInfo.FromShape(shape, peakQuarter, 100));
  }

  public void ClearBend()
  {
    ToggleNoteEffectOnCurrent("Clear bend", e => e.Bend = null);
  }

  public void ClearHarmonic()
  {
    ToggleNoteEffectOnCurrent("Clear harmonic", e =>
    {
      e.Harmonic = HarmonicType.None;
      e.HarmonicTouchFret = 0;
    });
  }

  public void ApplyGraceNote(int graceFret, bool onBeat, GraceTransition transition)
  {
    ToggleNoteEffectOnCurrent("Apply grace note", e =>
    {
      e.GraceFret = graceFret;
      e.GraceOnBeat = onBeat;
      e.GraceTransition = transition;
    });
  }

  public void RemoveGraceNote()
  {
    ToggleNoteEffectOnCurrent("Remove grace note", e =>
    {
      e.GraceFret = null;
      e.GraceOnBeat = false;
      e.GraceTransition = GraceTransition.None;
    });
  }

  public (int? fret, bool onBeat, GraceTransition transition, int realFret) CurrentGraceContext()
  {
    Note? n = FindCurrentNoteOnSameString();
    // With no note on the cursor string, it returns a null fret and the default transition so
    // callers can treat it as "no grace note".
    if (n is null) return (null, false, GraceTransition.None, 0);
    NoteEffects ef = n.Effects;
    return (ef.GraceFret, ef.GraceOnBeat, ef.GraceTransition, n.Fret);
  }

  public void ApplyTrill(int trillFret)
  {
    ToggleNoteEffectOnCurrent("Apply trill", e => e.TrillFret = trillFret);
  }

  public void RemoveTrill()
  {
    ToggleNoteEffectOnCurrent("Remove trill", e => e.TrillFret = null);
  }

  public (int? trillFret, int realFret) CurrentTrillContext()
  {
    Note? n = FindCurrentNoteOnSameString();
    // Returns the trill fret together with the note's own fret, so a dialog can show both; without
    // a note both are empty.
    if (n is null) return (null, 0);
    return (n.Effects.TrillFret, n.Fret);
  }

  private void ToggleChordAttackDirection<TDir>(
      string description,
      TDir target,
      Func<Beat, TDir> get,
      Action<Beat, TDir> set,
      Action<Beat>? clearExclusive = null)
      where TDir : struct, System.Enum
  {
    if (C.ShowAllVoices) return;
    ExecuteWithHistory(description, () =>
    {
      // Directions are shared across voices: every voice's beat starting at the cursor time is
      // read and cleared together.
      List<Beat> allVoiceBeats = CollectAllVoiceBeatsAtCursorTime();
      if (allVoiceBeats.Count == 0) return;

      // The default value of each direction enum is taken as "none", so each enum used here must
      // have None as its zero member.
      TDir none = default;
      TDir current = none;
      // The current direction is the first non-none value found in voice order; later voices are
      // not consulted.
      foreach (Beat b in allVoiceBeats)
      {
        if (!EqualityComparer<TDir>.Default.Equals(get(b), none))
        {
          current = get(b);
          break;
        }
      }

      // Choosing "none", or choosing the direction already present, clears it from every voice; if
      // nothing was set, it returns without marking the document modified. For example, pressing
      // Down while Up is set goes to the else branch and replaces Up with Down; pressing Down
      // again clears it.
      if (EqualityComparer<TDir>.Default.Equals(target, none)
          || EqualityComparer<TDir>.Default.Equals(current, target))
      {
        if (EqualityComparer<TDir>.Default.Equals(current, none)) return;
        foreach (Beat b in allVoiceBeats) set(b, none);
      }
      else
      {
        if (Track is not { } track
            || C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count)
          return;
        List<Beat> anchorBeats = CurrentBeats(track.Measures[C.MeasureIndex]);
        int anchorIdx = RealBeatIndex();
        if (anchorIdx < 0) return;
        // Before setting the new direction, all voices are cleared, along with the exclusive
        // partner effect, so only one beat at this time carries a direction.
        foreach (Beat b in allVoiceBeats)
        {
          set(b, none);
          clearExclusive?.Invoke(b);
        }
        set(anchorBeats[anchorIdx], target);
      }
      _doc.IsModified = true;
      C.NotifyChanged();
    });
  }

  public void ToggleStrokeDirection(StrokeDirection target)
    => ToggleChordAttackDirection("Toggle stroke", target,
        b => b.Stroke,
        (b, v) => b.Stroke = v);

  public void ToggleArpeggioDirection(ArpeggioDirection target)
    => ToggleChordAttackDirection("Toggle arpeggio", target,
        b => b.Arpeggio,
        (b, v) => b.Arpeggio = v,
        b => b.Cutting = CuttingDirection.None);

  public void ToggleCuttingDirection(CuttingDirection target)
    => ToggleChordAttackDirection("Toggle cutting", target,
        b => b.Cutting,
        (b, v) => b.Cutting = v,
        b => b.Arpeggio = ArpeggioDirection.None);

  public CuttingDirection CurrentBeatCutting()
  {
    // Reads only the cursor time, ignoring any range, and returns the first cutting direction
    // found in voice order.
    foreach (Beat b in CollectAllVoiceBeatsAtCursorTime())
    {
      if (b.Cutting != CuttingDirection.None) return b.Cutting;
    }
    return CuttingDirection.None;
  }

  public LetRingKind CurrentBeatLetRing()
  {
    List<Beat> beats = CollectAllVoiceBeatsForBeatEffect();
    LetRingKind result = LetRingKind.None;
    foreach (Beat b in beats)
    {
      // Compares enum values by their underlying numbers, so the result is the highest let-ring
      // kind across the gathered beats.
      if (b.LetRing > result) result = b.LetRing;
    }
    return result;
  }

  private List<Beat> CollectAllVoiceBeatsForBeatEffect()
  {
    var result = new List<Beat>();
    if (C.ShowAllVoices) return result;
    if (Track is not { } track) return result;

    BeatStringRange? range = GetEffectiveRange();
    // With a range, every slot in it is mapped to a time in its measure, and all voices' beats
    // starting at that time are gathered.
    if (range is { } r)
    {
      foreach ((int mi, int ix) in EnumerateSlotsInRange(track, r))
      {
        Measure measure = track.Measures[mi];
        Rational targetTime = GetSlotTimePosition(mi, ix);
        CollectBeatsAtTime(measure, targetTime, result);
      }
      return result;
    }

    return CollectAllVoiceBeatsAtCursorTime();
  }

  private List<Beat> CollectAllVoiceBeatsAtCursorTime()
  {
    var result = new List<Beat>();
    if (C.ShowAllVoices) return result;
    if (Track is not { } track
        || C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count)
      return result;
    Measure measure = track.Measures[C.MeasureIndex];
    Rational targetTime = GetCurrentCursorTime(measure);
    CollectBeatsAtTime(measure, targetTime, result);
    return result;
  }

  private IEnumerable<(int measureIndex, int beatIndex)> EnumerateSlotsInRange(
      Track track, BeatStringRange range)
  {
    // Lazily yields slots measure by measure; measures with no slot range are skipped, and the end
    // slot is inclusive.
    foreach (int mi in EnumerateRangeMeasures(track, range, false))
    {
      (int StartSlot, int EndSlot)? slotRange = TryGetSlotRangeForMeasure(track, range, mi);
      if (slotRange is not { } sr) continue;
      for (int s = sr.StartSlot; s <= sr.EndSlot; s++)
        yield return (mi, s);
    }
  }

  private static void CollectBeatsAtTime(Measure measure, Rational targetTime, List<Beat> result)
  {
    foreach (Voice v in AllVoices)
    {
      List<Beat> beats = measure.GetBeats(v);
      // Walks each voice from time zero, summing durations; only a beat starting exactly at
      // targetTime is taken. With quarter-note beats and a target of 1/4, the second beat matches;
      // a voice with no beat starting there adds nothing.
      Rational t = Rational.Zero;
      foreach (Beat b in beats)
      {
        if (t == targetTime)
        {
          result.Add(b);
          break;
        }
        t += b.Duration.Length();
      }
    }
  }

  public void SetLetRing(LetRingKind kind)
  {
    if (C.ShowAllVoices) return;
    // Targets are collected before ExecuteWithHistory, so an empty selection never reaches the
    // history call.
    List<Beat> targets = CollectAllVoiceBeatsForBeatEffect();
    if (targets.Count == 0) return;
    ExecuteWithHistory("Set let ring", () =>
    {
      // Every target receives the same kind, overwriting different kinds already present.
      foreach (Beat b in targets) b.LetRing = kind;
      _doc.IsModified = true;
      C.NotifyChanged();
    });
  }

  public void ToggleLetRing()
  {
    LetRingKind current = CurrentBeatLetRing();
    // Toggle behavior: if any beat has it, turn off; otherwise LetRing (full).
    SetLetRing(current == LetRingKind.None ? LetRingKind.AcrossMeasures : LetRingKind.None);
  }

  public bool CurrentBeatPalmMute()
  {
    // Reads only the current voice's beat at the cursor and ignores any selected range.
    if (Track is not { } track ||
        C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count)
      return false;
    List<Beat> beats = CurrentBeats(track.Measures[C.MeasureIndex]);
    int idx = RealBeatIndex();
    if (idx < 0) return false;
    return beats[idx].PalmMute;
  }

  public void TogglePalmMute()
  {
    if (C.ShowAllVoices) return;
    ExecuteWithHistory("Toggle palm mute", () =>
    {
      BeatStringRange? range = GetEffectiveRange();
      if (range is { } r)
      {
        List<Beat> targets = CollectBeatsInRange(r);
        if (targets.Count == 0) return;
        // In a range, palm mute turns on unless every target is already muted. With three beats of
        // which two are muted, all three become muted; with all three muted, all turn off.
        bool targetOn = !targets.All(b => b.PalmMute);
        foreach (Beat b in targets) b.PalmMute = targetOn;
        _doc.IsModified = true;
        C.NotifyChanged();
        return;
      }
      if (Track is not { } track ||
          C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count)
        return;
      List<Beat> beats = CurrentBeats(track.Measures[C.MeasureIndex]);
      int idx = RealBeatIndex();
      if (idx < 0) return;
      Beat target = beats[idx];
      // Without a range, only the current voice's beat at the cursor is flipped.
      target.PalmMute = !target.PalmMute;
      _doc.IsModified = true;
      C.NotifyChanged();
    });
  }

  public void SetGolpe(GolpeKind kind)
  {
    if (C.ShowAllVoices) return;
    ExecuteWithHistory("Set golpe", () =>
    {
      BeatStringRange? range = GetEffectiveRange();
      if (range is { } r)
      {
        List<Beat> targets = CollectBeatsInRange(r);
        if (targets.Count == 0) return;
        // The range clears golpe only when every target already has this kind; any mix sets all
        // targets to the kind, replacing other golpe kinds.
        GolpeKind final = targets.All(b => b.Golpe == kind) ? GolpeKind.None : kind;
        foreach (Beat b in targets) b.Golpe = final;
        _doc.IsModified = true;
        C.NotifyChanged();
        return;
      }
      if (Track is not { } track ||
          C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count)
        return;
      List<Beat> beats = CurrentBeats(track.Measures[C.MeasureIndex]);
      int idx = RealBeatIndex();
      if (idx < 0) return;
      Beat target = beats[idx];
      // A single beat toggles between this kind and None; a different kind is replaced, not
      // cleared.
      target.Golpe = target.Golpe == kind ? GolpeKind.None : kind;
      _doc.IsModified = true;
      C.NotifyChanged();
    });
  }

  public GolpeKind CurrentBeatGolpe()
  {
    if (Track is not { } track ||
        C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count)
      return GolpeKind.None;
    List<Beat> beats = CurrentBeats(track.Measures[C.MeasureIndex]);
    int idx = RealBeatIndex();
    if (idx < 0) return GolpeKind.None;
    return beats[idx].Golpe;
  }

  public FermataKind CurrentBeatFermata()
  {
    List<Beat> beats = CollectAllVoiceBeatsForBeatEffect();
    FermataKind best = FermataKind.None;
    foreach (Beat b in beats)
    {
      // The strict comparison keeps the earliest beat when two fermatas have equal precedence.
      if (b.Fermata.Precedence() > best.Precedence()) best = b.Fermata;
    }
    return best;
  }

  public void SetFermata(FermataKind kind)
  {
    if (C.ShowAllVoices) return;
    List<Beat> targets = CollectAllVoiceBeatsForBeatEffect();
    if (targets.Count == 0) return;
    ExecuteWithHistory("Set fermata", () =>
    {
      foreach (Beat b in targets) b.Fermata = kind;
      _doc.IsModified = true;
      C.NotifyChanged();
    });
  }

  public void ToggleFermata()
  {
    FermataKind current = CurrentBeatFermata();
    // Any fermata present, of any kind, makes the toggle clear all targets; otherwise they receive
    // the Normal kind.
    SetFermata(current == FermataKind.None
        ? FermataKind.Normal
        : FermataKind.None);
  }

  /// Returns null unless the Other voice is selected, and null when a
  /// selection holds mixed stem directions.
  public StemDirection? CurrentBeatStemDirection()
  {
    if (C.CurrentVoice != Voice.Other) return null;
    if (Track is not { } track ||
        C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count)
      return null;
    BeatStringRange? range = GetEffectiveRange();
    if (range is { } r)
    {
      List<Beat> targets = CollectBeatsInRange(r);
      if (targets.Count == 0) return null;
      // The first target is the reference; a single beat that differs makes the answer null.
      StemDirection first = targets[0].Stem;
      return targets.All(b => b.Stem == first) ? first : null;
    }
    // Without a range, the current voice's beat at the cursor is read directly.
    List<Beat> beats = CurrentBeats(track.Measures[C.MeasureIndex]);
    int idx = RealBeatIndex();
    if (idx < 0) return null;
    return beats[idx].Stem;
  }

  /// Stem direction only applies to the Other voice; the command is a
  /// no-op for the other voices.
  public void SetStemDirection(StemDirection dir)
  {
    if (C.ShowAllVoices) return;
    // Stem direction is written only on the Other voice, so the command returns before any history
    // entry when another voice is selected.
    if (C.CurrentVoice != Voice.Other) return;
    ExecuteWithHistory("Set stem direction", () =>
    {
      BeatStringRange? range = GetEffectiveRange();
      if (range is { } r)
      {
        List<Beat> targets = CollectBeatsInRange(r);
        if (targets.Count == 0) return;
        // Every beat the range yields is set; they are not filtered by voice here.
        foreach (Beat b in targets) b.Stem = dir;
        _doc.IsModified = true;
        C.NotifyChanged();
        return;
      }
      if (Track is not { } track ||
          C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count)
        return;
      List<Beat> beats = CurrentBeats(track.Measures[C.MeasureIndex]);
      int idx = RealBeatIndex();
      if (idx < 0) return;
      beats[idx].Stem = dir;
      _doc.IsModified = true;
      C.NotifyChanged();
    });
  }

  public HairpinKind CurrentBeatHairpinStart()
  {
    List<Beat> beats = CollectAllVoiceBeatsForBeatEffect();
    foreach (Beat b in beats)
    {
      // The first non-None hairpin in gathering order wins; later beats are not compared.
      if (b.HairpinStart != HairpinKind.None) return b.HairpinStart;
    }
    return HairpinKind.None;
  }

  public void SetDynamics(DynamicsKind kind)
  {
    if (C.ShowAllVoices) return;
    ExecuteWithHistory($"Set dynamics {kind}", () =>
    {
      Beat? target = ResolveTargetBeatForDynamics();
      if (target is null) return;
      // Setting the kind a beat already has removes it, so the same command both applies and
      // clears.
      target.Dynamics = target.Dynamics == kind ? null : kind;
      _doc.IsModified = true;
      C.NotifyChanged();
    });
  }

  public void ClearDynamics()
  {
    if (C.ShowAllVoices) return;
    ExecuteWithHistory("Clear dynamics", () =>
    {
      Beat? target = ResolveTargetBeatForDynamics();
      if (target is null) return;
      target.Dynamics = null;
      _doc.IsModified = true;
      C.NotifyChanged();
    });
  }

  public DynamicsKind? CurrentBeatDynamics()
  {
    if (C.ShowAllVoices) return null;
    // Shows only a marking on the target beat itself; the inherited value comes from
    // EffectiveDynamicsAtCursor.
    return ResolveTargetBeatForDynamics()?.Dynamics;
  }

  public DynamicsKind? EffectiveDynamicsAtCursor()
  {
    if (Track is not { } track) return null;
    // The measure index is clamped to the last measure, and a negative beat index is treated as
    // zero, so the walk still runs at the edges.
    int mi = System.Math.Min(C.MeasureIndex, track.Measures.Count - 1);
    if (mi < 0) return null;
    Rational cursorStart = Rational.Zero;
    var cursorBeats = CurrentBeats(track.Measures[mi]);
    int upTo = System.Math.Min(System.Math.Max(0, RealBeatIndex()), cursorBeats.Count);
    // cursorStart is the start time of the cursor's beat in the current voice. With quarter notes
    // and beat index 2, it is 1/2.
    for (int i = 0; i < upTo; i++) cursorStart += cursorBeats[i].Duration.Length();
    DynamicsKind? effective = null;
    for (int m = 0; m <= mi; m++)
    {
      // Voices are scanned one after another in each measure, so a marking in a later voice
      // overrides an earlier voice's marking in the same measure, whatever their times.
      foreach (Voice v in new[] { Voice.Melody, Voice.Bass, Voice.Other })
      {
        var beats = track.Measures[m].GetBeats(v);
        Rational t = Rational.Zero;
        for (int bi = 0; bi < beats.Count; bi++)
        {
          // In the cursor measure, beats starting at or before cursorStart count, so a marking on
          // the cursor's own beat applies.
          if (m == mi && t > cursorStart) break;
          if (beats[bi].Dynamics is { } d) effective = d;
          t += beats[bi].Duration.Length();
        }
      }
    }
    return effective;
  }

  private Beat? ResolveTargetBeatForDynamics()
  {
    if (Track is not { } track
        || C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count)
      return null;
    BeatStringRange? range = GetEffectiveRange();
    if (range is { } r)
    {
      List<Beat> targets = CollectBeatsInRange(r);
      // With a range, only the first beat the range yields receives the dynamics.
      return targets.Count > 0 ? targets[0] : null;
    }
    List<Beat> beats = CurrentBeats(track.Measures[C.MeasureIndex]);
    int idx = RealBeatIndex();
    // The index is bounds-checked here, so a cursor past the last beat gives null instead of a
    // beat.
    return idx >= 0 && idx < beats.Count ? beats[idx] : null;
  }
}
