using System;
using System.Collections.Generic;
using System.Linq;
using GuitarTabBuilder.App.Diagnostics;
using GuitarTabBuilder.App.Documents;
using GuitarTabBuilder.App.Rendering;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App.Editing;

public sealed partial class NoteEditor
{
    private readonly ScoreDocument _doc;

    public NoteEditor(ScoreDocument doc)
    {
        _doc = doc;
        // Resetear el flag de double-digit cuando el usuario mueve el cursor
        // a una posición diferente. El subscriber se engancha una sola vez
        // durante la construcción del editor (el documento vive ese ciclo).
        _doc.Cursor.Changed += OnCursorChanged;
    }

    private (int Measure, int Beat, int String, Voice Voice)? _lastFretInputAt;

    private void OnCursorChanged()
    {
        // Nothing is pending, so there is no need to build the location tuple.
        if (_lastFretInputAt is null) return;
        var current = (C.MeasureIndex, C.BeatIndex, C.StringIndex, C.CurrentVoice);
        // Keeps the pending two-digit state only while the cursor stays on the exact cell where
        // the last digit was entered.
        if (_lastFretInputAt.Value != current) _lastFretInputAt = null;
    }

    private Score Score => _doc.Score;
    private EditorCursor C => _doc.Cursor;
    private Track? Track => Score.Tracks.Count > 0 ? Score.Tracks[0] : null;

    private List<Beat> CurrentBeats(Measure m) => m.GetBeats(C.CurrentVoice);

    /// <summary>
    /// Time signature vigente en el comp indicado, teniendo en cuenta los
    /// cambios guardados en la pista. Con un track vacío vuelve al
    /// <see cref="Score.TimeSignature"/> global.
    /// </summary>
    private TimeSignature EffectiveTs(int measureIndex)
    {
        var track = Track;
        return track is null
            ? Score.TimeSignature
            : track.EffectiveTimeSignatureAt(Score.TimeSignature, measureIndex);
    }

    /// <summary>
    /// El slot del cursor resuelto contra la lista <em>real</em> de beats
    /// (sin contar los slots virtuales para Enter/Espacio). -1 si el
    /// cursor está en un slot virtual puro -- no hay beat real fisico.
    /// </summary>
    private int RealBeatIndex()
        => LayoutHelpers.SlotToBeatIndex(Track, C.MeasureIndex, C.CurrentVoice, EffectiveTs(C.MeasureIndex), C.BeatIndex);

    public void MoveCursorString(int delta)
    {
        C.Set(stringIndex: C.StringIndex + delta);
    }

    public void MoveCursorBeat(int delta)
    {
        // Navega por tiempo, no por lista de beats, para que los huecos
        // entre beats y silencios de duraciones distintas dentro del mismo
        // comp sean alcanzables:
        //  - Derecha: pasa al siguiente instante del comp; al llegar al final
        //    salta al primer tiempo del comp siguiente (creándolo si falta).
        //  - Izquierda: retrocede al beat anterior; desde el primero salta al
        //    último instante relevante del comp anterior.
        if (C.ShowAllVoices)
        {
            // With all voices shown, movement is whole measures only. There is no per-voice slot
            // resolution here.
            ExecuteWithHistory("Cursor → " + (delta > 0 ? "next" : "prev"), () =>
            {
                var track = Track;
                if (track is null) return;
                int next = C.MeasureIndex + delta;
                // Moving left from measure 0 stays on measure 0.
                if (next < 0) next = 0;
                // A loop rather than a single Add, so the target index always exists even if the
                // cursor was already past the end.
                while (next >= track.Measures.Count)
                {
                    track.Measures.Add(new Measure());
                    _doc.IsModified = true;
                }
                C.Set(measureIndex: next, beatIndex: 0);
            });
            return;
        }
        ExecuteWithHistory("Cursor → " + (delta > 0 ? "next" : "prev"), () =>
        {
            var track = Track;
            if (track is null) return;

            // El beat bajo el cursor, resuelto contra la lista real. Determina
            // cuánto avanzar: hasta DESPUÉS de su fin (derecha) o hasta el
            // comienzo del beat anterior (izquierda).
            Beat? curBeat = null;
            if (C.MeasureIndex < track.Measures.Count)
            {
                var measure = track.Measures[C.MeasureIndex];
                int realIdx = RealBeatIndex();
                // realIdx is -1 on a purely virtual slot, so curBeat stays null and the gap branch
                // below handles it.
                if (realIdx >= 0) curBeat = CurrentBeats(measure)[realIdx];
            }
            if (curBeat is not null && C.MeasureIndex < track.Measures.Count)
            {
                var measure = track.Measures[C.MeasureIndex];
                var ts = EffectiveTs(C.MeasureIndex);
                var beats = CurrentBeats(measure);
                int realIdx = RealBeatIndex();

                if (delta > 0)
                {
                    // Si al final del beat bajo el cursor no hay slot en el
                    // compás, se salta directamente al comp siguiente.
                    var beat_end = Rational.Zero;
                    // The sum includes the beat under the cursor, so it gives the time just after
                    // that beat ends. With beats of 1/4 and 1/8 and the cursor on index 1, the end
                    // is 3/8. If no slot sits exactly at that time, the cursor goes to the next
                    // measure.
                    for (int i = 0; i <= realIdx; i++) beat_end += beats[i].Duration.Length();
                    if (TrySetCursorAtTime(track, C.MeasureIndex, beat_end, curBeat, ts)) return;

                    int target = C.MeasureIndex + 1;
                    while (target >= track.Measures.Count)
                    {
                        track.Measures.Add(new Measure());
                        _doc.IsModified = true;
                    }
                    C.Set(measureIndex: target, beatIndex: 0);
                    return;
                }
                else
                {
                    // Izquierda: tiempo en el que empieza el beat anterior al
                    // del cursor. Desde el primer beat salta al compás
                    // anterior directamente en su último tiempo relevante.
                    if (realIdx > 0)
                    {
                        var beat_start = Rational.Zero;
                        // The sum stops one beat early, so it gives the start of the previous
                        // beat, not the current one. With beats of 1/4, 1/8 and 1/8 and the cursor
                        // on index 2, the start is 1/4 + 1/8 = 3/8.
                        for (int i = 0; i < realIdx - 1; i++) beat_start += beats[i].Duration.Length();
                        if (TrySetCursorAtTime(track, C.MeasureIndex, beat_start, curBeat, ts)) return;
                    }
                    else if (C.MeasureIndex > 0)
                    {
                        int prev = C.MeasureIndex - 1;
                        var prevBeats = CurrentBeats(track.Measures[prev]);
                        var prevTs = EffectiveTs(prev);
                        // If the previous measure still has free time, the target is the end of
                        // its content. If it is full, the target is the start of its last beat.
                        // This keeps the cursor on a reachable slot.
                        var prevLast = LastRelevantTime(prevBeats, prevTs.Capacity());
                        if (TrySetCursorAtTime(track, prev, prevLast, null, prevTs)) return;
                        // Último recurso: último slot del comp anterior.
                        var prevTimes = LayoutHelpers.ComputeSlotTimePositions(track, prev, prevTs);
                        // Used when no slot matches the computed time. Math.Max covers a measure
                        // with no slots.
                        C.Set(measureIndex: prev, beatIndex: Math.Max(0, prevTimes.Length - 1));
                        return;
                    }
                }
            }
            if (curBeat is null && C.MeasureIndex < track.Measures.Count)
            {
                // Hueco sin beat declarado: buscar primero un slot dentro del
                // compás. Solo si ya no hay nada que atravesar se salta al
                // compás siguiente/anterior.
                var measure = track.Measures[C.MeasureIndex];
                var ts = EffectiveTs(C.MeasureIndex);
                var beats = CurrentBeats(measure);
                var pos = LayoutHelpers.CursorTimeAt(track, C.MeasureIndex, ts, C.BeatIndex);

                if (delta > 0)
                {
                    var t = Rational.Zero;
                    foreach (var b in beats)
                    {
                        // Finds the first beat start strictly after the gap's time. Only one
                        // attempt is made. If that start has no slot, the loop stops and the
                        // cursor goes to the next measure.
                        if (t > pos)
                        {
                            if (TrySetCursorAtTime(track, C.MeasureIndex, t, null, ts)) return;
                            break;
                        }
                        t += b.Duration.Length();
                    }
                    int next = C.MeasureIndex + 1;
                    while (next >= track.Measures.Count) { track.Measures.Add(new Measure()); _doc.IsModified = true; }
                    C.Set(measureIndex: next, beatIndex: 0);
                    InheritDurationFromPrecedingBeatIfVirtualSlot();
                }
                else
                {
                    // El slot anterior al tiempo del hueco; si no lo hay,
                    // cae en el último beat del compás de la izquierda.
                    var tStart = Rational.Zero;
                    Rational? target = null;
                    foreach (var b in beats)
                    {
                        // Tracks the last beat start before the gap. A beat starting exactly at
                        // the gap's time is not counted, so the cursor always moves left.
                        if (tStart >= pos) break;
                        target = tStart;
                        tStart += b.Duration.Length();
                    }
                    if (target is { } tgt && TrySetCursorAtTime(track, C.MeasureIndex, tgt, null, ts)) return;
                    if (C.MeasureIndex > 0)
                    {
                        int prev = C.MeasureIndex - 1;
                        var prevBeats = CurrentBeats(track.Measures[prev]);
                        if (prevBeats.Count > 0)
                        {
                            var t = Rational.Zero;
                            Rational lastStart = Rational.Zero;
                            // After the loop, lastStart is the start time of the final beat in the
                            // previous measure.
                            foreach (var b in prevBeats) { lastStart = t; t += b.Duration.Length(); }
                            var prevTs = EffectiveTs(prev);
                            if (TrySetCursorAtTime(track, prev, lastStart, null, prevTs)) return;
                        }
                        // Used when the previous measure has no beats, or its last beat start has
                        // no slot.
                        C.Set(measureIndex: prev, beatIndex: 0);
                        InheritDurationFromPrecedingBeatIfVirtualSlot();
                    }
                }
                return;
            }
            // Fallback, slot-based stepping for when the cursor's measure does not exist yet. A
            // negative index borrows slots from earlier measures. An index past the end spills
            // into later measures, and missing measures are appended so the loop always finds a
            // bound.
            int ti = C.MeasureIndex, bi = C.BeatIndex + delta;
            while (bi < 0 && ti > 0)
            {
                ti--;
                bi += VoiceBeatBoundFor(track, ti);
            }
            // At measure 0 the cursor cannot go further left, so it clamps to the first slot.
            if (bi < 0) bi = 0;
            while (true)
            {
                int bound = VoiceBeatBoundFor(track, ti);
                if (bi < bound) break;
                // Appending before subtracting ensures VoiceBeatBoundFor has a measure to read on
                // the next pass.
                if (ti + 1 >= track.Measures.Count)
                {
                    track.Measures.Add(new Measure());
                    _doc.IsModified = true;
                }
                bi -= bound;
                ti++;
            }
            C.Set(measureIndex: ti, beatIndex: bi);
            InheritDurationFromPrecedingBeatIfVirtualSlot();
        });
    }

    private int VoiceBeatBoundFor(Track track, int measureIdx)
        => LayoutHelpers.VoiceBeatBound(track, measureIdx, C.CurrentVoice, EffectiveTs(measureIdx));

    /// <summary>
    /// Sitúa el cursor en el slot del comp cuyo tiempo es <paramref name="time"/>
    /// y deja activa su duración. Si no hay slot exacto devuelve false y no
    /// mueve nada.
    /// </summary>
    private bool TrySetCursorAtTime(Track track, int measureIdx, Rational time, Beat? fromBeat, TimeSignature ts)
    {
        var times = LayoutHelpers.ComputeSlotTimePositions(track, measureIdx, ts);
        for (int i = 0; i < times.Length; i++)
        {
            // Exact Rational equality: a slot must start at precisely this time, and the nearest
            // slot is not accepted.
            if (times[i] == time)
            {
                C.Set(measureIndex: measureIdx, beatIndex: i);
                // Landing on a virtual slot picks up the duration of the beat before it, so the
                // next entry gets a matching length.
                InheritDurationFromPrecedingBeatIfVirtualSlot();
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Refresca la duración activa
    /// <see cref="EditorCursor.CurrentDuration"/> con la del beat real que
    /// precede al cursor en el compás cuando el cursor está parado en un
    /// slot virtual (sin beat real todavía).
    /// </summary>
    public void InheritDurationFromPrecedingBeatIfVirtualSlot()
    {
        var track = Track;
        if (track is null) return;
        if (C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count) return;
        var voice = C.CurrentVoice;
        var ts = EffectiveTs(C.MeasureIndex);
        // Returns early on a real beat, so the active duration only follows the preceding beat on
        // virtual slots.
        if (LayoutHelpers.SlotToBeatIndex(track, C.MeasureIndex, voice, ts, C.BeatIndex) >= 0)
            return;
        var times = LayoutHelpers.ComputeSlotTimePositions(track, C.MeasureIndex, ts);
        if (C.BeatIndex < 0 || C.BeatIndex >= times.Length) return;
        var virtualTime = times[C.BeatIndex];
        Beat? preceding = null;
        var acc = Rational.Zero;
        var realBeats = track.Measures[C.MeasureIndex].GetBeats(voice);
        foreach (var b in realBeats)
        {
            // The preceding beat is the last real beat that starts before the virtual slot's time.
            if (acc >= virtualTime) break;
            preceding = b;
            acc += b.Duration.Length();
        }
        // If no real beat comes earlier, the active duration resets to a plain quarter with no
        // dots and no tuplet.
        var (newBase, newDots, newTuplet) = preceding is null
            ? (DurationBase.Quarter, 0, (Tuplet?)null)
            : (preceding.Duration.Base, preceding.Duration.Dots, preceding.Duration.Tuplet);
        // Skips NotifyChanged when nothing changed, so cursor moves don't cause extra redraws.
        if (C.CurrentDuration == newBase
            && C.CurrentDots == newDots
            && C.CurrentTuplet == newTuplet)
            return;
        C.CurrentDuration = newBase;
        C.CurrentDots = newDots;
        C.CurrentTuplet = newTuplet;
        // El subsistema CurrentDuration es local a la UI -- no es algo que
        // el doc rastree como dirty. Disparar el evento manualmente asegura
        // que el preview (que se redibuja en cada NotifyChanged) refleje
        // el cambio sin necesidad de que el caller llame a NotifyChanged.
        C.NotifyChanged();
    }

    /// <summary>
    /// Último tiempo relevante del compás: el final del contenido real si
    /// aún queda hueco hasta <paramref name="capacity"/>, o el inicio del
    /// último beat si el compás está lleno.
    /// </summary>
    private static Rational LastRelevantTime(List<Beat> beats, Rational capacity)
    {
        Rational acc = Rational.Zero, last = Rational.Zero;
        foreach (var b in beats)
        {
            last = acc;
            acc += b.Duration.Length();
        }
        // A full measure returns the start of its last beat. If the content stops short of
        // capacity, it returns the end of the content. An empty measure gives zero.
        return acc < capacity ? acc : last;
    }

    public void InputFretDigit(int digit)
    {
        // Fret entry is disabled when all voices are shown, because the target voice would be
        // ambiguous.
        if (C.ShowAllVoices) return;
        var currentLoc = (C.MeasureIndex, C.BeatIndex, C.StringIndex, C.CurrentVoice);
        // Compares the full location tuple. Any cursor move clears _lastFretInputAt through
        // OnCursorChanged, so a second digit only joins the first when the cursor has not moved.
        bool isContinuedFromPrev = _lastFretInputAt is { } prevLoc && prevLoc == currentLoc;
        Action action = isContinuedFromPrev
            ? () =>
            {
                var track = Track;
                if (track is null) return;
                EnsureMeasureExists(track, C.MeasureIndex);
                var m = track.Measures[C.MeasureIndex];
                var beats = CurrentBeats(m);
                // Entering a fret on a virtual slot creates the real beat first, so the note has a
                // beat to belong to.
                var b = EnsureBeat(beats, C.BeatIndex);
                var n = b.Notes.FirstOrDefault(n => n.StringIndex == C.StringIndex);
                if (n is null)
                {
                    b.Notes.Add(new Note
                    {
                        StringIndex = C.StringIndex,
                        Fret = digit,
                    });
                    // A rest that gets a note stops being a rest.
                    if (b.IsRest) b.IsRest = false;
                    _lastFretInputAt = currentLoc;
                }
                else
                {
                    // Two-digit entry: the fret already on this string is treated as the tens
                    // digit. For example, 1 then 2 gives 12, but 2 then 5 gives 25, which is over
                    // 24, so the fret restarts as 5. This path is only taken when the previous
                    // digit went to the same measure, beat, string and voice.
                    int combined = n.Fret * 10 + digit;
                    if (combined <= MusicConstants.MaxFret) n.Fret = combined;
                    else n.Fret = digit;
                        // Changing the fret may make an existing harmonic invalid, so it is
                        // checked against the new fret.
                        EnforceHarmonicValidityAfterFretChange(n);
                    _lastFretInputAt = currentLoc;
                }
                // Runs after every fret change so that connections and tie chains stay consistent
                // with the new pitch.
                Score.SanitizeOrphanForwardConnections();
                Score.SanitizeTieChainEffects();
                _doc.IsModified = true;
                C.NotifyChanged();
            }
            : () =>
            {
                var track = Track;
                if (track is null) return;
                EnsureMeasureExists(track, C.MeasureIndex);
                var m = track.Measures[C.MeasureIndex];
                var beats = CurrentBeats(m);
                var b = EnsureBeat(beats, C.BeatIndex);
                var n = b.Notes.FirstOrDefault(n => n.StringIndex == C.StringIndex);
                if (n is null)
                {
                    b.Notes.Add(new Note
                    {
                        StringIndex = C.StringIndex,
                        Fret = digit,
                    });
                    if (b.IsRest) b.IsRest = false;
                    _lastFretInputAt = currentLoc;
                }
                else
                {
                    // Not a continuation, so the digit replaces the old fret outright instead of
                    // being appended.
                    n.Fret = digit;
                        EnforceHarmonicValidityAfterFretChange(n);
                    _lastFretInputAt = currentLoc;
                }
                Score.SanitizeOrphanForwardConnections();
                Score.SanitizeTieChainEffects();
                _doc.IsModified = true;
                C.NotifyChanged();
            };
        ExecuteWithHistory($"Fret {digit}", action);
    }

    public void Backspace()
    {
        if (C.ShowAllVoices) return;
        ExecuteWithHistory("Delete note", () =>
        {
            var track = Track;
            if (track is null) return;
            if (C.MeasureIndex >= track.Measures.Count) return;
            var m = track.Measures[C.MeasureIndex];
            var beats = CurrentBeats(m);
            // Si el cursor está sobre un slot virtual (sin beat todavía) la
            // tecla no hace nada -- el slot es solo posicional, sin contenido.
            int realIdx = RealBeatIndex();
            // A virtual slot has no beat to delete from.
            if (realIdx < 0) return;
            var existing = beats[realIdx];
            var n = existing.Notes.FirstOrDefault(n => n.StringIndex == C.StringIndex);
            if (n is not null)
            {
                // Removing the last note turns the beat into a rest instead of dropping it, so the
                // timing is kept.
                existing.Notes.Remove(n);
                if (existing.Notes.Count == 0) existing.IsRest = true;
            }
            else if (existing.Notes.Count == 0)
            {
                beats.RemoveAt(realIdx);
                ClampCursorToValidSlotAfterBeatRemoval(track);
            }
            Score.SanitizeOrphanForwardConnections();
            Score.SanitizeTieChainEffects();
            _doc.IsModified = true;
            C.NotifyChanged();
        });
    }


    /// <summary>
    /// Tras borrar el beat bajo el cursor, si el índice queda fuera de los
    /// slots de la voz se clampea al último slot válido.
    /// </summary>
    private void ClampCursorToValidSlotAfterBeatRemoval(Track track)
    {
        var ts = EffectiveTs(C.MeasureIndex);
        int realCount = LayoutHelpers.VoiceBeatBound(track, C.MeasureIndex, C.CurrentVoice, ts);
        // Only clamps when the voice still has slots. An empty voice leaves the index unchanged.
        if (C.BeatIndex >= realCount && realCount > 0) C.BeatIndex = realCount - 1;
    }

    public void SetDuration(DurationBase d)
    {
        if (C.ShowAllVoices) return;
        Log.Write($"NoteEditor.SetDuration({d}) cursor=(m={C.MeasureIndex},b={C.BeatIndex},s={C.StringIndex},v={C.CurrentVoice})");
        ExecuteWithHistory($"Duration {d}", () =>
        {
            // The active duration is updated even when there is no beat under the cursor, so the
            // next note entered uses it.
            C.CurrentDuration = d;
            var track = Track;
            if (track is null) { C.NotifyChanged(); return; }
            // En un slot virtual sin beat todavía solo cambia la duración
            // activa del cursor.
            if (C.MeasureIndex >= track.Measures.Count) { C.NotifyChanged(); return; }
            var m = track.Measures[C.MeasureIndex];
            var beats = CurrentBeats(m);
            int realIdx = RealBeatIndex();
            if (realIdx < 0) { C.NotifyChanged(); return; }
            var existing = beats[realIdx];
            // Only the base changes. Dots and tuplet on the beat are kept.
            existing.Duration = existing.Duration with { Base = d };
            _doc.IsModified = true;
            C.NotifyChanged();
        });
    }

    public void DurationShorter()
    {
        Log.Write($"NoteEditor.DurationShorter (current={EffectiveCurrentDuration()})");
        // Assumes the DurationBase values are consecutive from 0 and run from longest to shortest.
        // The +1 step clamps at the shortest value.
        int maxIdx = Enum.GetValues<DurationBase>().Length - 1;
        SetDuration((DurationBase)Math.Min((int)EffectiveCurrentDuration() + 1, maxIdx));
    }

    public void DurationLonger()
    {
        Log.Write($"NoteEditor.DurationLonger (current={EffectiveCurrentDuration()})");
        // Clamps at value 0, the longest duration.
        SetDuration((DurationBase)Math.Max((int)EffectiveCurrentDuration() - 1, 0));
    }

    /// <summary>
    /// Figura base del beat bajo el cursor (o la duración activa si no hay
    /// beat real) -- único eje que las teclas de acortar/alargar deben
    /// tocar. NUNCA incluye los puntillos (`Dots`), que son un eje PARALELO
    /// (la tecla `.` los conmuta aparte vía <see cref="ToggleDots"/>).
    /// </summary>
    private DurationBase EffectiveCurrentDuration()
    {
        var track = Track;
        if (track is not null && C.MeasureIndex < track.Measures.Count)
        {
            var beats = CurrentBeats(track.Measures[C.MeasureIndex]);
            int realIdx = RealBeatIndex();
            if (realIdx >= 0) return beats[realIdx].Duration.Base;
        }
        return C.CurrentDuration;
    }

    public void ToggleDots()
    {
        if (C.ShowAllVoices) return;
        ExecuteWithHistory("Toggle dot", () =>
        {
            var track = Track;
            if (track is null) return;
            if (C.MeasureIndex >= track.Measures.Count) return;
            var m = track.Measures[C.MeasureIndex];
            var beats = CurrentBeats(m);
            int realIdx = RealBeatIndex();
            if (realIdx < 0) return;
            var existing = beats[realIdx];
            // Toggles between one dot and none. A beat with two dots becomes single-dotted, not
            // undotted.
            int newDots = existing.Duration.Dots == MusicConstants.SingleDot ? 0 : MusicConstants.SingleDot;
            existing.Duration = existing.Duration with { Dots = newDots };
            // Keeps the cursor's active dots in step, so the next new beat matches.
            C.CurrentDots = newDots;
            _doc.IsModified = true;
            C.NotifyChanged();
        });
    }

    public void ToggleDoubleDot()
    {
        if (C.ShowAllVoices) return;
        ExecuteWithHistory("Toggle double dot", () =>
        {
            var track = Track;
            if (track is null) return;
            if (C.MeasureIndex >= track.Measures.Count) return;
            var m = track.Measures[C.MeasureIndex];
            var beats = CurrentBeats(m);
            int realIdx = RealBeatIndex();
            if (realIdx < 0) return;
            var existing = beats[realIdx];
            // Toggles between two dots and none. A single-dotted beat becomes double-dotted.
            int newDots = existing.Duration.Dots == MusicConstants.DoubleDot ? 0 : MusicConstants.DoubleDot;
            existing.Duration = existing.Duration with { Dots = newDots };
            C.CurrentDots = newDots;
            _doc.IsModified = true;
            C.NotifyChanged();
        });
    }


    /// <summary>
    /// Indica si el tipo de tuplet <paramref name="tuplet"/> es aplicable al
    /// rango efectivo de selección actual: el número de beats del rango
    /// debe ser múltiplo exacto de las notas del grupo, para no etiquetar
    /// grupos incompletos.
    /// </summary>
    public bool IsTupletEnabledForCurrentSelection(Tuplet tuplet)
    {
        if (C.ShowAllVoices) return false;
        var range = GetEffectiveRange();
        // With no selection, any tuplet type is allowed, since it applies to one beat or the
        // active duration.
        if (range is not { } r) return true; // sin selección -> cualquier tipo aplicable
        var beats = CollectBeatsInRange(r);
        if (beats.Count == 0) return false;
        // Si el rango deja un remanente que no forma un grupo íntegro se
        // deshabilita el botón.
        return beats.Count % tuplet.ActualCount == 0;
    }

    public void ToggleTuplet(Tuplet tuplet)
    {
        if (C.ShowAllVoices) return;
        ExecuteWithHistory("Toggle tuplet", () =>
        {
            var range = GetEffectiveRange();
            if (range is { } r)
            {
                var beats = CollectBeatsInRange(r);
                if (beats.Count == 0) return;
                // Removes the tuplet only if every beat in the range already has this type. A
                // mixed range is set to this type on all beats.
                Tuplet? target = beats.All(b => b.Duration.Tuplet == tuplet)
                    ? null : (Tuplet?)tuplet;
                foreach (var b in beats) b.Duration = b.Duration with { Tuplet = target };
                C.CurrentTuplet = target;
                _doc.IsModified = true;
                C.NotifyChanged();
            }
            else
            {
                // Sin selección: aplica al beat bajo el cursor (o a la duración
                // activa si el cursor está en un slot virtual sin beat real).
                var track = Track;
                Beat? beat = null;
                if (track is not null && C.MeasureIndex < track.Measures.Count)
                {
                    var beats = CurrentBeats(track.Measures[C.MeasureIndex]);
                    int realIdx = RealBeatIndex();
                    if (realIdx >= 0) beat = beats[realIdx];
                }
                Tuplet? current = beat is not null
                    ? beat.Duration.Tuplet
                    : C.CurrentTuplet;
                // Pressing the same tuplet again clears it. A different tuplet replaces the old
                // one.
                Tuplet? target = current == tuplet ? null : (Tuplet?)tuplet;
                C.CurrentTuplet = target;
                // On a virtual slot only the cursor's active tuplet changes, so the document is
                // not marked modified.
                if (beat is not null)
                {
                    beat.Duration = beat.Duration with { Tuplet = target };
                    _doc.IsModified = true;
                }
                C.NotifyChanged();
            }
        });
    }


    private void ToggleNoteEffect(string description, Action<NoteEffects> mutate)
    {
        if (C.ShowAllVoices) return;
        ExecuteWithHistory(description, () =>
        {
            // Effects attach to the note before the cursor on the same string, since connections
            // such as ties and slides start from the earlier note.
            var note = FindPrevNoteOnSameString();
            if (note is null) return;
            mutate(note.Effects);
            _doc.IsModified = true;
            C.NotifyChanged();
        });
    }

    private Note? FindPrevNoteOnSameString()
    {
        var track = Track;
        if (track is null || C.MeasureIndex < 0 || C.MeasureIndex >= track.Measures.Count) return null;
        var currentBeatIdx = RealBeatIndex();
        var cur = CurrentBeats(track.Measures[C.MeasureIndex]);
        if (currentBeatIdx >= 1)
            return cur[currentBeatIdx - 1].Notes.FirstOrDefault(n => n.StringIndex == C.StringIndex);
        // On a virtual slot, the previous note is on the last real beat of this measure.
        if (currentBeatIdx < 0 && cur.Count > 0)
            // cursor en slot virtual: el "anterior" es el último beat real del compás.
            return cur[cur.Count - 1].Notes.FirstOrDefault(n => n.StringIndex == C.StringIndex);
        // From the first real beat, the search goes to the last beat of the previous measure.
        // Measure 0 has nothing before it.
        if (C.MeasureIndex == 0) return null;
        var prev = CurrentBeats(track.Measures[C.MeasureIndex - 1]);
        if (prev.Count == 0) return null;
        return prev[prev.Count - 1].Notes.FirstOrDefault(n => n.StringIndex == C.StringIndex);
    }

    private static void ClearAllConnectionEffects(NoteEffects e)
    {
        e.Tie = false;
        e.HammerOn = false;
        e.PullOff = false;
        e.Slide = SlideType.None;
    }
}
