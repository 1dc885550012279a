/*
 * Handles mouse input on the score canvas and builds the right-click context menu for the main
 * window, and fills each menu item's shortcut text from the current key bindings. A left click can
 * enter lyric edit mode or move within it, restart playback at the clicked beat, or start a drag.
 * While dragging, mouse moves grow either a whole-measure range (all-voices mode) or a note
 * selection, and mouse-up ends the drag. The drag handlers share _dragging, _dragAnchor and
 * _dragStartPoint. A right click first fixes the selection and cursor, then builds the menu from
 * section helpers. The shown helpers add items only when their editor checks allow them;
 * separators go between non-empty sections, trailing ones are trimmed, and an empty menu is never
 * opened.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GuitarTabBuilder.App.Documents;
using GuitarTabBuilder.App.Editing;
using GuitarTabBuilder.App.Input;
using GuitarTabBuilder.App.Localization;
using GuitarTabBuilder.Core.Music;
using GuitarTabBuilder.Core.Models;
using Clipboard = System.Windows.Clipboard;
using WFListBox = System.Windows.Controls.ListBox;
using WPFColor = System.Windows.Media.Color;

namespace GuitarTabBuilder.App
{
    public partial class MainWindow
    {
        // -------------------------------------------------------------
        // Mouse / cursor handling on the canvas.
        // -------------------------------------------------------------

        private void WireMenuGestures()
        {
            // The binding service is read once and captured by the local Wire function. Each
            // item's gesture text is a plain string copied at this moment, so later binding
            // changes show up only if this method runs again.
            var s = Input.KeyBindingService.Current;

            // Shows the current key binding of each command next to its menu item.
            void Wire(MenuItem item, Input.CommandId cmd)
            {
                // Only the displayed shortcut text is set here; the menu item's click handling is
                // not touched.
                item.InputGestureText = s.GestureTextFor(cmd);
            }

            // File
            Wire(MenuFileNew,              CommandId.FileNew);
            Wire(MenuFileOpen,             CommandId.FileOpen);
            Wire(MenuFileSave,             CommandId.FileSave);
            Wire(MenuFileSaveAs,           CommandId.FileSaveAs);
            Wire(MenuFilePdfExport,        CommandId.FilePdfExport);
            Wire(MenuScoreProperties,      CommandId.FileScoreProperties);
            Wire(MenuSettings,             CommandId.FileSettings);
            Wire(MenuStylesheetExport,     CommandId.FileStylesheetExport);
            Wire(MenuStylesheetImport,     CommandId.FileStylesheetImport);
            Wire(MenuLyricMode,            CommandId.FileLyricMode);
            Wire(MenuKeyboardShortcuts,    CommandId.FileKeyboardShortcuts);
            Wire(MenuFileExit,             CommandId.FileExit);

            // Edit
            Wire(MenuEditUndo,             CommandId.EditUndo);
            Wire(MenuEditRedo,             CommandId.EditRedo);
            Wire(MenuEditCut,              CommandId.EditCut);
            Wire(MenuEditCopy,             CommandId.EditCopy);
            Wire(MenuEditPaste,            CommandId.EditPaste);
            Wire(MenuEditPasteInsert,      CommandId.EditPasteInsert);

            // Playback
            Wire(MenuPlaybackToggle,       CommandId.PlaybackToggle);

            // View
            Wire(MenuZoomIn,               CommandId.ViewZoomIn);
            Wire(MenuZoomOut,              CommandId.ViewZoomOut);
            Wire(MenuFitWindowWidth,       CommandId.ViewFitWindowWidth);
            Wire(MenuZoomFitPage,          CommandId.ViewFitPage);
            Wire(MenuViewNextPage,         CommandId.ViewNextPage);
            Wire(MenuViewPrevPage,         CommandId.ViewPrevPage);

            // Measure / Beat
            Wire(MenuEditInsertBlankBeat,  CommandId.InsertBlankBeat);
            Wire(MenuToggleRest,           CommandId.InsertToggleRest);
            Wire(MenuMeasureInsertAfter,   CommandId.InsertMeasureAfter);
            Wire(MenuMeasureInsertBefore,  CommandId.InsertMeasureBefore);
            Wire(MenuMeasureDelete,        CommandId.InsertMeasureDelete);

            // Markers
            Wire(MenuMarkerRehearsal,      CommandId.InsertMarkerRehearsal);
            Wire(MenuMarkerSection,        CommandId.InsertMarkerSection);
            Wire(MenuMarkerRepeatStart,    CommandId.InsertMarkerRepeatStart);
            Wire(MenuMarkerRepeatEnd,      CommandId.InsertMarkerRepeatEnd);
            InitializeSectionMarkMenuHeaders();

            // Note
            Wire(MenuDurWhole,             CommandId.NoteDurationWhole);
            Wire(MenuDurHalf,              CommandId.NoteDurationHalf);
            Wire(MenuDurQuarter,           CommandId.NoteDurationQuarter);
            Wire(MenuDurEighth,            CommandId.NoteDurationEighth);
            Wire(MenuDurSixteenth,         CommandId.NoteDurationSixteenth);
            Wire(MenuDur32nd,              CommandId.NoteDuration32nd);
            Wire(MenuDur64th,              CommandId.NoteDuration64th);
            Wire(MenuDurShorter,           CommandId.NoteDurationShorter);
            Wire(MenuDurLonger,            CommandId.NoteDurationLonger);
            Wire(MenuTriplet,              CommandId.NoteToggleTriplet);
            Wire(MenuQuintuplet,           CommandId.NoteToggleQuintuplet);
            Wire(MenuSextuplet,            CommandId.NoteToggleSextuplet);
            Wire(MenuSeptuplet,            CommandId.NoteToggleSeptuplet);
            Wire(MenuDots,                 CommandId.NoteToggleDots);
            Wire(MenuDoubleDot,            CommandId.NoteToggleDoubleDot);
            Wire(MenuVoiceBass,            CommandId.NoteVoiceCycleNext);
            Wire(MenuLeftFinger1,          CommandId.NoteLeftFinger1);
            Wire(MenuLeftFinger2,          CommandId.NoteLeftFinger2);
            Wire(MenuLeftFinger3,          CommandId.NoteLeftFinger3);
            Wire(MenuLeftFinger4,          CommandId.NoteLeftFinger4);
            Wire(MenuLeftFinger5,          CommandId.NoteLeftFinger5);
            Wire(MenuLeftFingerClear,      CommandId.NoteLeftFingerClear);
            Wire(MenuRightFingerP,         CommandId.NoteRightFingerThumb);
            Wire(MenuRightFingerI,         CommandId.NoteRightFingerIndex);
            Wire(MenuRightFingerM,         CommandId.NoteRightFingerMiddle);
            Wire(MenuRightFingerA,         CommandId.NoteRightFingerAnnular);
            Wire(MenuRightFingerClear,     CommandId.NoteRightFingerClear);
            Wire(MenuEffectTie,            CommandId.EffectTie);
            Wire(MenuEffectHammerPull,     CommandId.EffectHammerPull);
            Wire(MenuEffectSlur,           CommandId.EffectSlur);
            Wire(MenuEffectAccent,         CommandId.EffectAccent);
            Wire(MenuEffectStaccato,       CommandId.EffectStaccato);
            Wire(MenuEffectNaturalHarmonic, CommandId.EffectNaturalHarmonic);
            Wire(MenuEffectArtificialHarmonic, CommandId.EffectArtificialHarmonic);
            Wire(MenuEffectTapHarmonic,    CommandId.EffectTapHarmonic);
            Wire(MenuEffectVibrato,        CommandId.EffectVibrato);
            Wire(MenuEffectSlideShift,     CommandId.EffectSlide);
            Wire(MenuEffectSlideLegato,    CommandId.EffectSlideLegato);
            Wire(MenuEffectSlideIn,        CommandId.EffectSlideIn);
            Wire(MenuEffectSlideOut,       CommandId.EffectSlideOut);
            Wire(MenuEffectTrill,          CommandId.EffectTrill);
            Wire(MenuEffectGrace,          CommandId.EffectGrace);
            Wire(MenuEffectStrokeDown,     CommandId.EffectStrokeDown);
            Wire(MenuEffectStrokeUp,       CommandId.EffectStrokeUp);
            Wire(MenuEffectArpeggioDown,   CommandId.EffectArpeggioDown);
            Wire(MenuEffectArpeggioUp,     CommandId.EffectArpeggioUp);
            Wire(MenuEffectCuttingDown,    CommandId.EffectCuttingDown);
            Wire(MenuEffectCuttingUp,      CommandId.EffectCuttingUp);
            Wire(MenuEffectStemAuto,       CommandId.EffectStemAuto);
            Wire(MenuEffectStemUp,         CommandId.EffectStemUp);
            Wire(MenuEffectStemDown,       CommandId.EffectStemDown);
            Wire(MenuEffectLetRing,        CommandId.EffectLetRing);
            Wire(MenuEffectPalmMute,       CommandId.EffectPalmMute);
            Wire(MenuEffectFermata,        CommandId.EffectFermata);
            Wire(MenuEffectGolpeFinger,    CommandId.EffectGolpeFinger);
            Wire(MenuEffectGolpeThumb,     CommandId.EffectGolpeThumb);
            Wire(MenuEffectTap,            CommandId.EffectTap);
            Wire(MenuEffectDead,           CommandId.EffectDead);
            Wire(MenuEffectGhost,          CommandId.EffectGhost);
            Wire(MenuEffectCejilla,        CommandId.EffectCejilla);
            Wire(MenuInsertChordSymbol,    CommandId.InsertChordSymbol);
            Wire(MenuEffectCrescendo,      CommandId.EffectCrescendo);
            Wire(MenuEffectDecrescendo,    CommandId.EffectDecrescendo);
        }

        /// <summary>
        /// Left-click handler with three outcomes. It returns early on lyric-box hits, restarts
        /// playback from the clicked beat while playing, and otherwise starts a drag with the
        /// cursor at the hit point.
        /// </summary>
        private void OnScoreMouseDown(object sender, MouseButtonEventArgs e)
        {
            // With no document loaded the click is ignored and left unhandled.
            if (_document == null) return;
            // Coordinates are taken relative to the score view because GetLyricEditBox and HitTest
            // both work in that space.
            var pos = e.GetPosition(_scoreView);

            // Double-click on a visible lyric edit-box switches to lyric
            // edit mode and positions the cursor in that measure.
            if (e.ClickCount == 2 && !_document.IsLyricEditMode)
            {
                // Lyric boxes are looked up only for the first track's measures; a score with no
                // tracks skips the double-click check.
                var track = _document.Score.Tracks.FirstOrDefault();
                if (track != null)
                {
                    // Measures are scanned in order, so the first box that contains the point wins
                    // if boxes overlap.
                    for (int i = 0; i < track.Measures.Count; i++)
                    {
                        var box = _scoreView.GetLyricEditBox(i);
                        if (box.HasValue && box.Value.Contains(pos))
                        {
                            // The cursor goes to slot 0, string 0 of the hit measure before the
                            // mode is switched on.
                            _document.Cursor.Set(i, 0, 0);
                            _document.IsLyricEditMode = true;
                            // Marking the event handled and returning keeps the same double-click
                            // from also placing the note cursor or starting a drag.
                            e.Handled = true;
                            return;
                        }
                    }
                }
            }

            // In lyric edit mode, a click on a measure's lyric box redirects
            // the cursor there. A click outside any box exits the mode.
            if (_document.IsLyricEditMode)
            {
                // -1 means no lyric box was hit; any index of 0 or more is a measure whose box
                // contains the click.
                int foundIdx = -1;
                var track = _document.Score.Tracks.FirstOrDefault();
                if (track != null)
                {
                    for (int i = 0; i < track.Measures.Count; i++)
                    {
                        var box = _scoreView.GetLyricEditBox(i);
                        if (box.HasValue && box.Value.Contains(pos))
                        {
                            foundIdx = i;
                            break;
                        }
                    }
                }
                // A hit moves the cursor to that measure and stays in lyric mode, with no note hit
                // test and no drag.
                if (foundIdx >= 0)
                {
                    _document.Cursor.Set(foundIdx, 0, 0);
                    e.Handled = true;
                    return;
                }
                // A miss leaves lyric mode, and this same click then goes through the note hit
                // test below. A single click outside the boxes therefore both exits the mode and
                // places the note cursor.
                _document.IsLyricEditMode = false;
                // fall through to the normal note-click path below
            }

            // A click that hits no note position is swallowed and changes nothing else; if lyric
            // mode was just left above, it stays off.
            if (!_scoreView.HitTest(pos, out var mIdx, out var slotIdx, out var sIdx))
            {
                e.Handled = true;
                return;
            }

            // F10 ("All voices") mode — clicking a measure selects the
            // entire measure (all voices) for cut / copy, and the cursor
            // collapses to slot 0. The single-voice mode below is untouched.
            bool showAll = _document.Cursor.ShowAllVoices;
            // In all-voices mode the hit slot is dropped, so the cursor, the anchor and the
            // playback start all use slot 0 of the clicked measure.
            if (showAll)
            {
                slotIdx = 0;
            }

            // Playing: click = position cursor + restart playback from there.
            if (_playback != null && _playback.IsPlaying && _currentSequence != null)
            {
                // During playback no drag starts. The cursor moves to the clicked beat, normalized
                // to the current voice unless all voices are shown, and playback restarts from
                // there.
                int playSlot = showAll ? slotIdx : NormalizeBeatSlotForCurrentVoice(mIdx, slotIdx);
                _document.Cursor.Set(mIdx, playSlot, sIdx);
                _editor?.InheritDurationFromPrecedingBeatIfVirtualSlot();
                ApplyClickSelection(showAll, mIdx);
                // The cursor must be set before this lookup, because the start time is found from
                // the cursor's position in the current sequence.
                double startMs = FindBeatStartTimeMs(_currentSequence!, _document.Cursor);
                StartPlaybackOrReport(_playback!, _currentSequence!, startMs);
                _scoreView.Focus();
                e.Handled = true;
                return;
            }

            // The anchor stores the raw hit slot (0 in all-voices mode), not the normalized cursor
            // slot; later mouse moves compare and select against these raw values.
            _dragAnchor = (mIdx, slotIdx, sIdx);
            _dragStartPoint = pos;
            _dragging = true;
            // Capturing the mouse routes move and up events to the score view even if the pointer
            // leaves it, so OnScoreMouseUp can always clear _dragging.
            _scoreView.CaptureMouse();
            // The selection is reset before the cursor moves. In all-voices mode the clicked
            // measure becomes the selection; otherwise every selection is cleared.
            ApplyClickSelection(showAll, mIdx);
            int cursorSlot = showAll ? slotIdx : NormalizeBeatSlotForCurrentVoice(mIdx, slotIdx);
            _document.Cursor.Set(mIdx, cursorSlot, sIdx);
            // Called after the cursor is placed, so it acts on the beat just clicked.
            _editor?.InheritDurationFromPrecedingBeatIfVirtualSlot();
            _scoreView.Focus();
            e.Handled = true;
        }

        /// <summary>
        /// Sets the selection for a plain click. All-voices mode selects the whole measure, using
        /// int.MaxValue as an open end beat so every beat is covered. Single-voice mode clears all
        /// selections.
        /// </summary>
        private void ApplyClickSelection(bool showAll, int measureIndex)
        {
            // Without a document there is nothing to select.
            if (_document == null) return;
            if (showAll)
            {
                _document.Selection = new SelectionRange
                {
                    StartMeasureIndex = measureIndex,
                    StartBeatIndex = 0,
                    EndMeasureIndex = measureIndex,
                    EndBeatIndex = int.MaxValue,
                };
            }
            else
            {
                _document.ClearSelections();
            }
        }

        /// <summary>
        /// Drag-move handler. It runs only between a left click that started a drag and the
        /// matching mouse-up.
        /// </summary>
        private void OnScoreMouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging || _document == null) return;
            var pos = e.GetPosition(_scoreView);
            // Moves over positions that hit nothing are ignored, so the last selection stays until
            // the pointer is back over the score.
            if (!_scoreView.HitTest(pos, out int mIdx, out int slotIdx, out int sIdx)) return;

            // F10 mode → only the measure range is meaningful. The
            // beat/slot/string coordinates produced by the hit-test are
            // noise here, so we drop them and just track the measure span.
            if (_document.Cursor.ShowAllVoices)
            {
                // Moves inside the anchor measure change nothing, and moving back into it keeps
                // the last range instead of shrinking it. Example: anchor 3 and pointer at measure
                // 1 gives the range 1 to 3 with the cursor in measure 1.
                if (mIdx != _dragAnchor.mIdx)
                {
                    // Min and max make the range valid whether the drag goes forward or backward
                    // through the score.
                    int startM = Math.Min(_dragAnchor.mIdx, mIdx);
                    int endM = Math.Max(_dragAnchor.mIdx, mIdx);
                    _document.Selection = new SelectionRange
                    {
                        StartMeasureIndex = startM,
                        StartBeatIndex = 0,
                        EndMeasureIndex = endM,
                        EndBeatIndex = int.MaxValue,
                    };
                    // Keep the cursor pinned to slot 0 while the user drags.
                    _document.Cursor.Set(mIdx, 0, null);
                }
                return;
            }

            // Normal mode: once the mouse has moved to another beat or
            // string, the drag becomes a note selection from the anchor to
            // the current point, and the cursor follows the mouse.
            bool stringChanged = sIdx != _dragAnchor.sIdx;
            // A move counts as a new note once the measure or raw slot differs from the anchor.
            // Comparing raw slots means two positions that normalize to the same beat still count
            // as different.
            bool noteMoved = mIdx != _dragAnchor.mIdx || slotIdx != _dragAnchor.slotIdx;
            // Moving back onto the anchor cell makes no update, so the last note selection stays
            // instead of collapsing.
            if (stringChanged || noteMoved)
            {
                // The selection spans the anchor and the current hit in raw coordinates; only the
                // cursor slot is normalized to the current voice.
                _document.NoteSelection = NoteSelection.FromTwoPoints(
                    _dragAnchor.mIdx, _dragAnchor.slotIdx, _dragAnchor.sIdx,
                    mIdx, slotIdx, sIdx);
                int cursorSlot = NormalizeBeatSlotForCurrentVoice(mIdx, slotIdx);
                _document.Cursor.Set(mIdx, cursorSlot, sIdx);
            }
        }

        /// <summary>
        /// Ends a drag by releasing capture; the selection and cursor set during the drag remain.
        /// </summary>
        private void OnScoreMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragging)
            {
                _scoreView.ReleaseMouseCapture();
                _dragging = false;
            }
        }

        // -------------------------------------------------------------
        // Context menu
        // -------------------------------------------------------------

        private void OnScoreRightMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The menu needs the editor for its actions, so without one the right click is left to
            // default handling.
            if (_document == null || _editor == null) return;
            if (_document.IsLyricEditMode)
            {
                // In lyric edit mode right clicks are swallowed and no menu is shown.
                e.Handled = true;
                return;
            }
            var pos = e.GetPosition(_scoreView);
            // A miss returns without marking the event handled.
            if (!_scoreView.HitTest(pos, out int measureIndex, out int slotIndex, out int sIdx)) return;

            // In F10 mode the click targets the whole measure, so the slot
            // collapses to 0; the measure items still get the clicked slot.
            bool showAll = _document.Cursor.ShowAllVoices;
            // The raw slot is kept because the tempo-change items get the clicked slot even when
            // all-voices mode collapses slotIndex to 0.
            int clickedSlot = slotIndex;
            if (showAll)
            {
                slotIndex = 0;
            }

            // A right-click inside an existing selection keeps it so the
            // menu acts on it; anywhere else moves the selection and cursor.
            bool insideExisting =
                (_document.Selection is { HasMultipleBeats: true } existingSel
                    && existingSel.Contains(measureIndex, slotIndex))
                || (_document.NoteSelection is { } existingNoteSel
                    && existingNoteSel.ContainsBeat(measureIndex, slotIndex));
            // Example: with measures 2 to 4 selected, a right click in measure 3 keeps that
            // selection and the cursor where they are. A click in measure 6 selects or clears as a
            // left click would and moves the cursor to 6.
            if (!insideExisting)
            {
                ApplyClickSelection(showAll, measureIndex);
                int cursorSlot = showAll ? slotIndex : NormalizeBeatSlotForCurrentVoice(measureIndex, slotIndex);
                _document.Cursor.Set(measureIndex, cursorSlot, sIdx);
            }
            // Focus goes back to the score view so keyboard commands apply right after the menu
            // closes.
            _scoreView.Focus();
            e.Handled = true;

            // A new menu is built on every right click, so items and their enabled states reflect
            // the selection and clipboard at this moment.
            var menu = new ContextMenu();

            // Cut / Copy / Paste go first.
            AddClipboardContextMenu(menu);
            // Each section is followed by a separator only if something precedes it and no
            // separator ends the menu yet, so empty sections leave no doubled lines.
            AppendSeparatorIfNeeded(menu);

            AddHideRestContextMenu(menu);
            AppendSeparatorIfNeeded(menu);

            // Beam, tuplet, dynamics and fingering items are left out in all-voices mode.
            if (!showAll)
            {
                // Beat-level items only make sense for a single voice.
                AddBeamBreakContextMenu(menu, measureIndex);
                AppendSeparatorIfNeeded(menu);
                AddTupletContextMenu(menu);
                AppendSeparatorIfNeeded(menu);
                AddDynamicsContextMenu(menu);
                AppendSeparatorIfNeeded(menu);
                AddLeftFingerContextMenu(menu);
                AddRightFingerContextMenu(menu);
                AppendSeparatorIfNeeded(menu);
            }

            // Markers act on the measure, so they are offered in both modes.
            AddMeasureMarkersContextMenu(menu);
            AppendSeparatorIfNeeded(menu);
            // The measure items get clickedSlot, the uncollapsed slot, even in all-voices mode.
            BuildMeasureMenuItems(menu, measureIndex, clickedSlot);
            // Removes the separator left by the last non-empty section when everything after it
            // added nothing.
            TrimTrailingSeparators(menu);

            // Nothing applicable here
            if(menu.Items.Count == 0)
            {
                return;
            }

            // The menu is placed relative to the score view and opened in code, since it is not
            // attached to the control.
            menu.PlacementTarget = _scoreView;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Appends the measure-level sections: insert/delete, system size, then tempo, time, swing
        /// and key changes. Trailing separators are trimmed here as well, so the caller gets no
        /// dangling line.
        /// </summary>
        private void BuildMeasureMenuItems(ItemsControl menu, int measureIndex, int slotIndex)
        {
            AddMeasureInsertDeleteContextMenu(menu, measureIndex);
            AppendSeparatorIfNeeded(menu);
            AddSystemSizeContextMenu(menu, measureIndex);
            AppendSeparatorIfNeeded(menu);

            // Measure parameter changes (tempo / time / swing / key).
            AddTempoChangeContextMenu(menu, measureIndex, slotIndex);
            AddTimeSignatureChangeContextMenu(menu, measureIndex);
            AddSwingFeelChangeContextMenu(menu, measureIndex);
            AddKeySignatureChangeContextMenu(menu, measureIndex);
            TrimTrailingSeparators(menu);
        }

        /// <summary>
        /// Removes separators from the end one at a time until a non-separator item or an empty
        /// menu is reached.
        /// </summary>
        private static void TrimTrailingSeparators(ItemsControl menu)
        {
            while (menu.Items.Count > 0 && menu.Items[menu.Items.Count - 1] is Separator)
            {
                menu.Items.RemoveAt(menu.Items.Count - 1);
            }
        }

        /// <summary>
        /// Adds rest visibility items. Each item is shown only when the matching editor check
        /// allows it, so this section may add nothing.
        /// </summary>
        private void AddHideRestContextMenu(ItemsControl menu)
        {
            if (_editor == null) return;

            // Two groups of operations:
            //   target level       (cursor or selection): hide or show the
            //                      rests of the targeted beats.
            //   selected measures  hide or show every rest in the selected
            //                      measures.
            if (_editor.CanHideRestTargets())
            {
                // The click handler calls the editor when the item is clicked, not when the menu
                // is built.
                var hide = new MenuItem
                {
                    Header = Strings.Get("Context.HideRest"),
                };
                hide.Click += (_, _) => _editor.HideRestTargets();
                menu.Items.Add(hide);
            }
            if (_editor.CanShowRestTargets())
            {
                var show = new MenuItem
                {
                    Header = Strings.Get("Context.ShowRest"),
                };
                show.Click += (_, _) => _editor.ShowRestTargets();
                menu.Items.Add(show);
            }

            // Wording: plural form when the range spans several measures,
            // singular otherwise.
            bool multi = _editor.IsSelectedMeasureRangeMulti();
            string headerHide = multi
                ? "Context.HideAllRestsInSelectedMeasures"
                : "Context.HideAllRestsInMeasure";
            string headerShow = multi
                ? "Context.ShowAllHiddenRestsInSelectedMeasures"
                : "Context.ShowAllHiddenRestsInMeasure";

            // The whole-measure items are checked separately from the target-level items, so both
            // pairs can appear together.
            if (_editor.CanHideAllRestsInSelectedMeasures())
            {
                var hideAll = new MenuItem
                {
                    Header = Strings.Get(headerHide),
                };
                hideAll.Click += (_, _) => _editor.HideAllRestsInSelectedMeasures();
                menu.Items.Add(hideAll);
            }
            if (_editor.CanShowAllHiddenRestsInSelectedMeasures())
            {
                var showAll = new MenuItem
                {
                    Header = Strings.Get(headerShow),
                };
                showAll.Click += (_, _) => _editor.ShowAllHiddenRestsInSelectedMeasures();
                menu.Items.Add(showAll);
            }
        }

        /// <summary>
        /// Adds a Tuplet submenu with four checkable entries, or adds nothing when no entry is
        /// enabled for the current target.
        /// </summary>
        private void AddTupletContextMenu(ItemsControl menu)
        {
            if (_editor == null || _document == null) return;
            // Triplet / Quintuplet / Sextuplet / Septuplet — mutually
            // exclusive siblings whose state we read off the current target
            // beat with GetEffectiveDuration. Only emit the submenu when at
            // least one entry would actually be enabled for the current
            // target, instead of rendering a list of disabled rows.
            var entries = new[]
            {
                ("Menu.Note.Duration.Triplet",    Tuplet.Triplet),
                ("Menu.Note.Duration.Quintuplet", Tuplet.Quintuplet),
                ("Menu.Note.Duration.Sextuplet",  Tuplet.Sextuplet),
                ("Menu.Note.Duration.Septuplet",  Tuplet.Septuplet),
            };
            // The early return keeps a submenu of only disabled rows out of the menu; each enabled
            // entry is checked again when its row is built.
            if (!entries.Any(e => _editor.IsTupletEnabledForCurrentSelection(e.Item2))) return;

            var sub = new MenuItem { Header = Strings.Get("Context.Tuplet") };
            // The check mark comes from the document's effective duration, so at most one entry,
            // the one equal to the current tuplet, is checked.
            var current = _document.GetEffectiveDuration().Tuplet;
            foreach (var (key, value) in entries)
            {
                var t = value;
                var item = new MenuItem
                {
                    Header = Strings.Get(key),
                    IsCheckable = true,
                    IsChecked = current == t,
                    IsEnabled = _editor.IsTupletEnabledForCurrentSelection(value),
                };
                // Clicking an entry passes its own tuplet value to the editor's toggle.
                item.Click += (_, _) => _editor.ToggleTuplet(t);
                sub.Items.Add(item);
            }
            menu.Items.Add(sub);
        }

        /// <summary>Inserts a separator unless the menu is empty or already ends
        /// with one — keeps the section heads tidy without doubling lines.</summary>
        private static void AppendSeparatorIfNeeded(ItemsControl menu)
        {
            // An empty menu gets no separator, so no section can start with a line.
            if (menu.Items.Count == 0) return;
            if (menu.Items[menu.Items.Count - 1] is Separator) return;
            menu.Items.Add(new Separator());
        }



        /// <summary>
        /// Adds Cut, Copy, Paste and Paste Insert, depending on mode, selection and clipboard
        /// contents. The whole section is skipped when neither copying nor pasting is possible.
        /// </summary>
        private void AddClipboardContextMenu(ItemsControl menu)
        {
            if (_editor == null) return;

            // With no document, both flags default to false, which is treated as single-voice mode
            // with no range.
            bool hasRange = _document?.HasRangeSelection ?? false;
            bool showAll = _document?.Cursor.ShowAllVoices ?? false;
            // Cut / Copy is usable in single-voice mode, and in F10 mode
            // only when a measure range is selected.
            bool canCopy = !showAll || hasRange;

            // What counts as pastable depends on the mode. All-voices mode needs whole measures on
            // the clipboard, while single-voice mode accepts beats or single-voice measures.
            bool hasPastableData = showAll
                ? ClipboardData.HasMeasures
                : (ClipboardData.HasBeats || ClipboardData.HasSingleVoiceMeasures);

            // If nothing can be copied and nothing pasted, no items are added, so the caller's
            // separator logic sees an empty section.
            if (!canCopy && !hasPastableData) return;

            // Cut / Copy stays first.
            if (canCopy)
            {
                // Each item shows the shortcut currently bound to its command, as the main menu
                // does.
                var cut = new MenuItem
                {
                    Header = Strings.Get("Context.Cut"),
                    InputGestureText = GestureFor(CommandId.EditCut),
                };
                cut.Click += (_, _) => _editor.CutSelection();
                menu.Items.Add(cut);

                var copy = new MenuItem
                {
                    Header = Strings.Get("Context.Copy"),
                    InputGestureText = GestureFor(CommandId.EditCopy),
                };
                copy.Click += (_, _) => _editor.CopySelection();
                menu.Items.Add(copy);
            }

            // Paste handling: F10 mode offers only the plain paste; the
            // insert-paste entry is for single-voice mode.
            if (hasPastableData)
            {
                var paste = new MenuItem
                {
                    Header = Strings.Get("Context.Paste"),
                    InputGestureText = GestureFor(CommandId.EditPaste),
                };
                // The plain Paste entry calls the overwrite paste in both modes.
                paste.Click += (_, _) => _editor.PasteOverwrite();
                menu.Items.Add(paste);

                // Paste Insert is offered only in single-voice mode.
                if (!showAll)
                {
                    var pasteInsert = new MenuItem
                    {
                        Header = Strings.Get("Context.PasteInsert"),
                        InputGestureText = GestureFor(CommandId.EditPasteInsert),
                    };
                    pasteInsert.Click += (_, _) => _editor.PasteInsert();
                    menu.Items.Add(pasteInsert);
                }
            }
        }
    }
}
