/*
 * Plays a short audible preview of the note under the editing cursor and routes command
 * identifiers from menus, toolbars and keys to their handlers in this window.
 * PreviewCurrentNoteCore turns the cursor's slot into a beat of the first track, works out the
 * note's sounding MIDI pitch, and chooses one of three sound paths based on the dead-note flag and
 * what the current sound font profile offers. TryExecuteCommand runs three stages in order: a
 * scope check against the presence of an editor, a block on score-editing commands while the All
 * Voices view is on, and then a switch that calls the matching handler. It returns true when it
 * consumes a command, including a blocked one, and false when the command is not handled. The
 * shared state it reads and writes is _document, _editor and _playbackVoiceFollowMode.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;
using GuitarTabBuilder.Core.Playback;
using GuitarTabBuilder.App.Documents;
using GuitarTabBuilder.App.Editing;
using GuitarTabBuilder.App.Rendering;
using GuitarTabBuilder.App.Input;
using WpfDataFormats = System.Windows.DataFormats;

namespace GuitarTabBuilder.App
{
    public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
	{
        // ─── Note Preview ──────────────────────────────────────────────────────
        // Plays the note under the cursor so the user can hear the sound
        // without starting playback.
        private void PreviewCurrentNoteCore()
        {
            // Both are needed: the document supplies the cursor and score, and the editor converts
            // a slot to a time position on the dead-note drum path. Without either, the preview
            // returns silently.
            if (_document == null || _editor == null) return;
            var cursor = _document.Cursor;
            // Only the first track is previewed. A score with no tracks plays nothing.
            var track = _document.Score.Tracks.FirstOrDefault();
            if (track == null) return;
            // A measure index at or past Count would index out of range below, so the preview
            // stops here instead.
            if (cursor.MeasureIndex >= track.Measures.Count) return;
            // The signature in effect at the cursor's measure combines any per-measure change with
            // the score default. The slot-to-beat mapping below needs it.
            var sig = track.EffectiveTimeSignatureAt(
                _document.Score.TimeSignature, cursor.MeasureIndex);
            // The cursor's BeatIndex is treated as a slot position, not as a list index. This call
            // maps it to an index into the voice's beat list, and a negative result means no beat
            // starts at that slot.
            int beatIdx = LayoutHelpers.SlotToBeatIndex(track,
                cursor.MeasureIndex, cursor.CurrentVoice, sig, cursor.BeatIndex);
            if (beatIdx < 0) return;
            // Beats come from the cursor's current voice. The mapped index is still checked
            // against Count before it is used.
            var beats = track.Measures[cursor.MeasureIndex].GetBeats(cursor.CurrentVoice);
            if (beatIdx >= beats.Count) return;
            var beat = beats[beatIdx];

            // Only the note on the cursor's string is previewed. If that string has no note in the
            // beat, nothing plays.
            var note = beat.Notes.FirstOrDefault(n => n.StringIndex == cursor.StringIndex);
            if (note == null) return;

            // The pitch takes harmonic type, harmonic touch fret, track tuning and capo into
            // account. The drum path ignores it, but both other paths use it.
            int midi = PitchConverter.ToSoundingMidi(
                note.StringIndex, note.Fret, note.Effects.Harmonic,
                note.Effects.HarmonicTouchFret, track.Tuning, track.CapoFret);
            // Each voice has its own channel. Bass and Other get their own channels, and every
            // other voice falls to the melody channel.
            int channel = cursor.CurrentVoice switch
            {
                Voice.Bass => PlaybackConstants.ChannelBass,
                Voice.Other => PlaybackConstants.ChannelOther,
                _ => PlaybackConstants.ChannelMelody
            };

            // The program number comes from the active sound font's profile. A track with no
            // timbre set is treated as Steel.
            var profile = SoundFontProfile.For(_currentSoundFont);
            int program = profile.ProgramFor(track.Timbre ?? GuitarTimbre.Steel);
            // The dead-note velocity comes from the score's playback settings. All three branches
            // use it whenever the note is dead.
            int deadVel = _document.Score.PlaybackSettings.EffectDead;

            // The first branch applies when the font has a drum kit: a dead note is sounded as a
            // fixed percussion note rather than at its fretted pitch. Its length follows the
            // beat's duration at the tempo in effect at that slot.
            if (note.Effects.Dead && profile.HasDrumKit)
            {
                // The tempo can change inside a measure, so the slot's time position inside the
                // measure is looked up before the tempo is resolved.
                var pos = _editor.GetSlotTimePosition(cursor.MeasureIndex, cursor.BeatIndex);
                double bpm = track.EffectiveTempoAtSlot(
                    _document.Score.Tempo, cursor.MeasureIndex, pos);
                // Milliseconds per quarter note come from dividing one minute by the tempo. For
                // example, at 120 bpm a quarter lasts 60000 / 120 = 500 ms.
                double msPerQuarter = PlaybackConstants.MsPerMinute / bpm;
                // The length is a fraction of a whole note. Multiplying by quarters per whole
                // gives quarters, then milliseconds, then the gate ratio shortens the result
                // before rounding to an int. Example: a quarter note (1/4) times 4 quarters times
                // 500 ms gives 500 ms, then the dead gate ratio scales that down.
                int duration = (int)Math.Round(beat.Duration.Length().ToDouble() * PlaybackConstants.QuartersPerWhole * msPerQuarter * PlaybackConstants.GateRatioDead);
                // Percussion uses the drum channel with program 0 and the fixed dead-note drum
                // key, so the fret and string do not affect what is heard.
                EnsurePlaybackEngine().PreviewNote(PlaybackConstants.DrumChannel, 0, PlaybackConstants.DrumNoteDead, deadVel, duration);
            }
            else if (note.Effects.Dead && profile.DeadNoteProgram is int deadProg)
            {
                // The second branch applies when there is no drum kit but the profile names a
                // dead-note program. The fretted pitch is then sounded in layers across two
                // channel sets, with a fixed fallback gate instead of a tempo-based length.
                EnsurePlaybackEngine().PreviewNoteLayered(
                    PlaybackConstants.DeadNoteChannelsAll,
                    PlaybackConstants.DeadNoteChannelsBoosted,
                    deadProg, midi, deadVel, PlaybackConstants.GateMsDeadFallback);
            }
            else
            {
                // For an ordinary note both values stay null, so only dead and ghost notes pass
                // explicit velocity or length.
                int? velocity = null;
                int? duration = null;
                // A dead note reaches this point only when the font has neither a drum kit nor a
                // dead-note program. It then plays at its pitch on the voice channel, with the
                // dead velocity and the fallback gate.
                if (note.Effects.Dead)
                {
                    velocity = deadVel;
                    duration = PlaybackConstants.GateMsDeadFallback;
                }
                else if (note.Effects.Ghost)
                {
                    // A ghost note only changes the velocity, and its duration stays null. If a
                    // note is both dead and ghost, the dead check above wins.
                    velocity = PlaybackConstants.VelocityGhost;
                }

                // Normal and ghost notes, and dead notes with no special sound, all play on the
                // voice's channel with the timbre's program.
                EnsurePlaybackEngine().PreviewNote(channel, program, midi,
                    velocity, duration);
            }
        }

        // ─── Command dispatch ───────────────────────────────────────────────────
        private bool TryExecuteCommand(CommandId id, RoutedEventArgs e)
        {
            // Editing commands act on the note editor; without one they are
            // not handled here.
            var descriptor = CommandRegistry.Get(id);
            // An Editing-scope command with no editor returns false, so it is reported as not
            // handled rather than silently consumed.
            if (descriptor.Scope == CommandScope.Editing && _editor == null) return false;
            // "All Voices" is a passive review lens. Block score-editing
            // commands while it's active. Playback / cursor / view / markers
            // still work so the user can audition all voices and place markers.
            if ((_document?.Cursor.ShowAllVoices ?? false) && IsAllVoicesBlockedCommand(id))
                { return true; }
            // Blocked commands above return true, so they count as consumed while doing nothing.
            // Every case below also returns true after its handler runs, and calls written as
            // _editor! rely on the editor being present.
            switch (id)
            {
                // ── File ────────────────────────────────────────────────────────
                case CommandId.FileNew:              OnFileNew(this, e); return true;
                // File, Edit and View handlers are the window's own event handlers, called with
                // the window as sender and the original event args.
                case CommandId.FileOpen:             OnFileOpen(this, e); return true;
                case CommandId.FileSave:             OnFileSave(this, e); return true;
                case CommandId.FileSaveAs:           OnFileSaveAs(this, e); return true;
                case CommandId.FileClose:            OnFileClose(this, e); return true;
                case CommandId.FilePdfExport:        OnFilePdfExport(this, e); return true;
                case CommandId.FileScoreProperties:  OnScoreProperties(this, e); return true;
                case CommandId.FileSettings:         OnOpenSettings(this, e); return true;
                case CommandId.FileStylesheetExport: OnStylesheetExport(this, e); return true;
                case CommandId.FileStylesheetImport: OnStylesheetImport(this, e); return true;
                case CommandId.FileLyricMode:        OnToggleLyricMode(this, e); return true;
                case CommandId.FileKeyboardShortcuts:OnOpenKeyboardShortcuts(this, e); return true;
                case CommandId.FileExit:             OnFileExit(this, e); return true;

                // ── Edit ────────────────────────────────────────────────────────
                case CommandId.EditUndo:             OnEditUndo(this, e); return true;
                case CommandId.EditRedo:             OnEditRedo(this, e); return true;
                case CommandId.EditCut:              OnEditCut(this, e); return true;
                case CommandId.EditCopy:             OnEditCopy(this, e); return true;
                case CommandId.EditPaste:            OnEditPaste(this, e); return true;
                case CommandId.EditPasteInsert:      OnEditPasteInsert(this, e); return true;

                // ── View ────────────────────────────────────────────────────────
                case CommandId.ViewZoomIn:           OnZoomIn(this, e); return true;
                case CommandId.ViewZoomOut:          OnZoomOut(this, e); return true;
                case CommandId.ViewFitWindowWidth:   OnFitWindowWidth(this, e); return true;
                case CommandId.ViewFitPage:          OnFitPage(this, e); return true;
                case CommandId.ViewNextPage:         OnNextPage(this, e); return true;
                case CommandId.ViewPrevPage:         OnPrevPage(this, e); return true;

                // ── Insert ──────────────────────────────────────────────────────
                case CommandId.InsertBlankBeat:       OnEditInsertBlankBeat(this, e); return true;
                case CommandId.InsertToggleRest:      OnToggleRest(this, e); return true;
                case CommandId.InsertMeasureAfter:    OnMeasureInsertAfter(this, e); return true;
                case CommandId.InsertMeasureBefore:   OnMeasureInsertBefore(this, e); return true;
                case CommandId.InsertMeasureDelete:   OnMeasureDelete(this, e); return true;
                case CommandId.InsertMarkerRehearsal: OnMarkerRehearsal(this, e); return true;
                case CommandId.InsertMarkerSection:   OnMarkerSection(this, e); return true;
                case CommandId.InsertMarkerRepeatStart:
                    // Repeat start and end are toggled directly on the current measure, with no
                    // window handler in between. Neither appears in the All Voices block list, so
                    // they still work in that view.
                    _editor!.ToggleCurrentMeasureRepeatStart(); return true;
                case CommandId.InsertMarkerRepeatEnd:
                    _editor!.ToggleCurrentMeasureRepeatEnd(); return true;
                // These four open the marker toolbar's choice popups: their handlers act on the
                // clicked item's Tag.
                case CommandId.InsertMarkerVolta:     OnToolbarMarkerVolta(ToolbarMarkerVoltaButton, e); return true;
                // As with the volta case, the toolbar button is passed as sender so the handler
                // can open its popup from that button.
                case CommandId.InsertMarkerJump:      OnToolbarMarkerJump(ToolbarMarkerJumpButton, e); return true;
                case CommandId.InsertMarkerToCoda:    OnToolbarMarkerToCoda(ToolbarMarkerToCodaButton, e); return true;
                // The section-mark command opens its popup from the segno toolbar button.
                case CommandId.InsertMarkerSectionMark: OnToolbarMarkerSectionMark(ToolbarSegnoButton, e); return true;

                // ── Note: duration ─────────────────────────────────────────────
                case CommandId.NoteDurationWhole:     _editor!.SetDuration(DurationBase.Whole); return true;
                // The fixed-length cases set an exact base duration. The Shorter and Longer cases
                // below step relative to the current one.
                case CommandId.NoteDurationHalf:      _editor!.SetDuration(DurationBase.Half); return true;
                case CommandId.NoteDurationQuarter:   _editor!.SetDuration(DurationBase.Quarter); return true;
                case CommandId.NoteDurationEighth:    _editor!.SetDuration(DurationBase.Eighth); return true;
                case CommandId.NoteDurationSixteenth: _editor!.SetDuration(DurationBase.Sixteenth); return true;
                case CommandId.NoteDuration32nd:      _editor!.SetDuration(DurationBase.ThirtySecond); return true;
                case CommandId.NoteDuration64th:      _editor!.SetDuration(DurationBase.SixtyFourth); return true;
                case CommandId.NoteDurationShorter:   _editor!.DurationShorter(); return true;
                case CommandId.NoteDurationLonger:    _editor!.DurationLonger(); return true;
                // Each tuplet kind is toggled separately, so one command sets or clears only its
                // own kind.
                case CommandId.NoteToggleTriplet:     _editor!.ToggleTuplet(Tuplet.Triplet); return true;
                case CommandId.NoteToggleQuintuplet:  _editor!.ToggleTuplet(Tuplet.Quintuplet); return true;
                case CommandId.NoteToggleSextuplet:   _editor!.ToggleTuplet(Tuplet.Sextuplet); return true;
                case CommandId.NoteToggleSeptuplet:   _editor!.ToggleTuplet(Tuplet.Septuplet); return true;
                // Single dots and the double dot are toggled by separate commands.
                case CommandId.NoteToggleDots:        _editor!.ToggleDots(); return true;
                case CommandId.NoteToggleDoubleDot:   _editor!.ToggleDoubleDot(); return true;

                // ── Note: voice & fingering ─────────────────────────────────────
                case CommandId.NoteVoiceCycleNext:
                    // A manual voice change switches _playbackVoiceFollowMode off before the
                    // editor cycles. The argument 1 steps to the next voice and -1 to the previous
                    // one.
                    _playbackVoiceFollowMode = false;
                    _editor!.CycleVoice(1); return true;
                case CommandId.NoteVoiceCyclePrev:
                    _playbackVoiceFollowMode = false;
                    _editor!.CycleVoice(-1); return true;
                // Left-hand fingers use 0 to clear and 1 to 5 for the finger numbers.
                case CommandId.NoteLeftFingerClear:   _editor!.SetLeftFinger(0); return true;
                case CommandId.NoteLeftFinger1:       _editor!.SetLeftFinger(1); return true;
                case CommandId.NoteLeftFinger2:       _editor!.SetLeftFinger(2); return true;
                case CommandId.NoteLeftFinger3:       _editor!.SetLeftFinger(3); return true;
                case CommandId.NoteLeftFinger4:       _editor!.SetLeftFinger(4); return true;
                case CommandId.NoteLeftFinger5:       _editor!.SetLeftFinger(5); return true;
                case CommandId.NoteLeftFingerClearAll: _editor!.ClearAllLeftFingers(); return true;
                // Right-hand fingering uses the Fingering enum, where None clears the mark.
                case CommandId.NoteRightFingerClear:  _editor!.SetRightHandFinger(Fingering.None); return true;
                case CommandId.NoteRightFingerThumb:  _editor!.SetRightHandFinger(Fingering.Thumb); return true;
                case CommandId.NoteRightFingerIndex:  _editor!.SetRightHandFinger(Fingering.Index); return true;
                case CommandId.NoteRightFingerMiddle: _editor!.SetRightHandFinger(Fingering.Middle); return true;
                case CommandId.NoteRightFingerAnnular:_editor!.SetRightHandFinger(Fingering.Annular); return true;
                case CommandId.NoteRightFingerClearAll: _editor!.ClearAllRightHandFingers(); return true;

                // ── Effects ─────────────────────────────────────────────────────
                case CommandId.EffectTie:              _editor!.ToggleTie(); return true;
                case CommandId.EffectHammerPull:       _editor!.ToggleHammerPull(); return true;
                case CommandId.EffectSlur:             _editor!.ToggleSlur(); return true;
                case CommandId.EffectAccent:           _editor!.ToggleAccent(); return true;
                case CommandId.EffectStaccato:         _editor!.ToggleStaccato(); return true;
                // Harmonics go through helper methods instead of a direct editor toggle. The
                // natural harmonic has its own helper, while artificial and tap share one helper
                // keyed by HarmonicType.
                case CommandId.EffectNaturalHarmonic:  HandleNaturalHarmonic(); return true;
                case CommandId.EffectArtificialHarmonic: HandleTouchHarmonic(HarmonicType.Artificial); return true;
                case CommandId.EffectTapHarmonic:      HandleTouchHarmonic(HarmonicType.Tap); return true;
                case CommandId.EffectVibrato:          _editor!.ToggleVibrato(); return true;
                case CommandId.EffectSlide:            _editor!.ToggleShiftSlide(); return true;
                case CommandId.EffectSlideLegato:      _editor!.ToggleLegatoSlide(); return true;
                case CommandId.EffectSlideIn:          _editor!.CycleSlideIn(); return true;
                case CommandId.EffectSlideOut:         _editor!.CycleSlideOut(); return true;
                case CommandId.EffectTrill:            HandleTrill(); return true;
                case CommandId.EffectGrace:            HandleGraceNote(); return true;
                // Stroke, arpeggio and cutting each take a direction, so Down and Up are separate
                // commands on the same toggle method.
                case CommandId.EffectStrokeDown:       _editor!.ToggleStrokeDirection(StrokeDirection.Down); return true;
                case CommandId.EffectStrokeUp:         _editor!.ToggleStrokeDirection(StrokeDirection.Up); return true;
                case CommandId.EffectArpeggioDown:     _editor!.ToggleArpeggioDirection(ArpeggioDirection.Down); return true;
                case CommandId.EffectArpeggioUp:       _editor!.ToggleArpeggioDirection(ArpeggioDirection.Up); return true;
                case CommandId.EffectCuttingDown:      _editor!.ToggleCuttingDirection(CuttingDirection.Down); return true;
                case CommandId.EffectCuttingUp:        _editor!.ToggleCuttingDirection(CuttingDirection.Up); return true;
                // Stem direction is set, not toggled, so Auto, Up and Down each choose a fixed
                // state.
                case CommandId.EffectStemAuto:         _editor!.SetStemDirection(StemDirection.Auto); return true;
                case CommandId.EffectStemUp:           _editor!.SetStemDirection(StemDirection.Up); return true;
                case CommandId.EffectStemDown:         _editor!.SetStemDirection(StemDirection.Down); return true;
                case CommandId.EffectLetRing:          _editor!.ToggleLetRing(); return true;
                case CommandId.EffectPalmMute:         _editor!.TogglePalmMute(); return true;
                case CommandId.EffectFermata:          _editor!.ToggleFermata(); return true;
                case CommandId.EffectGolpeFinger:      _editor!.SetGolpe(GolpeKind.Finger); return true;
                case CommandId.EffectGolpeThumb:       _editor!.SetGolpe(GolpeKind.Thumb); return true;
                case CommandId.EffectTap:              _editor!.CycleTap(); return true;
                // Dead and ghost change how the note sounds, so each toggle is followed by a
                // preview that plays the new sound at once.
                case CommandId.EffectDead:             _editor!.ToggleDead(); PreviewCurrentNote(); return true;
                case CommandId.EffectGhost:            _editor!.ToggleGhost(); PreviewCurrentNote(); return true;
                // Cejilla and chord symbol go through the window's beat handlers rather than
                // straight to the editor.
                case CommandId.EffectCejilla:          OnEditBeatCejilla(this, e); return true;
                case CommandId.InsertChordSymbol:      OnEditBeatChordSymbol(this, e); return true;
                // Crescendo and decrescendo both set a hairpin, and the kind chooses which one.
                case CommandId.EffectCrescendo:        _editor!.SetHairpin(HairpinKind.Crescendo); return true;
                case CommandId.EffectDecrescendo:      _editor!.SetHairpin(HairpinKind.Decrescendo); return true;

                // ── Cursor ──────────────────────────────────────────────────────
                case CommandId.CursorUp:               _document?.ClearSelections(); _editor!.MoveCursorString(-1); return true;
                case CommandId.CursorDown:             _document?.ClearSelections(); _editor!.MoveCursorString(1); return true;
                case CommandId.CursorLeft:             _document?.ClearSelections(); _editor!.MoveCursorBeat(-1); return true;
                case CommandId.CursorRight:            _document?.ClearSelections(); _editor!.MoveCursorBeat(1); return true;

                // ── Scroll ──────────────────────────────────────────────────────
                case CommandId.ScrollUp:               ScrollScoreVertically(-RenderConstants.KeyboardScrollStep); return true;
                case CommandId.ScrollDown:             ScrollScoreVertically(RenderConstants.KeyboardScrollStep); return true;
                case CommandId.ScrollHome:             ScrollScoreToTop(); return true;
                case CommandId.ScrollEnd:              ScrollScoreToBottom(); return true;

                // ── Playback ────────────────────────────────────────────────────
                case CommandId.PlaybackToggle:         OnPlaybackToggle(this, e); return true;

                // ── Delete ──────────────────────────────────────────────────────
                case CommandId.CursorBackspace:
                // Backspace and Delete behave the same way: with a range selection they delete the
                // selection, otherwise they remove at the cursor through Backspace.
                case CommandId.CursorDelete:
                    if (_document?.HasRangeSelection == true) _editor!.DeleteSelection();
                    else _editor!.Backspace();
                    return true;

                // Ids with no case return false so the caller can try other handling.
                default: return false;
            }
        }

        // "All Voices" makes the alternate voices passively visible; any
        // command that would otherwise add notes/rests or change note fields
        // (which apply to the active voice) is blocked while it's on.
        private static bool IsAllVoicesBlockedCommand(CommandId id) => id is
            CommandId.InsertBlankBeat or CommandId.InsertToggleRest
            or CommandId.NoteDurationWhole or CommandId.NoteDurationHalf
            or CommandId.NoteDurationQuarter or CommandId.NoteDurationEighth
            or CommandId.NoteDurationSixteenth or CommandId.NoteDuration32nd
            or CommandId.NoteDuration64th or CommandId.NoteDurationShorter
            or CommandId.NoteDurationLonger
            or CommandId.NoteToggleTriplet or CommandId.NoteToggleQuintuplet
            or CommandId.NoteToggleSextuplet or CommandId.NoteToggleSeptuplet
            or CommandId.NoteToggleDots or CommandId.NoteToggleDoubleDot
            or CommandId.NoteLeftFinger1 or CommandId.NoteLeftFinger2
            or CommandId.NoteLeftFinger3 or CommandId.NoteLeftFinger4
            or CommandId.NoteLeftFinger5 or CommandId.NoteLeftFingerClear
            or CommandId.NoteRightFingerThumb or CommandId.NoteRightFingerIndex
            or CommandId.NoteRightFingerMiddle or CommandId.NoteRightFingerAnnular
            or CommandId.NoteRightFingerClear
            or CommandId.EffectTie or CommandId.EffectHammerPull
            or CommandId.EffectSlur or CommandId.EffectAccent
            or CommandId.EffectStaccato or CommandId.EffectDead
            or CommandId.EffectGhost or CommandId.EffectNaturalHarmonic
            or CommandId.EffectArtificialHarmonic or CommandId.EffectTapHarmonic
            or CommandId.EffectVibrato or CommandId.EffectSlide
            or CommandId.EffectSlideLegato or CommandId.EffectSlideIn
            or CommandId.EffectSlideOut or CommandId.EffectTrill
            or CommandId.EffectGrace or CommandId.EffectStrokeDown
            or CommandId.EffectStrokeUp or CommandId.EffectArpeggioDown
            or CommandId.EffectArpeggioUp or CommandId.EffectCuttingDown
            or CommandId.EffectCuttingUp or CommandId.EffectStemAuto
            or CommandId.EffectStemUp or CommandId.EffectStemDown
            or CommandId.EffectLetRing or CommandId.EffectPalmMute
            or CommandId.EffectFermata or CommandId.EffectGolpeFinger
            or CommandId.EffectGolpeThumb or CommandId.EffectTap
            or CommandId.EffectCejilla
            or CommandId.EffectCrescendo or CommandId.EffectDecrescendo
            or CommandId.InsertChordSymbol;

        // Human-readable shortcut for a command, straight from the live
        // keybinding map — tooltips show exactly what they report.
        private static string GestureFor(CommandId id)
            => KeyGestureFormatter.Format(KeyBindingService.Current.Get(id));
    }
}
