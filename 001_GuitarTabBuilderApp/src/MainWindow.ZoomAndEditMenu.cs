/*
 * Connects the main window's menus, toolbar buttons and mouse wheel to the score editor and the
 * score view. Measure-level key and time signature changes go through modal dialogs, and their
 * results are written back through the editor. Marker, tuplet and edit commands call editor
 * methods, reading a menu item's Tag to pick the value. Zoom is held in _zoom, clamped in SetZoom
 * and applied as a scale transform on _scoreView; page navigation multiplies the view's page tops
 * by _zoom to get ScoreScroll offsets. Keyboard scrolling shares _scrollAnimTimer and
 * _scrollAnimTargetY so repeated steps merge into one eased motion, and edit handlers refresh menu
 * enablement through UpdateUndoRedoMenu after changing the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GuitarTabBuilder.App.Diagnostics;
using GuitarTabBuilder.App.Documents;
using GuitarTabBuilder.App.Dialogs;
using GuitarTabBuilder.App.Editing;
using GuitarTabBuilder.App.Localization;
using GuitarTabBuilder.App.Rendering;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;

namespace GuitarTabBuilder.App;

public partial class MainWindow : FluentWindow
{
    private void OpenTimeSignatureChangeDialog(int measureIndex)
    {
        // The index is checked only against the first track's measures, so an out-of-range index
        // or a score with no tracks does nothing.
        if (_document is null || _editor is null) return;
        var track = _document.Score.Tracks.Count > 0 ? _document.Score.Tracks[0] : null;
        if (track is null || measureIndex < 0 || measureIndex >= track.Measures.Count) return;
        var current = track.Measures[measureIndex].TimeSignatureChange;
        // The dialog gets both the change stored on this measure, which may be absent, and the
        // signature in force before it, so it can show what the measure would otherwise inherit.
        var effective = _editor.GetEffectiveTimeSignatureBefore(measureIndex);
        var dlg = new Dialogs.TimeSignatureChangeDialog(current, effective) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        // Only an OK close writes back, and whatever dlg.Result holds is passed to the editor
        // unchanged.
        _editor.SetMeasureTimeSignatureChange(measureIndex, dlg.Result);
    }

    /// <summary>
    /// Adds one checkable item whose check mark shows whether the measure already has a key
    /// signature change; clicking it opens the key dialog for that measure rather than changing
    /// anything directly.
    /// </summary>
    private void AddKeySignatureChangeContextMenu(System.Windows.Controls.ItemsControl menu, int measureIndex)
    {
        if (_document is null || _editor is null) return;
        var track = _document.Score.Tracks.Count > 0 ? _document.Score.Tracks[0] : null;
        if (track is null || measureIndex < 0 || measureIndex >= track.Measures.Count) return;
        var measure = track.Measures[measureIndex];

        var item = new System.Windows.Controls.MenuItem
        {
            Header = Strings.Get("Context.KeySignatureChange"),
            IsCheckable = true,
            IsChecked = measure.KeySignatureChange != null,
        };
        item.Click += (_, _) => OpenKeySignatureChangeDialog(measureIndex);
        menu.Items.Add(item);
    }

    private void OpenKeySignatureChangeDialog(int measureIndex)
    {
        if (_document is null || _editor is null) return;
        var track = _document.Score.Tracks.Count > 0 ? _document.Score.Tracks[0] : null;
        if (track is null || measureIndex < 0 || measureIndex >= track.Measures.Count) return;
        var measure = track.Measures[measureIndex];

        // The dialog works in displayed keys: both the inherited key and the measure's own change
        // are passed through PitchConverter.EffectiveKey with the track's capo fret and the
        // score's AutoConcertKey flag before being shown.
        var capoFret = track.CapoFret;
        var autoConcert = _document.Score.AutoConcertKey;
        var effectiveRaw = _editor.GetEffectiveKeySignatureBefore(measureIndex);
        var effective = PitchConverter.EffectiveKey(effectiveRaw, capoFret, autoConcert);

        var current = measure.KeySignatureChange is { } k
            ? PitchConverter.EffectiveKey(k, capoFret, autoConcert)
            : (KeySignature?)null;

        var dlg = new KeySignatureChangeDialog(current, effective) { Owner = this };
        if (dlg.ShowDialog() != true) return;

        KeySignature? result = null;
        if (dlg.Result is { } r)
        {
            // If the user confirms the same displayed key, the stored value is kept exactly as it
            // was instead of being converted back. Otherwise, with AutoConcertKey on, the chosen
            // key goes through Transpose(-capoFret) before storing, and with it off it is stored
            // as chosen. Example: with capo 3 and auto-concert on, a new key r is stored as
            // r.Transpose(-3).
            result = current.HasValue && current.Value == r
                ? measure.KeySignatureChange
                : (autoConcert ? r.Transpose(-capoFret) : r);
        }
        // When the dialog's Result is null, result stays null, and null is what the editor
        // receives.
        _editor.SetMeasureKeySignatureChange(measureIndex, result);
    }



    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        // Exactly Control must be held; Ctrl+Shift or other combinations fall through to normal
        // scrolling. Each wheel event changes zoom by one ZoomStep, up for a positive Delta,
        // whatever the Delta's size.
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            SetZoom(_zoom + (e.Delta > 0 ? RenderConstants.ZoomStep : -RenderConstants.ZoomStep));
            // Marking the event handled stops the same wheel turn from also scrolling the score.
            e.Handled = true;
        }
        else
            base.OnPreviewMouseWheel(e);
    }

    private void SetZoom(double zoom, bool fromFitWindow = false)
    {
        // Every zoom path in this file funnels through here, so the value is clamped to [ZoomMin,
        // ZoomMax]. Fit-window mode stays on only when the caller passes fromFitWindow, so any
        // other zoom change turns it off.
        _zoom = Math.Clamp(zoom, RenderConstants.ZoomMin, RenderConstants.ZoomMax);
        _fitWindowMode = fromFitWindow;
        ApplyZoom();
    }

    private void ApplyZoom()
    {
        // At exactly 1.0 the identity transform is used instead of a unity ScaleTransform.
        _scoreView.LayoutTransform = _zoom == 1.0
            ? Transform.Identity
            : new ScaleTransform(_zoom, _zoom);
        UpdateStatusBar();
        if (_document?.IsLyricEditMode == true)
            // Realign the lyric-edit overlay once layout has run at the new zoom.
            Dispatcher.BeginInvoke(RefreshLyricEditOverlay, DispatcherPriority.Loaded);
    }

    private void OnZoomIn(object sender, RoutedEventArgs e) => SetZoom(_zoom + RenderConstants.ZoomStep);
    private void OnZoomOut(object sender, RoutedEventArgs e) => SetZoom(_zoom - RenderConstants.ZoomStep);

    private void OnFitWindowWidth(object sender, RoutedEventArgs e) => FitToWindowWidth();

    private void FitToWindowWidth()
    {
        // ScoreScroll の実幅から Padding の左右を引いた幅にページ幅を合わせる。
        var padding = ScoreScroll.Padding;
        var availW = ScoreScroll.ActualWidth - padding.Left - padding.Right;
        // A width of zero or less, such as before the control has been laid out, leaves the zoom
        // untouched.
        if (availW <= 0) return;

        // Example: ActualWidth 1040 with 20px of padding on each side gives availW 1000; with a
        // page width of 800 that requests zoom 1.25, which SetZoom then clamps.
        var z = availW / PageMetrics.PageWidth;
        Log.Write($"FitToWindowWidth: availW={availW:F1} pageWidth={PageMetrics.PageWidth:F1} zoom={z:F4} clamped={Math.Clamp(z, RenderConstants.ZoomMin, RenderConstants.ZoomMax):F4}");
        // Passing fromFitWindow: true keeps fit-window mode on after SetZoom.
        SetZoom(z, fromFitWindow: true);
    }

    private void OnFitPage(object? sender, RoutedEventArgs e)
    {
        // ScoreScroll の実サイズから Padding を引いた領域に 1 ページが収まる倍率を求める。
        var padding = ScoreScroll.Padding;
        var availW = ScoreScroll.ActualWidth - padding.Left - padding.Right;
        var availH = ScoreScroll.ActualHeight - padding.Top - padding.Bottom;
        if (availW <= 0 || availH <= 0) return;
        const double pageVerticalGap = RenderConstants.InterPageGapPx;
        // Height is divided by the page height plus the inter-page gap, so one page and the gap
        // below it fit vertically. The smaller ratio wins so the page fits both ways. Example:
        // availH 900 with page height 880 and gap 20 gives byH 0.9; if byW is 1.1, z is 0.9.
        var byH = availH / (PageMetrics.PageHeight + pageVerticalGap);
        var byW = availW / PageMetrics.PageWidth;
        var z = Math.Min(byH, byW);
        Log.Write($"FitPage: actual=({ScoreScroll.ActualWidth:F1},{ScoreScroll.ActualHeight:F1}) " +
                  $"viewport=({ScoreScroll.ViewportWidth:F1},{ScoreScroll.ViewportHeight:F1}) " +
                  $"pad=({padding.Left},{padding.Top},{padding.Right},{padding.Bottom}) " +
                  $"avail=({availW:F1},{availH:F1}) zoom={z:F4}");

        // Remember the page the user was looking at, since SetZoom changes
        // the per-page pixel heights.
        var idx = FindPageIndexNearest(ScoreScroll.VerticalOffset);
        // Unlike fit-width, this call leaves fromFitWindow false, so fit-window mode is switched
        // off.
        SetZoom(z);
        // UpdateLayout forces the new scale to be applied now, so ScoreScroll's extent matches
        // page tops scaled by the new _zoom before scrolling back to the remembered page.
        UpdateLayout();
        ScrollToPage(idx);
    }

    private void OnNextPage(object sender, RoutedEventArgs e)
    {
        // Page tops from the view are treated as unscaled and multiplied by _zoom to compare them
        // with ScoreScroll's offset.
        var tops = _scoreView.GetPageTopYs();
        if (tops.Count == 0) return;
        var currentTop = ScoreScroll.VerticalOffset;
        const double tolerance = RenderConstants.PageScrollTolerancePx;
        for (int i = 0; i < tops.Count; i++)
        {
            // The tolerance keeps a page top lying just below the current offset from counting as
            // the next page. Example: with a tolerance of 10 at zoom 2, a top of 500 maps to 1000;
            // from offset 995 it is not above 1005, so it is skipped and the next later top, or
            // the bottom, is used.
            if (tops[i] * _zoom > currentTop + tolerance)
            {
                ScoreScroll.ScrollToVerticalOffset(tops[i] * _zoom);
                return;
            }
        }
        // Already on last partial page — scroll to the very bottom.
        ScoreScroll.ScrollToVerticalOffset(ScoreScroll.ScrollableHeight);
    }

    private void OnPrevPage(object sender, RoutedEventArgs e)
    {
        var tops = _scoreView.GetPageTopYs();
        if (tops.Count == 0) return;
        var currentTop = ScoreScroll.VerticalOffset;
        const double tolerance = RenderConstants.PageScrollTolerancePx;
        for (int i = tops.Count - 1; i >= 0; i--)
        {
            // Mirrors OnNextPage by scanning backward for the last top that lies above the offset
            // by more than the tolerance, so a view a few pixels below a page top moves to the
            // previous page instead of back onto the same one.
            if (tops[i] * _zoom < currentTop - tolerance)
            {
                ScoreScroll.ScrollToVerticalOffset(tops[i] * _zoom);
                return;
            }
        }
        // Already on first page — scroll to the top.
        ScoreScroll.ScrollToVerticalOffset(0);
    }

    /// <summary>
    /// Returns the page whose scaled top is closest to the offset; ties keep the earlier page, and
    /// 0 is returned when there are no pages. Because tops are scaled by the current _zoom, this
    /// must run before SetZoom changes it, as OnFitPage does.
    /// </summary>
    private int FindPageIndexNearest(double verticalOffset)
    {
        var tops = _scoreView.GetPageTopYs();
        if (tops.Count == 0) return 0;
        int best = 0;
        double bestDist = double.MaxValue;
        for (int i = 0; i < tops.Count; i++)
        {
            var d = Math.Abs(tops[i] * _zoom - verticalOffset);
            if (d < bestDist) { bestDist = d; best = i; }
        }
        return best;
    }

    private void ScrollToPage(int index)
    {
        var tops = _scoreView.GetPageTopYs();
        if (tops.Count == 0) return;
        // Clamping lets a remembered index survive a page count that shrank, landing on the last
        // page.
        index = Math.Clamp(index, 0, tops.Count - 1);
        ScoreScroll.ScrollToVerticalOffset(tops[index] * _zoom);
    }

    /// <summary>楽譜を先頭までスクロールする（駆動モード用）。</summary>
    private void ScrollScoreToTop()
    {
        if (ScoreScroll.Visibility != Visibility.Visible) return;
        // Stopping a running eased scroll keeps its next tick from pulling the view back toward
        // the old target. Resetting the target lets a later ScrollScoreVertically start from here.
        if (_scrollAnimTimer is { IsEnabled: true })
            _scrollAnimTimer.Stop();
        _scrollAnimTargetY = 0;
        ScoreScroll.ScrollToVerticalOffset(0);
    }

    /// <summary>楽譜を末尾までスクロールする（駆動モード用）。</summary>
    private void ScrollScoreToBottom()
    {
        if (ScoreScroll.Visibility != Visibility.Visible) return;
        // Same as scrolling to the top: the running animation is stopped and its target is moved
        // to the new position.
        if (_scrollAnimTimer is { IsEnabled: true })
            _scrollAnimTimer.Stop();
        var max = ScoreScroll.ScrollableHeight;
        _scrollAnimTargetY = max;
        ScoreScroll.ScrollToVerticalOffset(max);
    }

    /// <summary>楽譜を上下にスクロールする（駆動モード用）。
    /// 連打時に WPF レイアウトパイプラインの複数パスを累積させないよう、
    /// 目標値を adjust して単一の <see cref="DispatcherTimer"/> で
    /// イージングスクロールする。</summary>
    private void ScrollScoreVertically(double delta)
    {
        if (ScoreScroll.Visibility != Visibility.Visible) return;
        // While an animation runs, the new step is added to the pending target rather than to the
        // current offset, so quick repeated presses add up. Example: two +100 presses from offset
        // 0, the second arriving after the view has moved 20, give a target of 200, not 120.
        var baseY = _scrollAnimTimer is { IsEnabled: true }
            ? _scrollAnimTargetY
            : ScoreScroll.VerticalOffset;
        // The target is clamped to [0, ScrollableHeight], so presses past either end stop at the
        // edge.
        _scrollAnimTargetY = Math.Max(0, Math.Min(ScoreScroll.ScrollableHeight, baseY + delta));
        // The timer is created once, on first use, with its Tick handler attached, and is reused
        // afterwards; Start is skipped when it is already running.
        if (_scrollAnimTimer is null)
        {
            _scrollAnimTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(RenderConstants.KeyboardScrollAnimationIntervalMs),
            };
            _scrollAnimTimer.Tick += OnScrollAnimTick;
        }
        if (!_scrollAnimTimer.IsEnabled)
            _scrollAnimTimer.Start();
    }

    private void OnScrollAnimTick(object? sender, EventArgs e)
    {
        // Each tick moves the offset by the KeyboardScrollAnimationAlpha fraction of the remaining
        // distance, so the steps shrink geometrically. With 100 left and a fraction of 0.2, the
        // offset moves 20, then 16, then 12.8. Once less than the snap threshold remains, it jumps
        // exactly onto the target and stops the timer.
        var current = ScoreScroll.VerticalOffset;
        var remaining = _scrollAnimTargetY - current;
        if (Math.Abs(remaining) < RenderConstants.KeyboardScrollAnimationSnapThreshold)
        {
            ScoreScroll.ScrollToVerticalOffset(_scrollAnimTargetY);
            _scrollAnimTimer!.Stop();
            return;
        }
        // 指数減衰イージング（残距離の 20% ずつ近づく）
        ScoreScroll.ScrollToVerticalOffset(current + remaining * RenderConstants.KeyboardScrollAnimationAlpha);
    }

    private void OnEditUndo(object sender, RoutedEventArgs e)
    {
        if (_editor is null) return;
        // The menu is refreshed after each undo and redo so the Undo and Redo items follow the
        // editor's CanUndo and CanRedo.
        _editor.Undo();
        UpdateUndoRedoMenu();
    }

    private void OnEditRedo(object sender, RoutedEventArgs e)
    {
        if (_editor is null) return;
        _editor.Redo();
        UpdateUndoRedoMenu();
    }

    private void UpdateUndoRedoMenu()
    {
        // With no document open, the menu items keep whatever state they already had.
        if (_document is null) return;
        MenuEditUndo.IsEnabled = _editor?.CanUndo ?? false;
        MenuEditRedo.IsEnabled = _editor?.CanRedo ?? false;
        // カット/コピーは単一声部モードか、範囲選択があるときに有効。
        bool hasRange = _document?.HasRangeSelection ?? false;
        bool isAllVoices = _document?.Cursor.ShowAllVoices ?? false;
        MenuEditCut.IsEnabled = !isAllVoices || hasRange;
        MenuEditCopy.IsEnabled = !isAllVoices || hasRange;
        // 貼り付けは、全声部時は小節、単一声部時は拍または単一声部の小節が
        // クリップボードにあるかどうかで制御する。
        bool canPaste = _editor != null && (isAllVoices
            ? ClipboardData.HasMeasures
            : ClipboardData.HasBeats || ClipboardData.HasSingleVoiceMeasures);
        MenuEditPaste.IsEnabled = canPaste;
        // Paste-insert, blank-beat insert and the rest toggle are single-voice only, and
        // paste-insert also needs pasteable clipboard content.
        MenuEditPasteInsert.IsEnabled = canPaste && !isAllVoices;
        MenuEditInsertBlankBeat.IsEnabled = _editor != null && !isAllVoices;
        MenuToggleRest.IsEnabled = _editor != null && !isAllVoices;
    }

    private void OnEditCut(object sender, RoutedEventArgs e)
    {
        // The null-conditional call means the menu is refreshed even without an editor. After a
        // copy, the clipboard contents decide whether Paste is enabled.
        _editor?.CutSelection();
        UpdateUndoRedoMenu();
    }

    private void OnEditCopy(object sender, RoutedEventArgs e)
    {
        _editor?.CopySelection();
        UpdateUndoRedoMenu();
    }

    private void OnEditPaste(object sender, RoutedEventArgs e)
    {
        if (_editor is null) return;
        _editor.PasteOverwrite();
        UpdateUndoRedoMenu();
    }

    private void OnEditPasteInsert(object sender, RoutedEventArgs e)
    {
        if (_editor is null) return;
        // Re-checks the all-voices rule that UpdateUndoRedoMenu applies to the menu item, so this
        // handler does nothing in all-voices mode even if it is invoked.
        if (_document?.Cursor.ShowAllVoices == true) return;
        _editor.PasteInsert();
        UpdateUndoRedoMenu();
    }

    private void OnEditInsertBlankBeat(object sender, RoutedEventArgs e)
    {
        if (_editor is null) return;
        if (_document?.Cursor.ShowAllVoices == true) return;
        _editor.InsertBlankBeatBefore();
        UpdateUndoRedoMenu();
    }

    private void OnMeasureInsertAfter(object sender, RoutedEventArgs e)
    {
        if (_editor is null) return;
        // Measure insert and delete do not refresh the edit menu here.
        _editor.InsertMeasureAfter();
    }

    private void OnMeasureInsertBefore(object sender, RoutedEventArgs e)
    {
        if (_editor is null) return;
        _editor.InsertMeasureBefore();
    }

    private void OnMeasureDelete(object sender, RoutedEventArgs e)
    {
        if (_editor is null) return;
        _editor.DeleteSelectedMeasures();
    }

    /// <summary>
    /// Yields an empty first entry, then each letter followed by its primed form ("A", "A'", "B",
    /// "B'" through "Z'"), 53 entries in all.
    /// </summary>
    private static IEnumerable<string> RehearsalLetterSuggestions()
    {
        yield return "";
        for (char c = 'A'; c <= 'Z'; c++)
        {
            yield return c.ToString();
            yield return c + "'";
        }
    }

    private void OnMarkerRehearsal(object sender, RoutedEventArgs e)
    {
        if (_editor is null) return;
        // The dialog opens prefilled with the measure's current rehearsal text, and the entered
        // text is written back only after OK.
        var dlg = new SimpleTextInputDialog(
            Strings.Get("Dialog.MarkerRehearsal.Title"),
            Strings.Get("Dialog.MarkerRehearsal.Label"),
            _editor.GetCurrentMeasureRehearsalText(),
            RehearsalLetterSuggestions())
        { Owner = this };
        if (dlg.ShowDialog() != true) return;
        _editor.SetCurrentMeasureRehearsalText(dlg.GetText());
    }

    private void OnMarkerSection(object sender, RoutedEventArgs e)
    {
        if (_editor is null) return;
        // Same flow as the rehearsal marker, with the current section name prefilled and
        // SectionNameSuggestions offered.
        var dlg = new SimpleTextInputDialog(
            Strings.Get("Dialog.MarkerSection.Title"),
            Strings.Get("Dialog.MarkerSection.Label"),
            _editor.GetCurrentMeasureSectionName(),
            SectionNameSuggestions)
        { Owner = this };
        if (dlg.ShowDialog() != true) return;
        _editor.SetCurrentMeasureSectionName(dlg.GetText());
    }

    private void OnMarkerRepeatStart(object sender, RoutedEventArgs e)
    {
        if (_editor is null) return;
        _editor.ToggleCurrentMeasureRepeatStart();
    }

    private void OnMarkerRepeatEnd(object sender, RoutedEventArgs e)
    {
        if (_editor is null) return;
        // A sender with a numeric Tag sets the repeat end explicitly, as the toolbar popup's "0"
        // and "2" to "5" entries do; any sender without a parseable Tag toggles the repeat end
        // instead.
        if (sender is FrameworkElement fe && fe.Tag is string tag
            && int.TryParse(tag, out int n))
            _editor.SetCurrentMeasureRepeatEnd(n);
        else
            _editor.ToggleCurrentMeasureRepeatEnd();
    }

    private void OnMarkerVolta(object sender, RoutedEventArgs e)
    {
        if (_editor is null) return;
        if (sender is not MenuItem mi || mi.Tag is not string tag) return;
        if (!int.TryParse(tag, out int n)) return;
        // Tag "0" clears every volta number on the measure; any other number toggles only that
        // number, so several can be set together. Unparseable tags are ignored.
        if (n == 0)
            _editor.ClearCurrentMeasureVoltaNumbers();
        else
            _editor.ToggleCurrentMeasureVoltaNumber(n);
    }

    private void OnMarkerJump(object sender, RoutedEventArgs e)
    {
        if (_editor is null) return;
        if (sender is not MenuItem mi || mi.Tag is not string tag) return;
        // Tags are enum names (Enum.TryParse also accepts numeric text), and anything that does
        // not parse is ignored.
        if (!Enum.TryParse<JumpDirectiveKind>(tag, out var k)) return;
        _editor.SetCurrentMeasureJump(k);
    }

    private void OnMarkerToCoda(object sender, RoutedEventArgs e)
    {
        if (_editor is null) return;
        if (sender is not MenuItem mi || mi.Tag is not string tag) return;
        if (!Enum.TryParse<ToCodaDirectiveKind>(tag, out var d)) return;
        var cur = _editor.CurrentMeasureToCodaDirective();
        ToCodaDirectiveKind next;
        // ToCoda kinds are combined as bit flags: XOR with the chosen kind flips only its bits, so
        // choosing a kind already set removes it and leaves any others in place.
        if (d == ToCodaDirectiveKind.None)
            next = ToCodaDirectiveKind.None;          // メニューの「なし」: クリア
        else
            next = cur ^ d;                           // 選んだ種類をトグル
        _editor.SetCurrentMeasureToCodaDirective(next);
    }

    private void OnMarkerSectionMark(object sender, RoutedEventArgs e)
    {
        if (_editor is null) return;
        if (sender is not MenuItem mi || mi.Tag is not string tag) return;
        // As with jumps, the Tag must parse as a SectionMarkKind name or nothing happens.
        if (!Enum.TryParse<SectionMarkKind>(tag, out var kind)) return;
        _editor.SetCurrentMeasureSectionMark(kind);
    }

    /// <summary>
    /// Shows a popup menu under the given<br/>
    /// <see cref="Button"/> with checkable items. The <paramref name="items"/> tuple is
    /// (Header, Tag, IsChecked, IsEnabled, Handler).
    /// </summary>
    private static void OpenButtonPopupMenu(
        Button button,
        IEnumerable<(string Header, string Tag, bool IsChecked, bool IsEnabled, RoutedEventHandler Handler)> items)
    {
        // A new ContextMenu is built on every call and shown under the button by setting IsOpen.
        // Its check marks come from the caller's IsChecked values, so each opening reflects the
        // current state.
        var menu = new ContextMenu
        {
            PlacementTarget = button,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            FontSize = RenderConstants.ToolbarPopupMenuFontSize,
        };
        foreach (var (header, tag, isChecked, isEnabled, handler) in items)
        {
            var mi = new MenuItem
            {
                Header = header,
                Tag = tag,
                IsCheckable = true,
                IsChecked = isChecked,
                IsEnabled = isEnabled,
            };
            // Every item gets the caller's handler, which tells the items apart by their Tag
            // string rather than by header text.
            mi.Click += handler;
            menu.Items.Add(mi);
        }
        menu.IsOpen = true;
    }

    private void OnToolbarTupletClick(object sender, RoutedEventArgs e)
    {
        if (_editor is null || _document is null) return;
        if (sender is not Button button) return;
        // The check mark compares each kind with the tuplet of the document's effective duration,
        // and each kind is enabled only when the editor allows it for the current selection.
        var current = _document.GetEffectiveDuration().Tuplet;

        OpenButtonPopupMenu(
            button,
            _toolbarTupletKinds.Select(k => (
                Header: k.Label,
                Tag: k.Kind.ActualCount.ToString(),
                IsChecked: current == k.Kind,
                IsEnabled: _editor.IsTupletEnabledForCurrentSelection(k.Kind),
                Handler: (RoutedEventHandler)OnToolbarTupletItemClick)));
    }

    private void OnToolbarTupletItemClick(object sender, RoutedEventArgs e)
    {
        if (_editor is null) return;
        if (sender is not MenuItem mi) return;
        // A Tag that does not parse falls back to the triplet count.
        if (!int.TryParse(mi.Tag?.ToString(), out int count)) count = Tuplet.Triplet.ActualCount;
        var kindEntry = _toolbarTupletKinds.FirstOrDefault(k => k.Kind.ActualCount == count);
        // If no toolbar entry has that count, FirstOrDefault returns a default entry whose Kind
        // equals default(Tuplet), and that case also falls back to Triplet.
        var kind = kindEntry.Kind == default(Tuplet) ? Tuplet.Triplet : kindEntry.Kind;
        _editor.ToggleTuplet(kind);
    }

    /// <summary>
    /// Shows a popup menu under the<br/>
    /// 'Set as repeat end' toolbar button with Off / x2 / x3 / x4 / x5.
    /// </summary>
    private void OnToolbarMarkerRepeatEnd(object sender, RoutedEventArgs e)
    {
        if (_editor is null) return;
        if (sender is not Button button) return;
        // Off is checked when the measure has no repeat end; each xN item is checked only when a
        // repeat end exists with exactly N passes, so a pass count outside 2 to 5 leaves no item
        // checked. The tags feed OnMarkerRepeatEnd's numeric path.
        bool curRepeatEnd = _editor.CurrentMeasureRepeatEnd();
        int curPasses = _editor.CurrentMeasureRepeatEndPasses();

        OpenButtonPopupMenu(
            button,
            new (string Header, string Tag, bool IsChecked, bool IsEnabled, RoutedEventHandler Handler)[]
            {
                (Strings.Get("Menu.Insert.Marker.RepeatEnd.Off"), "0", !curRepeatEnd, true, OnMarkerRepeatEnd),
                (Strings.Get("Menu.Insert.Marker.RepeatEnd.x2"), "2", curRepeatEnd && curPasses == 2, true, OnMarkerRepeatEnd),
                (Strings.Get("Menu.Insert.Marker.RepeatEnd.x3"), "3", curRepeatEnd && curPasses == 3, true, OnMarkerRepeatEnd),
                (Strings.Get("Menu.Insert.Marker.RepeatEnd.x4"), "4", curRepeatEnd && curPasses == 4, true, OnMarkerRepeatEnd),
                (Strings.Get("Menu.Insert.Marker.RepeatEnd.x5"), "5", curRepeatEnd && curPasses == 5, true, OnMarkerRepeatEnd),
            });
    }

    private void OnToolbarMarkerVolta(object sender, RoutedEventArgs e)
    {
        if (_editor is null) return;
        if (sender is not Button button) return;
        // None is checked when the measure has no volta numbers. Numbers 1 to 5 are checked
        // independently, so several can show checked at once, and all of them route through
        // OnMarkerVolta.
        var curVoltas = _editor.CurrentMeasureVoltaNumbers();

        OpenButtonPopupMenu(
            button,
            new List<(string Header, string Tag, bool IsChecked, bool IsEnabled, RoutedEventHandler Handler)>
            {
                (Strings.Get("Menu.Insert.Marker.Volta.None"), "0", curVoltas.Count == 0, true, OnMarkerVolta),
                ("1", "1", curVoltas.Contains(1), true, OnMarkerVolta),
                ("2", "2", curVoltas.Contains(2), true, OnMarkerVolta),
                ("3", "3", curVoltas.Contains(3), true, OnMarkerVolta),
                ("4", "4", curVoltas.Contains(4), true, OnMarkerVolta),
                ("5", "5", curVoltas.Contains(5), true, OnMarkerVolta),
            });
    }
}
