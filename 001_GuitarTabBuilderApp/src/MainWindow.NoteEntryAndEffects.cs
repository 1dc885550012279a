using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GuitarTabBuilder.App.Dialogs;
using GuitarTabBuilder.App.Documents;
using GuitarTabBuilder.App.Editing;
using GuitarTabBuilder.App.Localization;
using GuitarTabBuilder.App.Rendering;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;
using GuitarTabBuilder.Core.Style;
using Microsoft.Win32;

namespace GuitarTabBuilder.App;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    // ===== スタイルシート =====
    private void OnStylesheetExport(object sender, RoutedEventArgs e)
    {
        // Every stylesheet command needs an open document, so with none loaded the click does
        // nothing.
        if (_document == null) return;
        // The suggested file name reuses the document's own file name without its extension, so
        // "song.gtb" proposes "song.gtbstyle"; an unsaved document with no path proposes
        // "stylesheet.gtbstyle".
        var defaultName = !string.IsNullOrEmpty(_document.FilePath)
            ? Path.GetFileNameWithoutExtension(_document.FilePath)
            : "stylesheet";
        var dlg = new SaveFileDialog
        {
            Title = Strings.Get("Dialog.Stylesheet.Export.Title"),
            Filter = "Guitar Tab Builder Stylesheet (*.gtbstyle)|*.gtbstyle|All files (*.*)|*.*",
            DefaultExt = ".gtbstyle",
            FileName = defaultName + ".gtbstyle",
        };
        // ShowDialog returns a nullable bool, so both Cancel (false) and a dialog closed with no
        // result (null) stop the export.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Only the score's stylesheet is written to the chosen path; the document itself is
            // not saved or marked.
            StylesheetFile.Save(_document.Score.Stylesheet, dlg.FileName);
        }
        catch (Exception ex)
        {
            // A failed write is reported by appending the exception message to the localized
            // prefix, and is not rethrown, so the window stays usable.
            MessageBox.Show(this, Strings.Get("Dialog.Stylesheet.SaveFailed") + ex.Message,
                Strings.Get("Dialog.Error.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnStylesheetImport(object sender, RoutedEventArgs e)
    {
        // Import needs an editor as well as a document, because the loaded stylesheet is handed on
        // through ApplyStylesheetChange rather than assigned directly.
        if (_document == null || _editor == null) return;
        var dlg = new OpenFileDialog
        {
            Title = Strings.Get("Dialog.Stylesheet.Import.Title"),
            Filter = "Guitar Tab Builder Stylesheet (*.gtbstyle)|*.gtbstyle|All files (*.*)|*.*",
            DefaultExt = ".gtbstyle",
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // The file is loaded completely before anything is applied, so if Load throws,
            // ApplyStylesheetChange is never reached and the current stylesheet stays as it was.
            var loaded = StylesheetFile.Load(dlg.FileName);
            ApplyStylesheetChange(loaded);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Strings.Get("Dialog.Stylesheet.LoadFailed") + ex.Message,
                Strings.Get("Dialog.Error.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ===== 音符入力 =====
    private void OnDurationSelect(object sender, RoutedEventArgs e)
    {
        if (_editor == null) return;
        // While the cursor shows all voices, this handler and the other duration, tuplet, dot and
        // rest handlers below ignore the command.
        if (_document?.Cursor.ShowAllVoices ?? false) return;
        // The button's Tag must hold the name of a DurationBase member; a missing Tag or an
        // unknown name is silently ignored.
        if (sender is FrameworkElement fe && fe.Tag is string s && Enum.TryParse<DurationBase>(s, out var db))
        {
            _editor.SetDuration(db);
        }
    }

    private void OnDurationShorter(object sender, RoutedEventArgs e)
    {
        if (_editor == null) return;
        if (_document?.Cursor.ShowAllVoices ?? false) return;
        _editor.DurationShorter();
    }
    private void OnDurationLonger(object sender, RoutedEventArgs e)
    {
        if (_editor == null) return;
        if (_document?.Cursor.ShowAllVoices ?? false) return;
        _editor.DurationLonger();
    }
    private void OnToggleTriplet(object sender, RoutedEventArgs e)
    {
        if (_editor == null) return;
        if (_document?.Cursor.ShowAllVoices ?? false) return;
        // Each tuplet handler passes a fixed Tuplet value to the same ToggleTuplet call, so all
        // four buttons share one toggle path.
        _editor.ToggleTuplet(Tuplet.Triplet);
    }
    private void OnToggleQuintuplet(object sender, RoutedEventArgs e)
    {
        if (_editor == null) return;
        if (_document?.Cursor.ShowAllVoices ?? false) return;
        _editor.ToggleTuplet(Tuplet.Quintuplet);
    }
    private void OnToggleSextuplet(object sender, RoutedEventArgs e)
    {
        if (_editor == null) return;
        if (_document?.Cursor.ShowAllVoices ?? false) return;
        _editor.ToggleTuplet(Tuplet.Sextuplet);
    }
    private void OnToggleSeptuplet(object sender, RoutedEventArgs e)
    {
        if (_editor == null) return;
        if (_document?.Cursor.ShowAllVoices ?? false) return;
        _editor.ToggleTuplet(Tuplet.Septuplet);
    }
    private void OnToggleDots(object sender, RoutedEventArgs e)
    {
        if (_editor == null) return;
        if (_document?.Cursor.ShowAllVoices ?? false) return;
        _editor.ToggleDots();
    }
    private void OnToggleDoubleDot(object sender, RoutedEventArgs e)
    {
        if (_editor == null) return;
        if (_document?.Cursor.ShowAllVoices ?? false) return;
        _editor.ToggleDoubleDot();
    }
    private void OnToggleRest(object sender, RoutedEventArgs e)
    {
        if (_editor == null) return;
        if (_document?.Cursor.ShowAllVoices ?? false) return;
        _editor.ToggleRest();
    }

    // ===== 歌詞編集モード =====

    private void OnToggleLyricMode(object sender, RoutedEventArgs e)
    {
        if (_document == null) return;
        // Only the flag is flipped here; showing or hiding the text box is done by
        // RefreshLyricEditOverlay.
        _document.IsLyricEditMode = !_document.IsLyricEditMode;
    }

    /// <summary>歌詞編集用の TextBox を現在の小節の位置に重ねて表示する。</summary>
    private void RefreshLyricEditOverlay()
    {
        // When lyric mode is off, the overlay is hidden with saveCurrent false, so whatever is in
        // the box is not written back on this path.
        if (_document == null || !_document.IsLyricEditMode)
        {
            HideLyricEditOverlay(saveCurrent: false);
            return;
        }
        int idx = _document.Cursor.MeasureIndex;
        // 別の小節に移った場合は、直前に編集していた歌詞を保存する。
        if (idx != _lyricEditMeasureIdx)
        {
            SaveLyricEditTextIfDirty();
        }
        // The index is updated only after the save above, so the text is written to the measure it
        // was typed for. After a hide the stored index is -1, and that save call returns without
        // writing.
        _lyricEditMeasureIdx = idx;

        // A null rectangle means the score view has no lyric box for this measure; the overlay is
        // then collapsed instead of being placed.
        Rect? rect = _scoreView.GetLyricEditBox(idx);
        // Lyrics are read from and written to the first track only; with no tracks, or a cursor
        // index outside that track's measures, editing is not offered.
        var track = _document.Score.Tracks.Count > 0 ? _document.Score.Tracks[0] : null;
        bool canEdit = rect.HasValue && track != null && idx >= 0 && idx < track.Measures.Count;
        if (!canEdit)
        {
            _lyricEditTextBox.Visibility = Visibility.Collapsed;
            return;
        }

        var r = rect!.Value;
        // The rectangle is in unzoomed score coordinates, so position and size are multiplied by
        // _zoom. The minimum sizes keep the box usable when a measure's lyric area is tiny or the
        // zoom is small.
        _lyricEditTextBox.Margin = new Thickness(r.X * _zoom, r.Y * _zoom, 0, 0);
        _lyricEditTextBox.Width = Math.Max(RenderConstants.LyricEditTextBoxMinWidth, r.Width * _zoom);
        _lyricEditTextBox.Height = Math.Max(RenderConstants.LyricEditTextBoxMinHeight, r.Height * _zoom);

        // The box copies the stylesheet's lyric font, scaled by zoom, so typed text looks like the
        // rendered lyric; an empty family name falls back to "Yu Gothic".
        var fs = _document.Score.Stylesheet.FontSizes.Below.Lyric;
        _lyricEditTextBox.FontSize = fs.Size * _zoom;
        _lyricEditTextBox.FontFamily = new FontFamily(string.IsNullOrEmpty(fs.Family) ? "Yu Gothic" : fs.Family);
        _lyricEditTextBox.FontWeight = fs.Bold ? FontWeights.Bold : FontWeights.Normal;
        _lyricEditTextBox.FontStyle = fs.Italic ? FontStyles.Italic : FontStyles.Normal;

        // A measure with a null lyric shows an empty box instead of failing.
        _lyricEditTextBox.Text = track!.Measures[idx].Lyric ?? string.Empty;
        _lyricEditTextBox.Visibility = Visibility.Visible;
        // フォーカスがなければ当てて末尾にキャレット。既にフォーカスがあれば触らない（打鍵中に飛ばないように）。
        if (!_lyricEditTextBox.IsKeyboardFocusWithin)
        {
            _lyricEditTextBox.Focus();
            _lyricEditTextBox.CaretIndex = _lyricEditTextBox.Text.Length;
        }
    }

    /// <summary>現在表示中の小節のテキストをドキュメントに書き戻す。</summary>
    private void SaveLyricEditTextIfDirty()
    {
        if (_editor == null) return;
        // Writes the box text to the measure held in _lyricEditMeasureIdx whenever that index is
        // not negative, without comparing it to the stored lyric first.
        if (_lyricEditMeasureIdx < 0) return;
        // TextBox の値を直接取り出して書き戻す。
        _editor.SetMeasureLyric(_lyricEditMeasureIdx, _lyricEditTextBox.Text);
    }

    private void HideLyricEditOverlay(bool saveCurrent)
    {
        if (saveCurrent) SaveLyricEditTextIfDirty();
        // Resetting to -1 stops later saves from writing into a measure that is no longer shown.
        _lyricEditMeasureIdx = -1;
        _lyricEditTextBox.Visibility = Visibility.Collapsed;
        // フォーカスを ScoreView に戻す（キーバインドが効くように）。
        _scoreView.Focus();
    }

    /// <summary>TextBox 内の特殊キー処理（Tab で次小節、Shift+Tab で前小節、Enter/Esc で歌詞編集モードを抜ける）。</summary>
    private void OnLyricEditKeyDown(object sender, KeyEventArgs e)
    {
        if (_document == null) return;
        // Tab / Shift+Tab: 現テキストを保存して前後の小節へ移動。
        if (e.Key == Key.Tab)
        {
            SaveLyricEditTextIfDirty();
            // Only Shift alone counts as backwards; with any other modifier set, such as
            // Ctrl+Shift, Tab moves forward.
            int delta = (Keyboard.Modifiers == ModifierKeys.Shift) ? -1 : +1;
            int next = _document.Cursor.MeasureIndex + delta;
            var track = _document.Score.Tracks.Count > 0 ? _document.Score.Tracks[0] : null;
            // At the first or last measure the cursor stays where it is, but the text has already
            // been saved and the key is still handled.
            if (track != null && next >= 0 && next < track.Measures.Count)
            {
                _document.Cursor.Set(next, 0);
            }
            // Marking Tab as handled keeps WPF from moving keyboard focus out of the text box.
            e.Handled = true;
            return;
        }
        // Enter/Esc: 歌詞編集モードを抜ける。
        if (e.Key == Key.Enter || e.Key == Key.Escape)
        {
            // Enter and Escape only clear the mode flag; this handler does not save the text
            // itself.
            _document.IsLyricEditMode = false;
            e.Handled = true;
            return;
        }
    }

    private void OnLyricEditLostFocus(object sender, RoutedEventArgs e)
    {
        // 編集モード中にフォーカスを失った場合は、編集値だけは確実に保存しておく。
        SaveLyricEditTextIfDirty();
    }

    private void OnLyricEditGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // フォーカスが来たら選択範囲を作らず、キャレットを末尾に置く。
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _lyricEditTextBox.Select(_lyricEditTextBox.Text.Length, 0);
        }), DispatcherPriority.Input);
    }

    /// <summary>TextBox の標準ダブルクリック（単語選択）を無効化する。</summary>
    private void OnLyricEditPreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Handling the preview double-click stops the TextBox from selecting a word.
        e.Handled = true;
    }

    /// <summary>
    /// These handlers use the null-conditional call, so without an editor a click does nothing.
    /// </summary>
    private void OnToggleTie(object sender, RoutedEventArgs e) => _editor?.ToggleTie();
    private void OnToggleHammerPull(object sender, RoutedEventArgs e) => _editor?.ToggleHammerPull();
    private void OnToggleSlur(object sender, RoutedEventArgs e) => _editor?.ToggleSlur();
    private void OnToggleAccent(object sender, RoutedEventArgs e) => _editor?.ToggleAccent();
    private void OnToggleStaccato(object sender, RoutedEventArgs e) => _editor?.ToggleStaccato();

    // ===== 奏法 =====

    private void OnToggleDead(object sender, RoutedEventArgs e)
    {
        _editor?.ToggleDead();
        // After the toggle the current note is previewed, so the change can be heard.
        PreviewCurrentNote();
    }

    private void OnToggleGhost(object sender, RoutedEventArgs e)
    {
        _editor?.ToggleGhost();
        PreviewCurrentNote();
    }

    /// <summary>自然ハーモニクスのトグル。
    /// 対応していないフレットのときはステータスバーで通知する。</summary>
    private void OnNaturalHarmonic(object sender, RoutedEventArgs e)
    {
        HandleNaturalHarmonic();
    }

    private void OnArtificialHarmonic(object sender, RoutedEventArgs e)
    {
        HandleTouchHarmonic(HarmonicType.Artificial);
    }

    private void OnTapHarmonic(object sender, RoutedEventArgs e)
    {
        HandleTouchHarmonic(HarmonicType.Tap);
    }

    private void HandleNaturalHarmonic()
    {
        if (_editor == null) return;
        // A true result from ToggleNaturalHarmonic is treated as an unsupported fret. The status
        // text then lists the allowed frets, taken from the keys of
        // NaturalHarmonicFretToSemitones, sorted in ascending order and joined with ", ".
        if (_editor.ToggleNaturalHarmonic())
        {
            string keys = string.Join(", ", MusicConstants.NaturalHarmonicFretToSemitones.Keys.OrderBy(x => x));
            ShowTransientStatus(string.Format(Strings.Get("Status.NaturalHarmonic.InvalidFret"), keys));
        }
        PreviewCurrentNote();
    }

    private void HandleTouchHarmonic(HarmonicType type)
    {
        if (_editor == null) return;
        // すでに同じ種別なら解除して、別種別なら置き換える。
        var curType = _editor.CurrentNoteArticulationFlags().Item3;
        if (curType == type)
        {
            _editor.ClearHarmonic();
            return;
        }
        // The dialog is seeded with the note's pluck fret and touch offset, so existing values can
        // be edited.
        var (pluckFret, touchOffset) = _editor.CurrentHarmonicTouchContext();
        var d = new HarmonicTouchDialog(type, pluckFret, touchOffset) { Owner = this };
        // The harmonic is applied only if the dialog returns true and its Result is an int; OK
        // with no value changes nothing.
        if (d.ShowDialog() == true && d.Result is int v)
        {
            // The chosen value is routed by type: Tap goes to ApplyTapHarmonic, and anything else
            // reaching this line, namely Artificial, goes to ApplyArtificialHarmonic.
            if (type == HarmonicType.Tap) _editor.ApplyTapHarmonic(v);
            else _editor.ApplyArtificialHarmonic(v);
            PreviewCurrentNote();
        }
    }

    // ===== 装飾音・トリル・ビブラート =====

    private void HandleGraceNote()
    {
        if (_editor == null) return;
        // The current grace settings and the principal note's fret are passed to the dialog, so it
        // opens showing what the note already has.
        var (curFret, onBeat, transition, principalFret) = _editor.CurrentGraceContext();
        var d = new GraceNoteDialog(curFret, onBeat, transition, principalFret) { Owner = this };
        if (d.ShowDialog() == true)
        {
            var setting = d.Result;
            // After OK, a null Result means the user chose no grace note, so an existing one is
            // removed rather than left in place.
            if (setting != null) _editor.ApplyGraceNote(setting.Fret, setting.OnBeat, setting.Transition);
            else _editor.RemoveGraceNote();
            PreviewCurrentNote();
        }
    }

    private void HandleTrill()
    {
        if (_editor == null) return;
        var (trillFret, principalFret) = _editor.CurrentTrillContext();
        var d = new TrillDialog(trillFret, principalFret) { Owner = this };
        if (d.ShowDialog() == true)
        {
            // A null Result or a null Fret removes the trill; only an int fret applies one.
            if (d.Result?.Fret is int fret) _editor.ApplyTrill(fret);
            else _editor.RemoveTrill();
        }
    }

    private void OnToggleVibrato(object sender, RoutedEventArgs e) => _editor?.ToggleVibrato();
    /// <summary>
    /// OnToggleSlide and OnToggleLegatoSlide are also used as click handlers in the slide context
    /// menu below.
    /// </summary>
    private void OnToggleSlide(object sender, RoutedEventArgs e) => _editor?.ToggleShiftSlide();
    private void OnToggleLegatoSlide(object sender, RoutedEventArgs e) => _editor?.ToggleLegatoSlide();

    /// <summary>「1½/2」のような上げ指定。Tag は "値,種類" の形式。</summary>
    private void OnSetBend(object sender, RoutedEventArgs e)
    {
        if (_editor == null) return;
        // Bend menu items carry their setting in Tag as "value,shape"; a sender without a string
        // Tag is ignored.
        if (sender is not FrameworkElement fe || fe.Tag is not string tag) return;
        // "値,種類" を分解。value<=0 はオフ、それ以外は 1/4 音単位の上げ幅。
        var parts = tag.Split(',');
        // A tag that does not split into exactly two parts, or whose first part is not an integer,
        // is ignored.
        if (parts.Length != 2 || !int.TryParse(parts[0], out int value)) return;
        // Zero or less clears the bend before the shape is parsed, so the off item's "0,UpHold"
        // never checks its shape part.
        if (value <= 0) { _editor.ClearBend(); return; }
        // The shape is parsed ignoring case; a text that names no BendShape member leaves the bend
        // unchanged. For example "4,uphold" calls SetBend(4, BendShape.UpHold).
        if (!Enum.TryParse<BendShape>(parts[1], ignoreCase: true, out var shape)) return;
        _editor.SetBend(value, shape);
    }

    /// <summary>スライドボタンは単押しで種類と入出力方向を選ぶコンテキストメニューを開く。</summary>
    private void OnSlideToolbarClick(object sender, RoutedEventArgs e)
    {
        if (_editor == null || sender is not Button btn) return;
        // Item2 of the vibrato/slide flags is the slide type. The menu is rebuilt on every click,
        // so its check marks always show the note's state at that moment.
        var cur = _editor.CurrentNoteVibratoSlideFlags().Item2;
        var curIn = _editor.CurrentNoteSlideIn();
        var curOut = _editor.CurrentNoteSlideOut();

        var root = new ContextMenu();
        root.Items.Add(MakeCheckableMenuItem(Strings.Get("Menu.Effect.Sub.None"), cur == SlideType.None, OnSetSlideNone));
        // The shift and legato items are checked by kind (IsShiftKind, IsLegatoKind), so any slide
        // variant of that kind shows a check, and clicking goes through the toggle handlers.
        root.Items.Add(MakeCheckableMenuItem(Strings.Get("Menu.Effect.SlideShift"), cur.IsShiftKind(), OnToggleSlide));
        root.Items.Add(MakeCheckableMenuItem(Strings.Get("Menu.Effect.SlideLegato"), cur.IsLegatoKind(), OnToggleLegatoSlide));
        root.Items.Add(new Separator());
        var inMenu = new MenuItem { Header = Strings.Get("Menu.Effect.SlideIn") };
        inMenu.Items.Add(MakeCheckableMenuItem(Strings.Get("Menu.Effect.Sub.None"), curIn == SlideInType.None, OnSetSlideInNone));
        inMenu.Items.Add(MakeCheckableMenuItem(Strings.Get("Menu.Effect.SlideIn.FromBelow"), curIn == SlideInType.FromBelow, OnSetSlideInFromBelow));
        inMenu.Items.Add(MakeCheckableMenuItem(Strings.Get("Menu.Effect.SlideIn.FromAbove"), curIn == SlideInType.FromAbove, OnSetSlideInFromAbove));
        root.Items.Add(inMenu);
        var outMenu = new MenuItem { Header = Strings.Get("Menu.Effect.SlideOut") };
        outMenu.Items.Add(MakeCheckableMenuItem(Strings.Get("Menu.Effect.Sub.None"), curOut == SlideOutType.None, OnSetSlideOutNone));
        outMenu.Items.Add(MakeCheckableMenuItem(Strings.Get("Menu.Effect.SlideOut.Downwards"), curOut == SlideOutType.Downwards, OnSetSlideOutDownwards));
        outMenu.Items.Add(MakeCheckableMenuItem(Strings.Get("Menu.Effect.SlideOut.Upwards"), curOut == SlideOutType.Upwards, OnSetSlideOutUpwards));
        root.Items.Add(outMenu);
        // The menu is placed below the button and opened in code, because a plain click on a
        // Button does not open a ContextMenu by itself.
        root.PlacementTarget = btn;
        root.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        root.IsOpen = true;
    }

    /// <summary>タップボタンは単押しで なし / 右手 / 左手 を選ぶコンテキストメニューを開く。</summary>
    private void OnTapToolbarClick(object sender, RoutedEventArgs e)
    {
        if (_editor == null || sender is not Button btn) return;
        // Like the slide menu, the tap menu is built fresh on each click, with the current tap
        // kind checked.
        var tap = _editor.CurrentNoteTap();
        var root = new ContextMenu();
        root.Items.Add(MakeCheckableMenuItem(Strings.Get("Menu.Effect.Sub.None"), tap == TapKind.None, OnSetTapNone));
        root.Items.Add(MakeCheckableMenuItem(Strings.Get("Menu.Effect.Tap.RightHand"), tap == TapKind.RightHand, OnSetTapRightHand));
        root.Items.Add(MakeCheckableMenuItem(Strings.Get("Menu.Effect.Tap.LeftHand"), tap == TapKind.LeftHand, OnSetTapLeftHand));
        root.PlacementTarget = btn;
        root.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        root.IsOpen = true;
    }

    /// <summary>ベンドメニュー項目の IsChecked を、Tag が現在値と一致するかで再帰的に更新する。</summary>
    private static void UpdateBendMenuItemChecks(System.Windows.Controls.ItemsControl parent, string currentTag)
    {
        foreach (var child in parent.Items.OfType<System.Windows.Controls.MenuItem>())
        {
            // Items that have children are submenus: their own check state is not set, and the
            // search recurses into them. Separators are skipped by OfType<MenuItem>.
            if (child.Items.Count > 0)
            {
                UpdateBendMenuItemChecks(child, currentTag);
                continue;
            }
            if (!child.IsCheckable) continue;
            // Tags are compared as exact, case-sensitive strings, so only an item whose
            // "value,shape" text matches exactly is checked.
            child.IsChecked = child.Tag as string == currentTag;
        }
    }

    /// <summary>チェックマーク付きの単純トグル MenuItem を作る。</summary>
    private static MenuItem MakeCheckableMenuItem(string header, bool isChecked, RoutedEventHandler onClick)
    {
        // IsCheckable lets WPF flip the mark on click, but these menus are rebuilt on every open,
        // so the stored state is never reused.
        var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = isChecked };
        item.Click += onClick;
        return item;
    }

    /// <summary>ベンドボタンは単押しでコンテキストメニューを開く。</summary>
    private void OnBendToolbarClick(object sender, RoutedEventArgs e)
    {
        if (_editor == null || sender is not Button btn) return;
        var root = BuildBendContextMenu();
        root.PlacementTarget = btn;
        root.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        root.IsOpen = true;
    }

    /// <summary>ベンドボタンの値選択メニューを現在の状態で構築する（ボタン単押し用）。</summary>
    private ContextMenu BuildBendContextMenu()
    {
        var root = new ContextMenu();
        PopulateBendMenuItems(root);
        if (_editor != null)
        {
            // 現在のベンドと一致する項目だけをチェックする。
            var curBend = _editor.CurrentNoteBend();
            // With no bend the tag "0,UpHold" matches the off item. Otherwise a bend whose
            // PeakQuarter equals one of the four menu values and whose inferred shape has the same
            // text is checked; any other value leaves nothing checked.
            string? currentTag = curBend == null ? "0,UpHold" : $"{curBend.PeakQuarter},{curBend.InferShape()}";
            UpdateBendMenuItemChecks(root, currentTag);
        }
        return root;
    }

    /// <summary>ベンド用のメニュー項目（なし ＋ 値ごとの種類サブメニュー）を parent に追加する。</summary>
    private void PopulateBendMenuItems(ItemsControl parent)
    {
        // The off item uses the same OnSetBend path as the other items; its value of 0 makes
        // OnSetBend clear the bend.
        var offMenu = new MenuItem { Header = Strings.Get("Menu.Effect.Bend.None"), Tag = "0,UpHold", IsCheckable = true };
        offMenu.Click += OnSetBend;
        parent.Items.Add(offMenu);
        parent.Items.Add(new Separator());
        // Four values times three shapes gives four submenus of three items each. Every leaf Tag
        // is built as "{quarter},{shape code}", the format that OnSetBend and the check update
        // read back.
        var values = new[] { ("1/2", MusicConstants.BendHalfStepQuarter), ("1", MusicConstants.BendWholeStepQuarter), ("1½", MusicConstants.BendOneHalfStepQuarter), ("2", MusicConstants.BendTwoStepQuarter) };
        var shapeLabels = new[] { ("Menu.Effect.Bend.UpRelease", "UpRelease"), ("Menu.Effect.Bend.UpHold", "UpHold"), ("Menu.Effect.Bend.PreBendRelease", "PreBendRelease") };
        foreach (var (vLabel, vQuarter) in values)
        {
            var valueMenu = new MenuItem { Header = vLabel };
            foreach (var (shLabel, shCode) in shapeLabels)
            {
                // The header is localized, but the Tag keeps the untranslated shape code, so
                // parsing does not depend on the UI language.
                var item = new MenuItem { Header = Strings.Get(shLabel), Tag = $"{vQuarter},{shCode}", IsCheckable = true };
                item.Click += OnSetBend;
                valueMenu.Items.Add(item);
            }
            parent.Items.Add(valueMenu);
        }
    }

    /// <summary>
    /// OnGraceNote forwards to HandleGraceNote, which holds the dialog logic.
    /// </summary>
    private void OnGraceNote(object sender, RoutedEventArgs e) => HandleGraceNote();

    /// <summary>スライドタイプ（なし）と入出力方向。</summary>
    private void OnSetSlideNone(object sender, RoutedEventArgs e) => _editor?.SetSlideNone();
    /// <summary>
    /// The slide-in and slide-out setters assign a fixed value instead of toggling, so choosing the
    /// item that is already checked sets the same value again.
    /// </summary>
    private void OnSetSlideInNone(object sender, RoutedEventArgs e) => _editor?.SetSlideIn(SlideInType.None);
    private void OnSetSlideInFromBelow(object sender, RoutedEventArgs e) => _editor?.SetSlideIn(SlideInType.FromBelow);
    private void OnSetSlideInFromAbove(object sender, RoutedEventArgs e) => _editor?.SetSlideIn(SlideInType.FromAbove);
    private void OnSetSlideOutNone(object sender, RoutedEventArgs e) => _editor?.SetSlideOut(SlideOutType.None);
    private void OnSetSlideOutDownwards(object sender, RoutedEventArgs e) => _editor?.SetSlideOut(SlideOutType.Downwards);
    private void OnSetSlideOutUpwards(object sender, RoutedEventArgs e) => _editor?.SetSlideOut(SlideOutType.Upwards);

    /// <summary>タップ（なし / 右手 / 左手）。</summary>
    private void OnSetTapNone(object sender, RoutedEventArgs e) => _editor?.SetTap(TapKind.None);
    /// <summary>
    /// These handlers assign a TapKind directly; they are the click targets of the tap context menu
    /// above.
    /// </summary>
    private void OnSetTapRightHand(object sender, RoutedEventArgs e) => _editor?.SetTap(TapKind.RightHand);
    private void OnSetTapLeftHand(object sender, RoutedEventArgs e) => _editor?.SetTap(TapKind.LeftHand);

    /// <summary>ストローク方向をなしにする。</summary>
    private void OnSetStrokeNone(object sender, RoutedEventArgs e) => _editor?.ToggleStrokeDirection(StrokeDirection.None);

    /// <summary>アルペジオ方向をなしにする。</summary>
    private void OnSetArpeggioNone(object sender, RoutedEventArgs e) => _editor?.ToggleArpeggioDirection(ArpeggioDirection.None);

    /// <summary>カッティング方向をなしにする。</summary>
    private void OnSetCuttingNone(object sender, RoutedEventArgs e) => _editor?.ToggleCuttingDirection(CuttingDirection.None);
}
