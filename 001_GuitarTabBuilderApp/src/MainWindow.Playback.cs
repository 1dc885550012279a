using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using GuitarTabBuilder.App.Documents;
using GuitarTabBuilder.App.Editing;
using GuitarTabBuilder.App.Rendering;
using GuitarTabBuilder.App.Dialogs;
using GuitarTabBuilder.App.Localization;
using GuitarTabBuilder.App.Playback;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;
using GuitarTabBuilder.Core.Playback;
using GuitarTabBuilder.Core.Style;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using Clipboard = System.Windows.Clipboard;
using Point = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace GuitarTabBuilder.App;

public partial class MainWindow : FluentWindow
{
    // ===== Category: Marker =====

    private void OnToolbarMarkerToCoda(object sender, RoutedEventArgs e)
    {
        if (_editor == null || sender is not System.Windows.Controls.Button btn)
            return;
        var current = _editor.CurrentMeasureToCodaDirective();
        var options = new (string Header, ToCodaDirectiveKind Kind)[]
        {
            ("Menu.Insert.Marker.ToCoda.None", ToCodaDirectiveKind.None),
            ("Menu.Insert.Marker.ToCoda.ToCoda", ToCodaDirectiveKind.ToCoda),
            ("Menu.Insert.Marker.ToCoda.ToDoubleCoda", ToCodaDirectiveKind.ToDoubleCoda),
        }.Select(k =>
        {
            var isChecked = k.Kind == ToCodaDirectiveKind.None
                ? current == ToCodaDirectiveKind.None
                : current.HasFlag(k.Kind);
            return (Strings.Get(k.Header), k.Kind.ToString(), isChecked, true, (RoutedEventHandler)OnMarkerToCoda);
        })
        .ToList();
        OpenButtonPopupMenu(btn, options);
    }

    private void OnToolbarMarkerJump(object sender, RoutedEventArgs e)
    {
        if (_editor == null || sender is not System.Windows.Controls.Button btn)
            return;

        // Jump kinds are compared for equality, so at most one item is checked, unlike the ToCoda
        // flags above.
        var current = _editor.CurrentMeasureJump();
        var options = new (string Header, JumpDirectiveKind Kind)[]
        {
            ("Menu.Insert.Marker.Jump.None", JumpDirectiveKind.None),
            ("Menu.Insert.Marker.Jump.DaCapo", JumpDirectiveKind.DaCapo),
            ("Menu.Insert.Marker.Jump.DaCapoAlFine", JumpDirectiveKind.DaCapoAlFine),
            ("Menu.Insert.Marker.Jump.DaCapoAlCoda", JumpDirectiveKind.DaCapoAlCoda),
            ("Menu.Insert.Marker.Jump.DaCapoAlDoubleCoda", JumpDirectiveKind.DaCapoAlDoubleCoda),
            ("Menu.Insert.Marker.Jump.DalSegno", JumpDirectiveKind.DalSegno),
            ("Menu.Insert.Marker.Jump.DalSegnoAlFine", JumpDirectiveKind.DalSegnoAlFine),
            ("Menu.Insert.Marker.Jump.DalSegnoAlCoda", JumpDirectiveKind.DalSegnoAlCoda),
            ("Menu.Insert.Marker.Jump.DalSegnoAlDoubleCoda", JumpDirectiveKind.DalSegnoAlDoubleCoda),
            ("Menu.Insert.Marker.Jump.DalDoubleSegno", JumpDirectiveKind.DalDoubleSegno),
            ("Menu.Insert.Marker.Jump.DalDoubleSegnoAlFine", JumpDirectiveKind.DalDoubleSegnoAlFine),
            ("Menu.Insert.Marker.Jump.DalDoubleSegnoAlCoda", JumpDirectiveKind.DalDoubleSegnoAlCoda),
            ("Menu.Insert.Marker.Jump.DalDoubleSegnoAlDoubleCoda", JumpDirectiveKind.DalDoubleSegnoAlDoubleCoda),
            ("Menu.Insert.Marker.Jump.Fine", JumpDirectiveKind.Fine),
        }.Select(k =>
            (Strings.Get(k.Header), k.Kind.ToString(), current == k.Kind, true, (RoutedEventHandler)OnMarkerJump))
            .ToList();
        OpenButtonPopupMenu(btn, options);
    }

    private void OnToolbarMarkerSectionMark(object sender, RoutedEventArgs e)
    {
        if (_editor == null || sender is not System.Windows.Controls.Button btn)
            return;
        var current = _editor.CurrentMeasureSectionMark();
        // The menu is placed below the toolbar button itself.
        // Kinds with a glyph show it beside the text in the item header.
        var specs = new (string HeaderKey, SectionMarkKind Kind)[]
        {
            ("Menu.Insert.Marker.SectionMark.None", SectionMarkKind.None),
            ("Menu.Insert.Marker.SectionMark.Segno", SectionMarkKind.Segno),
            ("Menu.Insert.Marker.SectionMark.Coda", SectionMarkKind.Coda),
            ("Menu.Insert.Marker.SectionMark.DoubleSegno", SectionMarkKind.DoubleSegno),
            ("Menu.Insert.Marker.SectionMark.DoubleCoda", SectionMarkKind.DoubleCoda),
        };
        var menu = new System.Windows.Controls.ContextMenu
        {
            PlacementTarget = btn,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            FontSize = RenderConstants.ToolbarPopupMenuFontSize,
        };
        foreach (var (headerKey, kind) in specs)
        {
            var headerText = Strings.Get(headerKey);
            var (glyph, repeat) = SectionMarkGlyph(kind);
            // A repeat of zero or less means the kind has no glyph, and the header falls back to
            // plain text.
            object header = repeat > 0
                ? BuildSectionMarkHeader(headerText, glyph, repeat)
                : headerText;
            var item = new System.Windows.Controls.MenuItem
            {
                Header = header,
                Tag = kind.ToString(),
                IsCheckable = true,
                IsChecked = current == kind,
            };
            item.Click += OnMarkerSectionMark;
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void OnPlaybackToggle(object sender, RoutedEventArgs e)
    {
        if (_document == null) return;
        if (_playback?.IsPlaying == true)
        {
            StopPlaybackIfPlaying();
            return;
        }

        // Decide the target SoundFont: JN requires the file to exist, otherwise
        // fall back to FluidR3 and notify the user via status bar.
        var jnPath = GuitarTabBuilder.App.Playback.SoundFontAssets.FindJnSoundFontPath();
        // Use JN only when it is selected and its file was found. Otherwise the score plays
        // through FluidR3 and the status bar says so.
        var wantsJn = _currentSoundFont == SoundFontKind.AcousticGuitarsJN && jnPath is not null;
        if (_currentSoundFont == SoundFontKind.AcousticGuitarsJN && jnPath is null)
            ShowTransientStatus(Strings.Get("Playback.SoundFont.JnMissing"));

        var target = wantsJn ? SoundFontKind.AcousticGuitarsJN : SoundFontKind.FluidR3;
        var path = wantsJn ? jnPath! : GuitarTabBuilder.App.Playback.SoundFontAssets.FluidR3Path;
        // The fallback FluidR3 path is checked too; a missing file aborts with a warning before
        // the engine is created or loaded.
        if (!File.Exists(path))
        {
            MessageBox.Show(this,
                string.Format(Strings.Get("Playback.SoundFontNotFound"), path),
                Strings.Get("Menu.Playback"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var engine = EnsurePlaybackEngine();
        engine.LoadSoundFont(path);

        var seq = MidiSequenceBuilder.Build(_document.Score, SoundFontProfile.For(target));
        // An empty or zero-length score does not start playback. No voice state has been captured
        // yet, so there is nothing to restore.
        if (seq.Events.Count == 0 || seq.TotalDurationMs <= 0)
            return;

        _currentSequence = seq;
        // Save the voice before follow mode lets beat events switch it, so RestorePlaybackVoice
        // can put it back on stop or end.
        _playbackOriginalVoice = _document.Cursor.CurrentVoice;
        _playbackVoiceFollowMode = true;
        // In all-voices mode playback starts from the first slot of the cursor's measure.
        if (_document.Cursor.ShowAllVoices && _document.Cursor.BeatIndex != 0)
        {
            // The measure argument is null, so only the beat changes and the measure stays where
            // it is.
            _document.Cursor.Set(measureIndex: null, beatIndex: 0);
        }

        // Start playback from the beat found at the cursor's slot.
        var startMs = FindBeatStartTimeMs(seq, _document.Cursor);
        // On failure, StartPlaybackOrReport has already cleared the sequence and restored the
        // voice, so tracking must not start.
        if (!StartPlaybackOrReport(engine, seq, startMs)) return;

        _positionMap = new PlaybackPositionMap(seq, _document.Score);
        StartPlayheadTracking();
    }

    /// <summary>Starts playback. An audio output failure is reported and editing continues.</summary>
    private bool StartPlaybackOrReport(PlaybackEngine engine, MidiSequence seq, double startMs)
    {
        try
        {
            engine.Start(seq, startMs);
            return true;
        }
        catch (AudioOutputException ex)
        {
            // Undo the state OnPlaybackToggle set before Start, so a failed start leaves the
            // editor as it was before play.
            _currentSequence = null;
            StopPlayheadTracking();
            RestorePlaybackVoice();
            MessageBox.Show(this,
                Strings.Get("Dialog.Error.AudioOutputFailed") + ex.Message,
                Strings.Get("Dialog.Error.Title"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    private void RestorePlaybackVoice()
    {
        if (_document == null || _playbackOriginalVoice == null) return;
        // Put the voice back only if follow mode actually changed it, which avoids a needless
        // cursor change notification.
        if (_playbackVoiceFollowMode && _document.Cursor.CurrentVoice != _playbackOriginalVoice.Value)
        {
            _document.Cursor.CurrentVoice = _playbackOriginalVoice.Value;
            _document.Cursor.NotifyChanged();
        }
        _playbackOriginalVoice = null;
        _playbackVoiceFollowMode = false;
    }

    private void StopPlaybackIfPlaying()
    {
        if (_playback?.IsPlaying == true)
        {
            // Record the measure at stop time before tracking and the voice are reset.
            int? measureAtStop = null;
            // Query the map with the smoothed display clock, which is what the playhead showed,
            // before StopPlayheadTracking halts it.
            if (_positionMap != null && _positionMap.TryQuery(_displayTimeMs, out var capturedMeasure, out _))
            {
                measureAtStop = capturedMeasure;
            }
            _playback.Stop();
            StopPlayheadTracking();
            RestorePlaybackVoice();
            // Snap before OnCursorChanged so the single refresh renders the final position.
            SnapCursorToMeasureOnStop(measureAtStop);
            OnCursorChanged();
        }
    }

    /// <summary>
    /// When playback stops or ends, moves the cursor to the start (beat=0) of the measure
    /// it stopped in. If measureIndex is null, does nothing. In all-voices mode the click
    /// selection is applied again for that measure.
    /// </summary>
    private void SnapCursorToMeasureOnStop(int? measureIndex)
    {
        if (_document == null || measureIndex == null) return;
        var m = measureIndex.Value;
        _document.Cursor.Set(measureIndex: m, beatIndex: 0);
        if (_document.Cursor.ShowAllVoices)
            // Reapply click rule to match current cursor voice so the highlight and position line up.
            ApplyClickSelection(true, m);
    }

    /// <summary>
    /// Finds the start time of the beat at the cursor position, searching in order:
    /// 1) the current voice's beat at the cursor slot
    /// 2) the beat at the cursor slot in each other voice
    /// 3) the first beat of the same measure.
    /// </summary>
    private double FindBeatStartTimeMs(MidiSequence seq, EditorCursor cursor)
    {
        if (_document == null) return 0;
        var score = _document.Score;
        var track = score.Tracks.FirstOrDefault();
        // Without tracks the score's base time signature is used. Slot lookups below still
        // dereference track, so at least one track is expected.
        var timeSig = track is not null ? track.EffectiveTimeSignatureAt(score.TimeSignature, cursor.MeasureIndex) : score.TimeSignature;

        var beatIdx = LayoutHelpers.SlotToBeatIndex(track!, cursor.MeasureIndex, cursor.CurrentVoice, timeSig, cursor.BeatIndex);
        // A negative index means the slot does not start a beat in that voice.
        if (beatIdx >= 0)
        {
            foreach (var bt in seq.BeatTimestamps)
            {
                if (bt.MeasureIndex != cursor.MeasureIndex || bt.Voice != cursor.CurrentVoice) continue;
                if (bt.BeatIndex != beatIdx) continue;
                return bt.StartTimeMs;
            }
        }

        // The current voice may have a rest or gap at this slot, so use any other voice whose beat
        // starts there.
        foreach (var v in new[] { Voice.Melody, Voice.Bass, Voice.Other })
        {
            if (v == cursor.CurrentVoice) continue;
            var altBeat = LayoutHelpers.SlotToBeatIndex(track!, cursor.MeasureIndex, v, timeSig, cursor.BeatIndex);
            if (altBeat < 0) continue;
            foreach (var bt in seq.BeatTimestamps)
            {
                if (bt.MeasureIndex != cursor.MeasureIndex || bt.Voice != v) continue;
                if (bt.BeatIndex != altBeat) continue;
                return bt.StartTimeMs;
            }
        }

        foreach (var bt in seq.BeatTimestamps)
        {
            if (bt.MeasureIndex == cursor.MeasureIndex)
                return bt.StartTimeMs;
        }
        // Zero means playback starts from the beginning of the score when the cursor's measure has
        // no timestamps.
        return 0;
    }

    private void OnPlaybackEnded(object? sender, EventArgs e)
    {
        // The engine raises this off the UI thread, so the cursor and overlay work is marshalled
        // to the dispatcher.
        Dispatcher.BeginInvoke(() =>
        {
            // Take the end measure from the display clock so stopping and playing through
            // to the end settle on the same measure.
            int? endMeasure = null;
            if (_positionMap != null && _positionMap.TryQuery(_displayTimeMs, out var em, out _))
                endMeasure = em;
            StopPlayheadTracking();
            RestorePlaybackVoice();
            SnapCursorToMeasureOnStop(endMeasure);
            OnCursorChanged();
        });
    }

    /// <summary>
    /// Moves the cursor to the beat the engine reports. When follow mode is on,
    /// also switches to the beat's voice.
    /// _suppressCursorChangedRender bypasses the score view invalidation in OnCursorChanged to avoid per-beat rebuilds.
    /// </summary>
    private void OnPlaybackBeatChanged(object? sender, BeatChangedEventArgs e)
    {
        var bt = e.Beat;
        // Set the voice before the position so the beat's slot is resolved for that voice.
        Dispatcher.BeginInvoke(() =>
        {
            if (_document == null) return;
            var cursor = _document.Cursor;
            var track = _document.Score.Tracks.Count > 0 ? _document.Score.Tracks[0] : null;
            var timeSig = track?.EffectiveTimeSignatureAt(_document.Score.TimeSignature, bt.MeasureIndex)
                ?? _document.Score.TimeSignature;
            var slot = LayoutHelpers.RealBeatIndexToSlot(track!, bt.MeasureIndex, bt.Voice, timeSig, bt.BeatIndex);
            // A beat with no slot in the layout is clamped to the first slot of its measure.
            if (slot < 0) slot = 0;
            var voiceChanged = _playbackVoiceFollowMode && cursor.CurrentVoice != bt.Voice;
            var beatChanged = cursor.MeasureIndex != bt.MeasureIndex || cursor.BeatIndex != slot;
            if (!voiceChanged && !beatChanged) return;
            // The flag is checked by the cursor-changed handler. It is cleared in finally so an
            // exception cannot leave rendering suppressed.
            _suppressCursorChangedRender = true;
            try
            {
                if (voiceChanged) cursor.CurrentVoice = bt.Voice;
                // When only the voice changed, Set is not called, so the change has to be
                // announced explicitly.
                if (beatChanged) cursor.Set(measureIndex: bt.MeasureIndex, beatIndex: slot);
                else cursor.NotifyChanged();
            }
            finally { _suppressCursorChangedRender = false; }
        });
    }

    // ============== Playback playhead overlay ==============
    //
    // The overlay paints a vertical playhead line, recomputed every display frame
    // from a smoothed playback clock.

    private void StartPlayheadTracking()
    {
        if (_playheadTracking) return;
        _playheadTracking = true;
        // Seed the display clock from the engine so the first frame does not have to snap a large
        // drift.
        _displayTimeMs = _playback?.CurrentTimeMs ?? 0;
        _playheadClock.Restart();
        // The stopwatch was just restarted from zero, so the first frame's delta measures from
        // this point.
        _lastFrameClockMs = 0;
        CompositionTarget.Rendering += OnPlayheadFrame;
    }

    private void StopPlayheadTracking()
    {
        if (!_playheadTracking) return;
        _playheadTracking = false;
        CompositionTarget.Rendering -= OnPlayheadFrame;
        _playheadOverlay.ClearLine();
        _playheadOverlay.ClearMeasureRect();
    }

    private void OnPlayheadFrame(object? sender, EventArgs e)
    {
        if (_playback == null || !_playback.IsPlaying || _positionMap == null) return;

        var clockNow = _playheadClock.Elapsed.TotalMilliseconds;
        // The display clock advances by wall time between frames, which keeps the line moving
        // smoothly between the engine's coarser position updates.
        var deltaClock = clockNow - _lastFrameClockMs;
        _lastFrameClockMs = clockNow;
        _displayTimeMs += deltaClock;

        // Pull the display clock 3% toward the engine clock per frame; snap if more than 250 ms apart.
        var target = _playback.CurrentTimeMs;
        var drift = target - _displayTimeMs;
        // At 60 fps, a 100 ms drift shrinks by 3 ms in the first frame. Jumps larger than 250 ms,
        // such as a restart from a new position, are applied at once.
        if (Math.Abs(drift) > RenderConstants.PlayheadResyncThresholdMs) _displayTimeMs = target;
        else _displayTimeMs += drift * RenderConstants.PlayheadDriftCorrection;

        // Map the display time to a measure and a position within it.
        if (!_positionMap.TryQuery(_displayTimeMs, out var measureIndex, out var positionWholeNotes)) return;
        if (!_scoreView.TryGetPlayheadLine(measureIndex, positionWholeNotes, out var line)) return;

        // Layout coordinates are unzoomed, so they are scaled by _zoom to match the overlay and
        // scroll offsets.
        _playheadOverlay.SetLine(line.X * _zoom, line.StaffTop * _zoom, line.TabBottom * _zoom);
        // Highlight the whole measure when all voices are shown.
        if (_document?.Cursor.ShowAllVoices == true && _scoreView.TryGetMeasureRect(measureIndex, out var mr))
            _playheadOverlay.SetMeasureRect(mr.Left * _zoom, mr.Right * _zoom, mr.Top * _zoom, mr.Bottom * _zoom);
        else _playheadOverlay.ClearMeasureRect();
        AutoScrollToSystem(line.SystemTop * _zoom, line.SystemBottom * _zoom);
    }

    /// <summary>
    /// Scrolls so the playing system stays in view with a margin. A system taller than
    /// the viewport is aligned to its top. The offset eases toward the target each frame.
    /// </summary>
    private void AutoScrollToSystem(double systemTopPx, double systemBottomPx)
    {
        var pad = ScoreScroll.Padding;
        var vh = ScoreScroll.ActualHeight - pad.Top - pad.Bottom;
        if (vh <= 0) return;

        var curOffset = ScoreScroll.VerticalOffset;
        var visibleBot = curOffset + vh;
        var margin = RenderConstants.PlaybackScrollMarginPx;

        // Bring the system back inside the margins when it leaves them at the top or bottom.
        var target = curOffset;
        // Example with margin 72: if the offset is 500 and the system top is 540, then 540 < 572,
        // so the target becomes 468.
        if (systemTopPx < curOffset + margin)
            target = systemTopPx - margin;
        else if (systemBottomPx > visibleBot - margin)
            target = systemBottomPx - vh + margin;

        // When the system is taller than the viewport, align to its top.
        if (systemBottomPx - systemTopPx > vh - 2 * margin)
        {
            target = systemTopPx - margin;
        }

        // Clamp within the scroll range (ScrollableHeight).
        target = Math.Clamp(target, 0, ScoreScroll.ScrollableHeight);

        // Close the remaining gap by a fixed ratio each frame, so scrolling responds
        // immediately and decelerates smoothly into the target.
        var eased = curOffset + (target - curOffset) * FollowEaseRate;
        // Skip sub-half-pixel moves so the view stops issuing scroll calls once it is effectively
        // at the target.
        if (Math.Abs(eased - curOffset) >= RenderConstants.PlaybackScrollMinStepPx)
            ScoreScroll.ScrollToVerticalOffset(eased);
    }

    // Fraction of the remaining scroll distance covered per display frame.
    private const double FollowEaseRate = RenderConstants.PlaybackScrollLerpFactor;


    private void OnScoreProperties(object sender, RoutedEventArgs e)
    {
        if (_document == null || _editor == null) return;
        // Properties can change the score that the running sequence was built from, so playback
        // stops first.
        StopPlaybackIfPlaying();

        var dlg = new NewScoreDialog(_document.Score, ActiveSoundFontKind())
        {
            Owner = this,
        };
        if (dlg.ShowDialog() != true) return;

        _editor.UpdateScoreProperties(dlg.GetSettings());
    }

    private void OnOpenSettings(object sender, RoutedEventArgs e)
    {
        if (_document == null || _editor == null) return;

        // If already open, just bring to front.
        if (_activeSettingsDialog != null)
        {
            _activeSettingsDialog.Activate();
            return;
        }

        // Keep a clone of the stylesheet from before the dialog opens. Live previews replace
        // Score.Stylesheet, and this copy is what gets restored on close.
        var original = _document.Score.Stylesheet.Clone();
        var dlg = new SettingsDialog(_document.Score.Stylesheet, ApplyStylesheetPreview)
        {
            Owner = this,
        };
        _activeSettingsDialog = dlg;
        dlg.Closed += (_, _) =>
        {
            _activeSettingsDialog = null;
            if (dlg.Result != null && _document != null)
            {
                // Put the snapshot back before applying the result. Previews wrote into
                // Score.Stylesheet, and the editor change has to start from the pre-dialog state
                // so it is recorded against the real original.
                _document.Score.Stylesheet = original;
                PageMetrics.ApplyStylesheet(original);
                ApplyStylesheetChange(dlg.Result);
            }
            else if (_document != null)
            {
                // On cancel, throw the previews away by restoring the stylesheet as it was when
                // the dialog opened and re-laying out the view.
                _document.Score.Stylesheet = original;
                PageMetrics.ApplyStylesheet(original);
                _scoreView.InvalidateMeasure();
                _scoreView.InvalidateVisual();
            }
        };
        dlg.Show();
    }

    private void OnOpenKeyboardShortcuts(object sender, RoutedEventArgs e)
    {
        new ShortcutSettingsDialog { Owner = this }.ShowDialog();
    }

    private void OnOpenFileAssociation(object sender, RoutedEventArgs e)
    {
        new FileAssociationDialog { Owner = this }.ShowDialog();
    }

    private void OnOpenVelocitySettings(object sender, RoutedEventArgs e)
    {
        if (_document == null) return;

        if (_activeVelocitySettingsDialog != null)
        {
            _activeVelocitySettingsDialog.Activate();
            return;
        }

        var dlg = new VelocitySettingsDialog(_document.Score.PlaybackSettings)
        {
            Owner = this,
        };
        _activeVelocitySettingsDialog = dlg;
        dlg.SettingsChanged += OnVelocitySettingsChanged;
        dlg.Closed += (_, _) =>
        {
            // Detach and discard the debounce timer on close so a pending tick cannot restart
            // playback after the dialog is gone.
            dlg.SettingsChanged -= OnVelocitySettingsChanged;
            _activeVelocitySettingsDialog = null;
            _velocityRestartTimer?.Stop();
            _velocityRestartTimer = null;
        };
        dlg.Show();
    }

    private void OnVelocitySettingsChanged(object? sender, EventArgs e)
    {
        if (_document == null) return;
        // Velocity settings are stored in the score, so any change marks the document modified
        // even when nothing is playing.
        _document.IsModified = true;

        // If playback is active, restart it with a rebuilt sequence once changes
        // pause for 200 ms.
        if (_playback == null || !_playback.IsPlaying)
            return;

        // Create the debounce timer only once and reuse it. Every change restarts it, so a burst
        // of slider moves rebuilds the sequence one time, 200 ms after the last change.
        _velocityRestartTimer ??= new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(PlaybackConstants.VelocityDialogRestartDebounceMs),
        };
        // Remove the handler before adding it so repeated changes never attach
        // OnVelocityRestartTick more than once to the shared timer.
        _velocityRestartTimer.Tick -= OnVelocityRestartTick;
        _velocityRestartTimer.Tick += OnVelocityRestartTick;
        // Stop then Start resets the 200 ms interval, which pushes the restart back while changes
        // keep coming.
        _velocityRestartTimer.Stop();
        _velocityRestartTimer.Start();
    }

    private void OnVelocityRestartTick(object? sender, EventArgs e)
    {
        // The timer is one-shot in effect: stop it first so it does not tick again every 200 ms.
        _velocityRestartTimer?.Stop();
        if (_document == null || _playback?.IsPlaying != true) return;

        // Resume from the engine's current position so the rebuilt sequence continues where the
        // listener is rather than jumping back.
        var startMs = _playback.CurrentTimeMs;
        // Choose the SoundFont the same way as OnPlaybackToggle, so the rebuilt sequence uses the
        // profile of the font that is actually loaded.
        var target = (_currentSoundFont == SoundFontKind.AcousticGuitarsJN
                      && GuitarTabBuilder.App.Playback.SoundFontAssets.FindJnSoundFontPath() != null)
            ? SoundFontKind.AcousticGuitarsJN
            : SoundFontKind.FluidR3;
        var seq = MidiSequenceBuilder.Build(_document.Score, SoundFontProfile.For(target));
        if (seq.Events.Count == 0) return;
        _currentSequence = seq;
        StartPlaybackOrReport(_playback, seq, startMs);
    }

    private void ApplyStylesheetChange(Stylesheet newStyle)
    {
        if (_document == null || _editor == null) return;
        _editor.SetStylesheet(newStyle);
        // Read back the stylesheet from the score after SetStylesheet rather than newStyle, so
        // page metrics match what the editor actually stored.
        PageMetrics.ApplyStylesheet(_document.Score.Stylesheet);
        _scoreView.InvalidateMeasure();
        _scoreView.InvalidateVisual();
    }

    private void ApplyStylesheetPreview(Stylesheet style)
    {
        if (_document == null) return;
        // Previews store a clone so later edits in the dialog do not change the score's stylesheet
        // through a shared reference.
        _document.Score.Stylesheet = style.Clone();
        PageMetrics.ApplyStylesheet(_document.Score.Stylesheet);
        _scoreView.InvalidateMeasure();
        _scoreView.InvalidateVisual();
    }
}
