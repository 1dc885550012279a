/*
 * Keeps the window's menus, toolbars, title and status bar in step with the open ScoreDocument,
 * and handles the View, language, theme, sound font and Help commands. ApplyDocument installs a
 * document and hooks OnDocumentChanged and OnCursorChanged onto its events. Those handlers fan out
 * to the Update* methods, which read _document, _editor and the cursor and write check marks,
 * enabled states and status text. Shared state includes _document, _editor, _zoom, the transient
 * status message and its timer, the current theme, the chosen sound font and the lazily built
 * playback engine. A language switch builds a new window and hands it the document and the file
 * lock.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using GuitarTabBuilder.App.Diagnostics;
using GuitarTabBuilder.App.Dialogs;
using GuitarTabBuilder.App.Documents;
using GuitarTabBuilder.App.Editing;
using GuitarTabBuilder.App.Playback;
using GuitarTabBuilder.App.Localization;
using GuitarTabBuilder.App.Rendering;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;
using GuitarTabBuilder.Core.Playback;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace GuitarTabBuilder.App;

public partial class MainWindow : FluentWindow
{
    /// <summary>Disables all note-effect menu items and resets their checkmarks.</summary>
    private void DisableAllNoteEffectMenus()
    {
        // Only the check marks are cleared in this first block. The dynamics level items are
        // unchecked but their enabled state is not touched anywhere in this method.
        MenuEffectTie.IsChecked = false;
        MenuEffectHammerPull.IsChecked = false;
        MenuEffectSlur.IsChecked = false;
        MenuEffectAccent.IsChecked = false;
        MenuEffectStaccato.IsChecked = false;
        MenuEffectNaturalHarmonic.IsChecked = false;
        MenuEffectArtificialHarmonic.IsChecked = false;
        MenuEffectTapHarmonic.IsChecked = false;
        MenuEffectDead.IsChecked = false;
        MenuEffectGhost.IsChecked = false;
        MenuEffectVibrato.IsChecked = false;
        MenuEffectSlideNone.IsChecked = false;
        MenuEffectSlideShift.IsChecked = false;
        MenuEffectSlideLegato.IsChecked = false;
        MenuEffectSlideInNone.IsChecked = false;
        MenuEffectSlideInFromBelow.IsChecked = false;
        MenuEffectSlideInFromAbove.IsChecked = false;
        MenuEffectSlideOutNone.IsChecked = false;
        MenuEffectSlideOutDownwards.IsChecked = false;
        MenuEffectSlideOutUpwards.IsChecked = false;
        MenuEffectTapNone.IsChecked = false;
        MenuEffectTapRightHand.IsChecked = false;
        MenuEffectTapLeftHand.IsChecked = false;
        MenuEffectStrokeNone.IsChecked = false;
        MenuEffectStrokeDown.IsChecked = false;
        MenuEffectStrokeUp.IsChecked = false;
        MenuEffectArpeggioNone.IsChecked = false;
        MenuEffectArpeggioDown.IsChecked = false;
        MenuEffectArpeggioUp.IsChecked = false;
        MenuEffectCuttingNone.IsChecked = false;
        MenuEffectCuttingDown.IsChecked = false;
        MenuEffectCuttingUp.IsChecked = false;
        MenuEffectLetRingNone.IsChecked = false;
        MenuEffectLetRingWithinMeasure.IsChecked = false;
        MenuEffectLetRingAcrossMeasures.IsChecked = false;
        MenuEffectPalmMute.IsChecked = false;
        MenuEffectFermataNone.IsChecked = false;
        MenuEffectFermataNormal.IsChecked = false;
        MenuEffectFermataShort.IsChecked = false;
        MenuEffectFermataLong.IsChecked = false;
        MenuEffectFermataVeryLong.IsChecked = false;
        MenuEffectGolpeFinger.IsChecked = false;
        MenuEffectGolpeThumb.IsChecked = false;
        MenuEffectCrescendo.IsChecked = false;
        MenuEffectDecrescendo.IsChecked = false;
        MenuDynamicsClear.IsChecked = false;
        MenuDynamicsPp.IsChecked = false;
        MenuDynamicsP.IsChecked = false;
        MenuDynamicsMp.IsChecked = false;
        MenuDynamicsMf.IsChecked = false;
        MenuDynamicsF.IsChecked = false;
        MenuDynamicsFf.IsChecked = false;
        MenuEffectStemAuto.IsChecked = false;
        MenuEffectStemUp.IsChecked = false;
        MenuEffectStemDown.IsChecked = false;
        // Grouped choices are disabled at their parent item rather than item by item: stem,
        // stroke, arpeggio, cutting, slide, golpe and the finger menus.
        MenuEffectStem.IsEnabled = false;
        MenuEffectStroke.IsEnabled = false;
        MenuEffectArpeggio.IsEnabled = false;
        MenuEffectCutting.IsEnabled = false;
        MenuEffectSlideGroup.IsEnabled = false;
        MenuEffectGolpe.IsEnabled = false;
        MenuEffectLeftFinger.IsEnabled = false;
        MenuEffectRightFinger.IsEnabled = false;

        // This second block disables the leaf items and further parents such as LetRing, Fermata,
        // Tap, Trill, Bend and Grace. It also disables the chord symbol menu item and its toolbar
        // button, none of which had a check reset above.
        MenuEffectTie.IsEnabled = false;
        MenuEffectHammerPull.IsEnabled = false;
        MenuEffectSlur.IsEnabled = false;
        MenuEffectAccent.IsEnabled = false;
        MenuEffectStaccato.IsEnabled = false;
        MenuEffectNaturalHarmonic.IsEnabled = false;
        MenuEffectArtificialHarmonic.IsEnabled = false;
        MenuEffectTapHarmonic.IsEnabled = false;
        MenuEffectVibrato.IsEnabled = false;
        MenuEffectSlideNone.IsEnabled = false;
        MenuEffectSlideShift.IsEnabled = false;
        MenuEffectSlideLegato.IsEnabled = false;
        MenuEffectSlideIn.IsEnabled = false;
        MenuEffectSlideInNone.IsEnabled = false;
        MenuEffectSlideInFromBelow.IsEnabled = false;
        MenuEffectSlideInFromAbove.IsEnabled = false;
        MenuEffectSlideOut.IsEnabled = false;
        MenuEffectSlideOutNone.IsEnabled = false;
        MenuEffectSlideOutDownwards.IsEnabled = false;
        MenuEffectSlideOutUpwards.IsEnabled = false;
        MenuEffectTapNone.IsEnabled = false;
        MenuEffectTapRightHand.IsEnabled = false;
        MenuEffectTapLeftHand.IsEnabled = false;
        MenuEffectTrill.IsEnabled = false;
        MenuEffectBend.IsEnabled = false;
        MenuEffectGrace.IsEnabled = false;
        MenuEffectStrokeNone.IsEnabled = false;
        MenuEffectStrokeDown.IsEnabled = false;
        MenuEffectStrokeUp.IsEnabled = false;
        MenuEffectArpeggioNone.IsEnabled = false;
        MenuEffectArpeggioDown.IsEnabled = false;
        MenuEffectArpeggioUp.IsEnabled = false;
        MenuEffectCuttingNone.IsEnabled = false;
        MenuEffectCuttingDown.IsEnabled = false;
        MenuEffectCuttingUp.IsEnabled = false;
        MenuEffectLetRing.IsEnabled = false;
        MenuEffectPalmMute.IsEnabled = false;
        MenuEffectFermata.IsEnabled = false;
        MenuEffectGolpeFinger.IsEnabled = false;
        MenuEffectGolpeThumb.IsEnabled = false;
        MenuEffectTap.IsEnabled = false;
        MenuEffectDead.IsEnabled = false;
        MenuEffectGhost.IsEnabled = false;
        MenuEffectCejilla.IsEnabled = false;
        MenuInsertChordSymbol.IsEnabled = false;
        ChordSymbolToolbarButton.IsEnabled = false;
        MenuEffectCrescendo.IsEnabled = false;
        MenuEffectDecrescendo.IsEnabled = false;
    }

    /// <summary>
    /// Syncs the Notes ▸ Duration radio menus with the cursor's effective duration.
    /// </summary>
    private void UpdateDurationMenuChecks()
    {
        // With no document the duration menus keep whatever state they had.
        if (_document == null) return;
        var effective = _document.GetEffectiveDuration();

        var baseDur = effective.Base;
        MenuDurWhole.IsChecked = baseDur == DurationBase.Whole;
        MenuDurHalf.IsChecked = baseDur == DurationBase.Half;
        MenuDurQuarter.IsChecked = baseDur == DurationBase.Quarter;
        MenuDurEighth.IsChecked = baseDur == DurationBase.Eighth;
        MenuDurSixteenth.IsChecked = baseDur == DurationBase.Sixteenth;
        MenuDur32nd.IsChecked = baseDur == DurationBase.ThirtySecond;
        MenuDur64th.IsChecked = baseDur == DurationBase.SixtyFourth;

        var tuplet = effective.Tuplet;
        MenuTriplet.IsChecked = tuplet == Tuplet.Triplet;
        MenuQuintuplet.IsChecked = tuplet == Tuplet.Quintuplet;
        MenuSextuplet.IsChecked = tuplet == Tuplet.Sextuplet;
        MenuSeptuplet.IsChecked = tuplet == Tuplet.Septuplet;
        // The toolbar label follows the tuplet at the cursor. Any value other than 5, 6 or 7,
        // including no tuplet, shows the triplet label.
        ToolbarTupletButton.Content = tuplet == Tuplet.Quintuplet ? "– 5 –"
            : tuplet == Tuplet.Sextuplet ? "– 6 –"
            : tuplet == Tuplet.Septuplet ? "– 7 –"
            : "– 3 –";

        // A dot count that matches neither constant leaves both dot items unchecked.
        MenuDots.IsChecked = effective.Dots == MusicConstants.SingleDot;
        MenuDoubleDot.IsChecked = effective.Dots == MusicConstants.DoubleDot;

        // While all voices are shown, the plain duration and dot items are disabled.
        bool showall = _document.Cursor.ShowAllVoices;
        MenuEditDuration.IsEnabled = !showall;
        MenuDurWhole.IsEnabled = !showall;
        MenuDurHalf.IsEnabled = !showall;
        MenuDurQuarter.IsEnabled = !showall;
        MenuDurEighth.IsEnabled = !showall;
        MenuDurSixteenth.IsEnabled = !showall;
        MenuDur32nd.IsEnabled = !showall;
        MenuDur64th.IsEnabled = !showall;
        MenuDurShorter.IsEnabled = !showall;
        MenuDurLonger.IsEnabled = !showall;
        // Tuplet availability comes from the editor for each kind separately, not from the
        // show-all flag.
        MenuTriplet.IsEnabled = _editor.IsTupletEnabledForCurrentSelection(Tuplet.Triplet);
        MenuQuintuplet.IsEnabled = _editor.IsTupletEnabledForCurrentSelection(Tuplet.Quintuplet);
        MenuSextuplet.IsEnabled = _editor.IsTupletEnabledForCurrentSelection(Tuplet.Sextuplet);
        MenuSeptuplet.IsEnabled = _editor.IsTupletEnabledForCurrentSelection(Tuplet.Septuplet);
        MenuDots.IsEnabled = !showall;
        MenuDoubleDot.IsEnabled = !showall;
    }

    /// <summary>
    /// Installs the document, or clears the window when it is null: a fresh editor, the view fed
    /// with its score, cursor and selections, and the title, menus and status bar brought up to
    /// date. Playback of the previous document is stopped and the document unhooked first.
    /// </summary>
    private void ApplyDocument(ScoreDocument? doc)
    {
        StopPlaybackIfPlaying();
        // Unhooking stops the outgoing document's events from refreshing this window once the new
        // one is installed. OnCursorChanged is removed twice because it was added for both cursor
        // and selection events.
        if (_document != null)
        {
            _document.PropertyChanged -= OnDocumentChanged;
            _document.Cursor.Changed -= OnCursorChanged;
            _document.SelectionChanged -= OnCursorChanged;
        }
        _document = doc;
        // A new NoteEditor is built for each document. It is null when there is no document, which
        // is why the command handlers call it with ?. or check it first.
        _editor = doc is null ? null : new NoteEditor(doc);
        if (doc != null)
        {
            doc.PropertyChanged += OnDocumentChanged;
            doc.Cursor.Changed += OnCursorChanged;
            // A selection change refreshes the same way a cursor move does.
            doc.SelectionChanged += OnCursorChanged;
        }
        _scoreView.EditCursor = doc?.Cursor;
        // Either the score scroller or the empty-document hint is visible, never both.
        ScoreScroll.Visibility = doc is null ? Visibility.Collapsed : Visibility.Visible;
        EmptyHint.Visibility = doc is null ? Visibility.Visible : Visibility.Collapsed;
        UpdateToolbarDynamicsGlyph();
        // A null property name stands for every property: score, lyric mode and title.
        OnDocumentChanged(this, new PropertyChangedEventArgs(null));
        // This runs last so that every menu check and the status bar read the newly installed
        // document and cursor.
        OnCursorChanged();
    }

    /// <summary>
    /// Follows ScoreDocument.PropertyChanged. Undo/Redo replace the score object, so the view and
    /// the page metrics take the new one.
    /// </summary>
    private void OnDocumentChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The current document is read once into a local. It may be null here, so every use below
        // tolerates null.
        var doc = _document;
        // The score object and its stylesheet are re-read on a full refresh or when the Score
        // property itself changes.
        if (e.PropertyName is null or nameof(ScoreDocument.Score))
        {
            _scoreView.Score = doc?.Score;
            if (doc != null) PageMetrics.ApplyStylesheet(doc.Score.Stylesheet);
        }
        if (e.PropertyName is null or nameof(ScoreDocument.IsLyricEditMode))
        {
            _scoreView.IsLyricEditMode = doc?.IsLyricEditMode ?? false;
            // Leaving lyric mode keeps what was typed in the box. Otherwise the box follows the
            // mode once layout has run, since the lyric band changes the layout.
            if (e.PropertyName != null && doc?.IsLyricEditMode == false) HideLyricEditOverlay(saveCurrent: true);
            else Dispatcher.BeginInvoke(RefreshLyricEditOverlay, DispatcherPriority.Loaded);
        }
        // With a document the title reads as its display name, a dash, then the localized app
        // name. Without one it is just the app name. This step and those below run for every
        // property change.
        Title = doc is null ? Strings.Get("App.Name") : $"{doc.DisplayName} - {Strings.Get("App.Name")}";
        _scoreView.InvalidateMeasure();
        _scoreView.InvalidateVisual();
        UpdateUndoRedoMenu();
        // The total playing time is recomputed because the score may have changed.
        UpdateDurationText();
    }

    /// <summary>
    /// The refresh after the cursor or the selection moves: the view, the lyric box, every menu
    /// check and the status bar.
    /// </summary>
    private void OnCursorChanged()
    {
        // Playback sets the flag while it moves the cursor beat by beat; the playhead shows the
        // position, so the score is not re-rendered each time.
        if (!_suppressCursorChangedRender)
        {
            _scoreView.Selection = _document?.Selection;
            _scoreView.NoteSelection = _document?.NoteSelection;
            _scoreView.InvalidateMeasure();
            _scoreView.InvalidateVisual();
        }
        // The box is placed once layout has run, since a committed lyric can change the layout.
        if (_document?.IsLyricEditMode == true) Dispatcher.BeginInvoke(RefreshLyricEditOverlay, DispatcherPriority.Loaded);
        // These menu, toolbar and status updates run even while playback suppresses the render, so
        // the checks follow the moving cursor.
        UpdateNoteEffectMenuChecks();
        UpdateMarkerMenuChecks();
        UpdateEffectToolbarAvailability();
        UpdateDurationMenuChecks();
        UpdateVoiceMenuChecks();
        UpdateUndoRedoMenu();
        UpdateStatusBar();
        UpdateDurationText();
    }

    /// <summary>
    /// Maps a base duration to its string key. Any value not listed falls back to the quarter-note
    /// key.
    /// </summary>
    private static string DurationKeyFor(DurationBase d) => d switch
    {
        DurationBase.Whole => "Duration.Whole",
        DurationBase.Half => "Duration.Half",
        DurationBase.Quarter => "Duration.Quarter",
        DurationBase.Eighth => "Duration.Eighth",
        DurationBase.Sixteenth => "Duration.Sixteenth",
        DurationBase.ThirtySecond => "Duration.ThirtySecond",
        DurationBase.SixtyFourth => "Duration.SixtyFourth",
        _ => "Duration.Quarter",
    };

    /// <summary>
    /// Maps a voice to its string key. Any value not listed falls back to the melody key.
    /// </summary>
    private static string VoiceKeyFor(Voice v) => v switch
    {
        Voice.Melody => "Voice.Melody",
        Voice.Bass => "Voice.Bass",
        Voice.Other => "Voice.Other",
        _ => "Voice.Melody",
    };

    /// <summary>
    /// Zoom and voice; a transient message takes their place until its timer runs out.
    /// </summary>
    private void UpdateStatusBar()
    {
        // The zoom factor is shown as a whole percentage, so a _zoom of 1.25 reads 125%.
        var text = Strings.Get("Status.Zoom") + $"{_zoom * 100:0}%";
        if (_document != null)
        {
            var cursor = _document.Cursor;
            // The voice part is added only when a document is open. Show-all mode uses the
            // Voice.All key instead of the current voice.
            text += "    " + Strings.Get("Status.Voice")
                + Strings.Get(cursor.ShowAllVoices ? "Voice.All" : VoiceKeyFor(cursor.CurrentVoice));
        }
        // While a transient message is set, it replaces the whole text, zoom and voice included.
        StatusText.Text = _transientStatusText ?? text;
    }

    /// <summary>
    /// The note value at the cursor with its dot and tuplet, and the playing time of the score.
    /// </summary>
    private void UpdateDurationText()
    {
        // With no document the duration field is emptied rather than left stale.
        if (_document == null)
        {
            DurationText.Text = string.Empty;
            return;
        }
        var d = _document.GetEffectiveDuration();
        var text = Strings.Get("Status.Duration") + Strings.Get(DurationKeyFor(d.Base));
        // Modifiers are appended to the value name in a fixed order, dots then tuplet. A dotted
        // eighth triplet therefore reads as the eighth text, then the dotted text, then the
        // triplet text.
        if (d.Dots == MusicConstants.SingleDot) text += Strings.Get("Status.Modifier.Dotted");
        else if (d.Dots == MusicConstants.DoubleDot) text += Strings.Get("Status.Modifier.DoubleDotted");
        // Sextuplets have no modifier text.
        if (d.Tuplet == Tuplet.Triplet) text += Strings.Get("Status.Modifier.Triplet");
        else if (d.Tuplet == Tuplet.Quintuplet) text += Strings.Get("Status.Modifier.Quintuplet");
        else if (d.Tuplet == Tuplet.Septuplet) text += Strings.Get("Status.Modifier.Septuplet");
        // The builder gives milliseconds. The custom format prints minutes and two-digit seconds,
        // so 125000 ms reads 2:05.
        var total = TimeSpan.FromMilliseconds(MidiSequenceBuilder.ComputeTotalDurationMs(_document.Score));
        DurationText.Text = text + "    " + Strings.Get("Status.TotalDuration") + total.ToString(@"m\:ss");
    }

    /// <summary>
    /// Shows a message in the status bar for RenderConstants.TransientStatusDurationMs; a newer
    /// message restarts the time.
    /// </summary>
    private void ShowTransientStatus(string message)
    {
        _transientStatusText = message;
        // The timer is created on first use and reused by later messages.
        if (_transientStatusTimer == null)
        {
            _transientStatusTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(RenderConstants.TransientStatusDurationMs),
            };
            // The tick stops the timer so it fires once per message. It then clears the message
            // and redraws the normal status text.
            _transientStatusTimer.Tick += (_, _) =>
            {
                _transientStatusTimer.Stop();
                _transientStatusText = null;
                UpdateStatusBar();
            };
        }
        // Stopping before starting restarts the interval, so a new message gets the full display
        // time.
        _transientStatusTimer.Stop();
        _transientStatusTimer.Start();
        UpdateStatusBar();
    }

    private void OnVoiceSelect(object sender, RoutedEventArgs e)
    {
        if (_editor == null) return;
        // The menu item's Tag must parse as a Voice name. Any other sender or tag does nothing.
        if (sender is FrameworkElement fe
            && fe.Tag is string tag
            && Enum.TryParse<Voice>(tag, out var v))
        {
            _editor.SetCurrentVoice(v);
        }
    }

    private void OnVoiceSelectAll(object sender, RoutedEventArgs e)
    {
        // With no editor (no document) this does nothing.
        _editor?.SetShowAllVoices();
    }

    /// <summary>
    /// Exactly one voice check is set when a document is open: show-all clears the three
    /// single-voice items.
    /// </summary>
    private void UpdateVoiceMenuChecks()
    {
        if (_document == null) return;
        bool showAll = _document.Cursor.ShowAllVoices;
        Voice v = _document.Cursor.CurrentVoice;
        MenuVoiceMelody.IsChecked = !showAll && v == Voice.Melody;
        MenuVoiceBass.IsChecked = !showAll && v == Voice.Bass;
        MenuVoiceOther.IsChecked = !showAll && v == Voice.Other;
        MenuVoiceAll.IsChecked = showAll;

        // Mirror the highlight on the toolbar Voice buttons: the active voice gets the
        // selected border, the others fall back to the unselected border.
        var thin = RenderConstants.ToolbarVoiceButtonUnselectedBorderThickness;
        // Both thickness values come from RenderConstants, so the toolbar look is changed there
        // rather than here.
        var bold = RenderConstants.ToolbarVoiceButtonSelectedBorderThickness;
        ToolbarVoiceAllBorder.BorderThickness = showAll ? bold : thin;
        ToolbarVoiceBassBorder.BorderThickness = !showAll && v == Voice.Bass ? bold : thin;
        ToolbarVoiceMelodyBorder.BorderThickness = !showAll && v == Voice.Melody ? bold : thin;
        ToolbarVoiceOtherBorder.BorderThickness = !showAll && v == Voice.Other ? bold : thin;

        // Stem up / down only operates on the Other voice. Enable those toolbar
        // buttons only when the cursor is on Other.
        bool isOtherVoice = !showAll && v == Voice.Other;
        StemUpButton.IsEnabled = isOtherVoice;
        StemDownButton.IsEnabled = isOtherVoice;
    }

    private void OnZoomPreset(object sender, RoutedEventArgs e)
    {
        // The zoom factor comes from the sender's Tag. Parsing with the invariant culture keeps a
        // tag such as "1.5" valid whatever the UI locale's decimal separator is.
        if (sender is not FrameworkElement fe) return;
        if (fe.Tag is not string s) return;
        if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var z)) return;
        // fromFitWindow is passed false for these fixed presets.
        SetZoom(z, fromFitWindow: false);
    }

    /// <summary>
    /// The View menu's header, rest and dynamics checks are read from the score as it opens.
    /// </summary>
    private void OnViewMenuOpened(object sender, RoutedEventArgs e)
    {
        // With no document the score is null, and each == true comparison then yields an unchecked
        // item.
        var score = _document?.Score;
        MenuShowTitle.IsChecked = score?.HeaderDisplay.ShowTitle == true;
        MenuShowTempo.IsChecked = score?.HeaderDisplay.ShowTempo == true;
        MenuShowTuning.IsChecked = score?.HeaderDisplay.ShowTuning == true;
        MenuShowCapo.IsChecked = score?.HeaderDisplay.ShowCapo == true;
        MenuShowKey.IsChecked = score?.HeaderDisplay.ShowKey == true;
        MenuHideOtherRests.IsChecked = score?.HideOtherRests == true;
        MenuHideBassRests.IsChecked = score?.HideBassRests == true;
        MenuHideMelodyRests.IsChecked = score?.HideMelodyRests == true;
        MenuViewShowDynamics.IsChecked = score?.ShowDynamics == true;
    }

    /// <summary>
    /// Each header toggle hands the editor a lambda that flips one HeaderDisplay flag, together
    /// with a descriptive label string.
    /// </summary>
    private void OnToggleShowTitle(object sender, RoutedEventArgs e) => _editor?.SetHeaderDisplay(h => h.ShowTitle = !h.ShowTitle, "Toggle header title");
    private void OnToggleShowTempo(object sender, RoutedEventArgs e) => _editor?.SetHeaderDisplay(h => h.ShowTempo = !h.ShowTempo, "Toggle header tempo");
    private void OnToggleShowTuning(object sender, RoutedEventArgs e) => _editor?.SetHeaderDisplay(h => h.ShowTuning = !h.ShowTuning, "Toggle header tuning");
    private void OnToggleShowCapo(object sender, RoutedEventArgs e) => _editor?.SetHeaderDisplay(h => h.ShowCapo = !h.ShowCapo, "Toggle header capo");
    private void OnToggleShowKey(object sender, RoutedEventArgs e) => _editor?.SetHeaderDisplay(h => h.ShowKey = !h.ShowKey, "Toggle header key");

    private void OnToggleHideOtherRests(object sender, RoutedEventArgs e)
    {
        // The new value is the negation of the flag currently stored in the score. No document
        // means no change.
        if (_document != null) _editor?.SetHideVoiceRests(Voice.Other, !_document.Score.HideOtherRests);
    }

    private void OnToggleHideBassRests(object sender, RoutedEventArgs e)
    {
        if (_document != null) _editor?.SetHideVoiceRests(Voice.Bass, !_document.Score.HideBassRests);
    }

    private void OnToggleHideMelodyRests(object sender, RoutedEventArgs e)
    {
        if (_document != null) _editor?.SetHideVoiceRests(Voice.Melody, !_document.Score.HideMelodyRests);
    }

    /// <summary>
    /// Does nothing when there is no editor.
    /// </summary>
    private void OnClearIndividualRestHidden(object sender, RoutedEventArgs e) => _editor?.ClearAllIndividualRestHidden();

    private void OnToggleShowDynamics(object sender, RoutedEventArgs e)
    {
        if (_document != null) _editor?.SetShowDynamics(!_document.Score.ShowDynamics);
    }

    /// <summary>
    /// Each item passes a fixed count of measures per system, from 4 down to 1, to the editor for
    /// the whole score.
    /// </summary>
    private void OnFixMeasuresPerSystemAll4(object sender, RoutedEventArgs e) => _editor?.ApplyFixedMeasuresPerSystemAll(4);
    private void OnFixMeasuresPerSystemAll3(object sender, RoutedEventArgs e) => _editor?.ApplyFixedMeasuresPerSystemAll(3);
    private void OnFixMeasuresPerSystemAll2(object sender, RoutedEventArgs e) => _editor?.ApplyFixedMeasuresPerSystemAll(2);
    private void OnFixMeasuresPerSystemAll1(object sender, RoutedEventArgs e) => _editor?.ApplyFixedMeasuresPerSystemAll(1);

    private void OnResetAllSystemLayout(object sender, RoutedEventArgs e)
    {
        if (_editor == null) return;
        // The reset runs only when the user answers Yes to the confirmation.
        var res = System.Windows.MessageBox.Show(this, Strings.Get("Dialog.Confirm.ResetAllSystemLayout"),
            Strings.Get("Dialog.Confirm.Title"), MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (res == MessageBoxResult.Yes) _editor.ResetAllSystemLayoutFlags();
    }

    /// <summary>
    /// Only the language is set here. The window rebuild happens in OnLanguageChanged.
    /// </summary>
    private void OnLanguageEnglish(object sender, RoutedEventArgs e) => Strings.SetLanguage(AppLanguage.English);
    private void OnLanguageJapanese(object sender, RoutedEventArgs e) => Strings.SetLanguage(AppLanguage.Japanese);

    private void OnSelectTheme(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.MenuItem mi) return;
        if (mi.Tag is not string tag) return;
        // Any tag other than "Dark" selects the light theme.
        var t = tag == "Dark" ? AppState.AppTheme.Dark : AppState.AppTheme.Light;
        ApplyTheme(t);
    }

    private void OnToggleEffectToolbarPosition(object sender, RoutedEventArgs e)
    {
        // Each click cycles Left, Right, Hidden and back to Left. An unexpected value also goes to
        // Left.
        var next = _currentEffectToolbarPosition switch
        {
            AppState.EffectToolbarPosition.Left => AppState.EffectToolbarPosition.Right,
            AppState.EffectToolbarPosition.Right => AppState.EffectToolbarPosition.Hidden,
            _ => AppState.EffectToolbarPosition.Left,
        };
        ApplyEffectToolbarPosition(next);
    }

    private void ApplyEffectToolbarPosition(AppState.EffectToolbarPosition pos)
    {
        _currentEffectToolbarPosition = pos;
        switch (pos)
        {
            case AppState.EffectToolbarPosition.Left:
                // Left uses grid column 0 and right uses column 2. The one-pixel border is placed
                // on the edge facing the score.
                System.Windows.Controls.Grid.SetColumn(EffectToolbarScroll, 0);
                EffectToolbarScroll.Visibility = Visibility.Visible;
                EffectToolbarScroll.BorderThickness = new Thickness(0, 0, 1, 0);
                EffectToolbarToggleIcon.Text = IconChevronLeft;
                break;
            case AppState.EffectToolbarPosition.Right:
                System.Windows.Controls.Grid.SetColumn(EffectToolbarScroll, 2);
                EffectToolbarScroll.Visibility = Visibility.Visible;
                EffectToolbarScroll.BorderThickness = new Thickness(1, 0, 0, 0);
                EffectToolbarToggleIcon.Text = IconChevronRight;
                break;
            case AppState.EffectToolbarPosition.Hidden:
                // Hiding only collapses the toolbar and leaves its grid column as it was.
                EffectToolbarScroll.Visibility = Visibility.Collapsed;
                EffectToolbarToggleIcon.Text = IconHidden;
                break;
        }
        string hint = Strings.Get("Toolbar.Position.ToggleHint");
        // The tooltip key is built from the enum name, for example Toolbar.Position.Left.
        string posName = Strings.Get($"Toolbar.Position.{pos}");
        EffectToolbarToggleButton.ToolTip = $"{hint} — {posName}";
    }

    private void ApplyTheme(AppState.AppTheme theme)
    {
        _currentTheme = theme;
        // Applies the light or dark application theme with the Mica backdrop.
        ApplicationThemeManager.Apply(
            theme == AppState.AppTheme.Dark ? ApplicationTheme.Dark : ApplicationTheme.Light,
            WindowBackdropType.Mica,
            true);
        // Re-tune the help-text brush so it's readable on the new background.
        // Written to Application.Current.Resources so every element referencing
        // AppHelpTextBrush picks up the new brush.
        var helpColor = theme == AppState.AppTheme.Dark
            ? RenderConstants.HelpTextColorDark
            : RenderConstants.HelpTextColorLight;
        // A new brush is stored under the resource key rather than an existing one being changed.
        Application.Current.Resources["AppHelpTextBrush"] = new SolidColorBrush(helpColor);
        // Same idea for the shared dialog tab border color, bound via the
        // AppDialogTabBorderBrush resource key.
        var tabBorderColor = theme == AppState.AppTheme.Dark
            ? RenderConstants.DialogTabBorderColorDark
            : RenderConstants.DialogTabBorderColorLight;
        Application.Current.Resources["AppDialogTabBorderBrush"] = new SolidColorBrush(tabBorderColor);
        // The two theme checks are kept mutually exclusive.
        MenuThemeLight.IsChecked = theme == AppState.AppTheme.Light;
        MenuThemeDark.IsChecked = theme == AppState.AppTheme.Dark;
    }

    /// <summary>
    /// Reports JN only when it is chosen and its file is found. Otherwise it reports FluidR3.
    /// </summary>
    private SoundFontKind ActiveSoundFontKind()
        => _currentSoundFont == SoundFontKind.AcousticGuitarsJN
           && GuitarTabBuilder.App.Playback.SoundFontAssets.FindJnSoundFontPath() != null
            ? SoundFontKind.AcousticGuitarsJN
            : SoundFontKind.FluidR3;

    private void OnSelectSoundFont(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.MenuItem mi) return;
        if (mi.Tag is not string tag) return;
        // Any tag other than "JN" requests FluidR3.
        var requested = tag == "JN" ? SoundFontKind.AcousticGuitarsJN : SoundFontKind.FluidR3;
        // When JN is requested but its file cannot be found, a guide dialog is shown instead.
        // Re-applying the current kind then resets the menu checks to the sound font still in use.
        if (requested == SoundFontKind.AcousticGuitarsJN
            && GuitarTabBuilder.App.Playback.SoundFontAssets.FindJnSoundFontPath() == null)
        {
            new JnSoundFontGuideDialog { Owner = this }.ShowDialog();
            ApplySoundFont(_currentSoundFont);
            return;
        }
        // Playback is stopped only when the sound font actually changes.
        if (requested != _currentSoundFont)
            StopPlaybackIfPlaying();
        ApplySoundFont(requested);
    }

    private void ApplySoundFont(SoundFontKind kind)
    {
        _currentSoundFont = kind;
        MenuSoundFontFluidR3.IsChecked = kind == SoundFontKind.FluidR3;
        MenuSoundFontJN.IsChecked = kind == SoundFontKind.AcousticGuitarsJN;
        // Each apply, including a re-apply of the same kind, starts a background preload.
        PreloadSoundFont();
    }

    /// <summary>
    /// Lazily creates the playback engine and hooks up its events on first use.
    /// </summary>
    private PlaybackEngine EnsurePlaybackEngine()
    {
        // The engine and its two event subscriptions are created once and kept for the life of the
        // window.
        if (_playback == null)
        {
            _playback = new PlaybackEngine();
            _playback.PlaybackEnded += OnPlaybackEnded;
            _playback.BeatChanged += OnPlaybackBeatChanged;
        }
        return _playback;
    }

    private string ActiveSoundFontPath()
    {
        // JN is used only when chosen and found. In every other case the FluidR3 path is returned.
        var jn = GuitarTabBuilder.App.Playback.SoundFontAssets.FindJnSoundFontPath();
        if (_currentSoundFont == SoundFontKind.AcousticGuitarsJN && jn != null) return jn;
        return GuitarTabBuilder.App.Playback.SoundFontAssets.FluidR3Path;
    }

    private void PreloadSoundFont()
    {
        var path = ActiveSoundFontPath();
        // If the sound font file is missing, nothing is loaded and the engine is not created.
        if (!File.Exists(path)) return;
        var engine = EnsurePlaybackEngine();
        // Preload the SoundFont and prewarm the audio device off the UI thread.
        _ = Task.Run(() =>
        {
            // The task is not awaited, and any exception from loading or prewarming is discarded.
            try
            {
                engine.LoadSoundFont(path);
                engine.Prewarm();
            }
            catch
            {
            }
        });
    }

    private void OnLanguageChanged()
    {
        // The document and file lock are taken before this window is cleared. Nulling _fileLock
        // means this window no longer holds the lock it hands on.
        var doc = _document;
        var lock_ = _fileLock;
        _fileLock = null;
        // Unsubscribing keeps this window from reacting to later language changes after it is
        // closed.
        Strings.LanguageChanged -= OnLanguageChanged;
        // Leaving no document here also keeps closing this window from asking to discard it.
        ApplyDocument(null);
        // The new window is created after the switch, so it is built in the new language. It
        // receives the zoom, the lock and the document in that order.
        var fresh = new MainWindow();
        fresh.SetZoom(_zoom, fromFitWindow: false);
        fresh._fileLock = lock_;          // transfer the same Mutex to the new window
        fresh.ApplyDocument(doc);
        // The new window becomes the application's main window before this one is closed.
        Application.Current.MainWindow = fresh;
        fresh.Show();
        this.Close();
    }

    private void UpdateLanguageMenuChecks()
    {
        // Each menu item is checked for null before use, and the item whose language is current
        // gets the check.
        if (MenuLangEn != null) MenuLangEn.IsChecked = Strings.Current == AppLanguage.English;
        if (MenuLangJa != null) MenuLangJa.IsChecked = Strings.Current == AppLanguage.Japanese;
    }

    /// <summary>
    /// Help ▸ ReadMe — opens the ReadMe page in the default browser.
    /// </summary>
    private void OnHelpReadMe(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute is needed so the URL opens in the default browser rather than being
            // run as a program. A failure is logged and shown as a warning.
            Process.Start(new ProcessStartInfo { FileName = ReadMeUrl, UseShellExecute = true });
        }
        catch (Exception exc)
        {
            Log.Error("OpenReadMe", exc);
            System.Windows.MessageBox.Show(this, exc.Message, Strings.Get("Dialog.Error.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Help ▸ About — opens the About dialog.
    /// </summary>
    private void OnHelpAbout(object sender, RoutedEventArgs e)
    {
        new AboutDialog { Owner = this }.ShowDialog();
    }

    private void OnHelpOpenAppDataFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is the one holding the log file. An empty directory name returns
            // silently.
            var dir = Path.GetDirectoryName(Log.FilePath);
            if (string.IsNullOrEmpty(dir)) return;
            // The folder is created if missing so the shell can open it. Failures are logged and
            // shown with an error icon.
            Directory.CreateDirectory(dir);
            Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
        }
        catch (Exception exc)
        {
            Log.Error("OpenAppDataFolder", exc);
            System.Windows.MessageBox.Show(this, exc.Message, Strings.Get("Dialog.Error.Title"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
