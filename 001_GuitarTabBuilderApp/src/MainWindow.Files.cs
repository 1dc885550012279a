/*
 * Handles the main window's toolbar popups (let ring, dynamics, fermata), measure-level commands
 * aimed at the cursor's measure, the file lifecycle (new, open, import, save, PDF export, close),
 * drag and drop, and keyboard routing. Opening or saving to a new path first takes a per-file
 * mutex from TryCreateFileLock. Only after the load or write succeeds is the old lock released and
 * the new one stored in _fileLock; on failure the new mutex is released and disposed. The handlers
 * that replace or drop the document ask ConfirmDiscardIfModified before doing so. Key presses go
 * first to lyric mode, then to registered shortcuts, then to digit fret entry.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using GuitarTabBuilder.Core.IO;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.App.Dialogs;
using GuitarTabBuilder.Core.Music;
using GuitarTabBuilder.App.Editing;
using GuitarTabBuilder.App.Input;
using GuitarTabBuilder.App.Rendering;
using GuitarTabBuilder.App.Localization;
using GuitarTabBuilder.App.Playback;

namespace GuitarTabBuilder.App;

public partial class MainWindow
{
    /// <summary>
    /// Builds a context menu below the clicked toolbar element with one checkable item per let-ring
    /// kind. The item matching the current beat's let-ring value is checked, and clicking an item
    /// calls SetLetRing with that kind.
    /// </summary>
    private void OnToolbarLetRingClick(object sender, RoutedEventArgs e)
    {
        if (_editor is null) return;
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender, Placement = PlacementMode.Bottom };
        var current = _editor.CurrentBeatLetRing();
        foreach (var (kind, key) in new[]
        {
            (LetRingKind.None, "Menu.Effect.LetRing.None"),
            (LetRingKind.WithinMeasure, "Menu.Effect.LetRing.WithinMeasure"),
            (LetRingKind.AcrossMeasures, "Menu.Effect.LetRing.AcrossMeasures"),
        })
        {
            var captured = kind;
            var item = new MenuItem
            {
                Header = Strings.Get(key),
                IsCheckable = true,
                IsChecked = current == captured,
            };
            item.Click += (_, _) => _editor.SetLetRing(captured);
            menu.Items.Add(item);
        }
        // The menu is never assigned as the button's ContextMenu; setting IsOpen shows it once at
        // PlacementTarget using the bottom placement set above.
        menu.IsOpen = true;
    }

    /// <summary>
    /// The glyph shows mf both when there is no editor and when EffectiveDynamicsAtCursor returns
    /// null, so it always has a label.
    /// </summary>
    private void UpdateToolbarDynamicsGlyph()
    {
        if (_editor is null)
        {
            ToolbarDynamicsGlyph.Text = DynamicsKind.Mf.ToLatinLabel();
            return;
        }
        var d = _editor.EffectiveDynamicsAtCursor() ?? DynamicsKind.Mf;
        ToolbarDynamicsGlyph.Text = d.ToLatinLabel();
    }

    private void OnToolbarDynamicsClick(object sender, RoutedEventArgs e)
    {
        // A Button sender is required because OpenButtonPopupMenu anchors the popup to it.
        if (_editor is null || sender is not Button button) return;
        // A null result means the beat has no explicit mark, which checks the Clear item placed
        // first in the list.
        var current = _editor.CurrentBeatDynamics();
        // None first, then pp to ff, as in the Insert menu; each item's Tag names its level.
        OpenButtonPopupMenu(button, Enum.GetValues<DynamicsKind>()
            .Select(k => (Strings.Get($"Menu.Insert.Dynamics.{k}"), k.ToString(), current == k, true, (RoutedEventHandler)OnSetDynamics))
            .Prepend((Strings.Get("Menu.Insert.Dynamics.Clear"), "", current == null, true, OnClearDynamics)));
    }

    /// <summary>
    /// Unlike the dynamics menu, each fermata item has its own handler; the item whose kind equals
    /// the current beat's fermata is checked.
    /// </summary>
    private void OnToolbarFermataClick(object sender, RoutedEventArgs e)
    {
        if (_editor is null || sender is not Button button) return;
        var current = _editor.CurrentBeatFermata();
        OpenButtonPopupMenu(
            button,
            new (string Header, string Tag, bool IsChecked, bool IsEnabled, RoutedEventHandler Handler)[]
            {
                (Strings.Get("Menu.Effect.Fermata.None"), "None", current == FermataKind.None, true, OnSetFermataNone),
                (Strings.Get("Menu.Effect.Fermata.Normal"), "Normal", current == FermataKind.Normal, true, OnSetFermataNormal),
                (Strings.Get("Menu.Effect.Fermata.Short"), "Short", current == FermataKind.Short, true, OnSetFermataShort),
                (Strings.Get("Menu.Effect.Fermata.Long"), "Long", current == FermataKind.Long, true, OnSetFermataLong),
                (Strings.Get("Menu.Effect.Fermata.VeryLong"), "VeryLong", current == FermataKind.VeryLong, true, OnSetFermataVeryLong),
            });
    }

    /// <summary>
    /// The item's Tag names a DynamicsKind member; any other text is ignored.
    /// </summary>
    private void OnSetDynamics(object sender, RoutedEventArgs e)
    {
        // Tags come from DynamicsKind.ToString() in the toolbar menu, so a tag such as "Mf" parses
        // back to DynamicsKind.Mf. The Clear item's empty tag is routed to OnClearDynamics
        // instead.
        if (sender is FrameworkElement fe && fe.Tag is string tag && Enum.TryParse<DynamicsKind>(tag, out var kind))
            _editor?.SetDynamics(kind);
    }

    private void OnClearDynamics(object sender, RoutedEventArgs e) => _editor?.ClearDynamics();

    /// <summary>
    /// The tempo dialog receives the time position of the cursor's slot inside the measure, not
    /// just the measure index, so the change is anchored at that point.
    /// </summary>
    private void OnMeasureTempoChange(object sender, RoutedEventArgs e)
    {
        if (_document is null || _editor is null) return;
        int m = _document.Cursor.MeasureIndex;
        // A negative measure index means the cursor is not on a measure, and no dialog opens.
        if (m < 0) return;
        Rational at = _editor.GetSlotTimePosition(m, _document.Cursor.BeatIndex);
        OpenTempoChangeDialog(m, at);
    }

    private void OnMeasureTimeSigChange(object sender, RoutedEventArgs e)
    {
        if (_document is null) return;
        int m = _document.Cursor.MeasureIndex;
        if (m < 0) return;
        OpenTimeSignatureChangeDialog(m);
    }

    private void OnMeasureKeySigChange(object sender, RoutedEventArgs e)
    {
        if (_document is null) return;
        int m = _document.Cursor.MeasureIndex;
        if (m < 0) return;
        OpenKeySignatureChangeDialog(m);
    }

    private void OnMeasureSwingFeelChange(object sender, RoutedEventArgs e)
    {
        if (_document is null || _editor is null) return;
        if (sender is not FrameworkElement fe || fe.Tag is not string tag) return;
        int m = _document.Cursor.MeasureIndex;
        if (m < 0) return;
        // An unrecognised tag maps to null exactly like "None", so it is still passed to
        // SetMeasureSwingFeelChange rather than ignored.
        SwingFeelKind? newValue = tag switch
        {
            "None"                   => null,
            "Straight"               => SwingFeelKind.Straight,
            "SwingTriplet"           => SwingFeelKind.SwingTriplet,
            "SwingDotted"            => SwingFeelKind.SwingDotted,
            "SixteenthSwingTriplet"  => SwingFeelKind.SixteenthSwingTriplet,
            "SixteenthSwingDotted"   => SwingFeelKind.SixteenthSwingDotted,
            _                        => null,
        };
        _editor.SetMeasureSwingFeelChange(m, newValue);
    }

    private void OnMeasureGrowSystem(object sender, RoutedEventArgs e)
    {
        if (_document is null || _editor is null) return;
        int m = _document.Cursor.MeasureIndex;
        // The score view reports the displayed system that holds the cursor's measure. Here the
        // only guard is a null range; both ends of the range go to the editor.
        var range = _scoreView.GetSystemRangeContaining(m);
        if (range is null) return;
        _editor.GrowSystemByOne(range.Value.Item1, range.Value.Item2);
    }

    private void OnMeasureShrinkSystem(object sender, RoutedEventArgs e)
    {
        if (_document is null || _editor is null) return;
        int m = _document.Cursor.MeasureIndex;
        var range = _scoreView.GetSystemRangeContaining(m);
        if (range is null) return;
        _editor.ShrinkSystemByOne(range.Value.Item1, range.Value.Item2);
    }

    private void OnMeasureResetSystem(object sender, RoutedEventArgs e)
    {
        if (_document is null || _editor is null) return;
        int m = _document.Cursor.MeasureIndex;
        var range = _scoreView.GetSystemRangeContaining(m);
        if (range is null) return;
        _editor.ResetSystemLayoutFlags(range.Value.Item1, range.Value.Item2);
    }

    /// <summary>
    /// Returns true without prompting when there is no document or it is unmodified. Otherwise only
    /// a Yes answer allows the caller to go on.
    /// </summary>
    private bool ConfirmDiscardIfModified()
    {
        if (_document is null || !_document.IsModified) return true;
        var res = MessageBox.Show(
            Strings.Get("Dialog.Confirm.Discard"),
            Strings.Get("Dialog.Confirm.Title"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        return res == MessageBoxResult.Yes;
    }

    private void OnFileNew(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDiscardIfModified()) return;
        // Nothing is released or replaced until the dialog is confirmed, so cancelling keeps the
        // current document and its lock.
        var dlg = new NewScoreDialog(null, ActiveSoundFontKind()) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        var score = dlg.BuildScore();
        // 初期スタイル: ユーザ既定 (無ければ組み込み) を適用する。
        score.Stylesheet = Core.Style.StylesheetFile.LoadUserDefaultOrBuiltIn();
        ReleaseFileLock();
        // The new document has no file path and is marked modified, so the first Save goes to Save
        // As and closing prompts.
        ApplyDocument(new Documents.ScoreDocument(score, null) { IsModified = true });
    }

    private void OnFileOpen(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDiscardIfModified()) return;
        var ofd = new OpenFileDialog
        {
            Title = Strings.Get("Dialog.Open.Title"),
            Filter = "Guitar Tab Builder Score (*.gtb)|*.gtb|All files (*.*)|*.*",
            DefaultExt = ".gtb",
        };
        if (ofd.ShowDialog(this) != true) return;
        // confirmDiscard is false because the prompt was already shown above, which avoids asking
        // twice.
        LoadScoreFromPath(ofd.FileName, confirmDiscard: false);
    }

    private void OnFileMusicXmlImport(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDiscardIfModified()) return;
        var ofd = new OpenFileDialog
        {
            Title = Strings.Get("Dialog.MusicXmlImport.Title"),
            Filter = "MusicXML files (*.xml;*.musicxml)|*.xml;*.musicxml|All files (*.*)|*.*",
            DefaultExt = ".xml",
        };
        if (ofd.ShowDialog(this) != true) return;
        // Import and stylesheet loading run before ReleaseFileLock, so an import failure shows the
        // message and leaves the current document and its lock in place.
        try
        {
            var score = MusicXmlImporter.Import(ofd.FileName);
            score.Stylesheet = Core.Style.StylesheetFile.LoadUserDefaultOrBuiltIn();
            ReleaseFileLock();
            var newDoc = new Documents.ScoreDocument(score, null) { IsModified = true };
            // MusicXML 取り込みでは全ボイスを表示して多声譜を編集したい場面が多いためデフォルト ON にする。
            newDoc.Cursor.ShowAllVoices = true;
            ApplyDocument(newDoc);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                Strings.Get("Dialog.Error.MusicXmlImportFailed") + ex.Message,
                Strings.Get("Dialog.Error.Title"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnFileGpImport(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDiscardIfModified()) return;
        var ofd = new OpenFileDialog
        {
            Title = Strings.Get("Dialog.GpImport.Title"),
            Filter = "Guitar Pro files (*.gp)|*.gp|All files (*.*)|*.*",
            DefaultExt = ".gp",
        };
        if (ofd.ShowDialog(this) != true) return;
        try
        {
            // Same order as the MusicXML import: the current lock is released only after the
            // Guitar Pro file parsed successfully.
            var score = GpDirectImporter.Import(ofd.FileName);
            // 既定スタイルを適用 (ユーザ既定、無ければ組み込み)
            score.Stylesheet = Core.Style.StylesheetFile.LoadUserDefaultOrBuiltIn();
            ReleaseFileLock();
            var newDoc = new Documents.ScoreDocument(score, null) { IsModified = true };
            // gp インポートでも全ボイス表示を ON にする。
            newDoc.Cursor.ShowAllVoices = true;
            ApplyDocument(newDoc);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                Strings.Get("Dialog.Error.GpImportFailed") + ex.Message,
                Strings.Get("Dialog.Error.Title"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>指定パスの楽譜を開く（ファイル関連付けから呼び出される）。</summary>
    public void LoadScoreFromPath(string path, bool confirmDiscard = true)
    {
        if (confirmDiscard && !ConfirmDiscardIfModified()) return;
        // Both paths are expanded to full paths and compared case-insensitively, so a relative
        // path and the absolute path of the already open file count as the same and nothing is
        // reloaded or locked.
        var currentPath = _document?.FilePath;
        if (currentPath is not null &&
            string.Equals(Path.GetFullPath(currentPath), Path.GetFullPath(path),
                          StringComparison.OrdinalIgnoreCase))
        {
            return; // 同じファイルが既に開いているので再読込しない
        }

        // The lock for the new file is taken before loading; a null result is reported as the file
        // already being open and the current document is kept.
        var newLock = TryCreateFileLock(path);
        if (newLock is null)
        {
            MessageBox.Show(this,
                Strings.Get("Dialog.Error.FileAlreadyOpen"),
                Strings.Get("Dialog.Error.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            var score = ScoreFile.Load(path);
            var newDoc = new Documents.ScoreDocument(score, path);
            // 開いた楽譜は全ボイス表示を ON で開く。
            newDoc.Cursor.ShowAllVoices = true;
            // The old lock is released only after the score loaded and the document was built, so
            // a failed load leaves the current file open and locked.
            ReleaseFileLock();
            _fileLock = newLock;
            ApplyDocument(newDoc);
        }
        catch (Exception ex)
        {
            // ReleaseMutex throws ApplicationException when this thread does not own the mutex;
            // that is swallowed and the mutex is disposed either way.
            try { newLock.ReleaseMutex(); } catch (ApplicationException) { /* mutex is not held by this thread */ }
            newLock.Dispose();
            MessageBox.Show(this,
                Strings.Get("Dialog.Error.OpenFailed") + ex.Message,
                Strings.Get("Dialog.Error.Title"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }


    /// <summary>ドロップ対象から最初の .gtb (大文字小文字無視) を返す。無ければ null。.lnk はシェル経由でショートカット先を解決して .gtb のみ採用する。</summary>
    private static string? FirstGtbFromDrop(DragEventArgs e)
    {
        // Paths are checked in drop order and the first usable one wins; files with other
        // extensions are skipped.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return null;
        foreach (var p in paths)
        {
            var ext = Path.GetExtension(p);
            if (string.Equals(ext, ".gtb", StringComparison.OrdinalIgnoreCase)) return p;
            if (string.Equals(ext, ".lnk", StringComparison.OrdinalIgnoreCase))
            {
                // For a shortcut, only a target that itself ends in .gtb is accepted; for example,
                // a shortcut to a .pdf is skipped and the loop continues.
                var target = ResolveLnkTargetOrNull(p);
                if (target is not null && string.Equals(Path.GetExtension(target), ".gtb", StringComparison.OrdinalIgnoreCase))
                    return target;
            }
        }
        return null;
    }

    /// <summary>Windows シェル互換のショートカット (.lnk) を解決してリンク先パスを返す。失敗や対象なしなら null。</summary>
    private static string? ResolveLnkTargetOrNull(string lnkPath)
    {
        try
        {
            // The shortcut is read through the late-bound WScript.Shell COM object. A missing
            // ProgID, a COM failure or a runtime binder error all end as null.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return null;
            object? shell = Activator.CreateInstance(shellType);
            dynamic shortcut = ((dynamic)shell!).CreateShortcut(lnkPath);
            string? path = shortcut.TargetPath as string;
            return string.IsNullOrWhiteSpace(path) ? null : path;
        }
        catch
        {
            return null;
        }
    }

    private void OnWindowDragEnter(object sender, DragEventArgs e)
    {
        // The copy effect is offered only when the drop holds a usable .gtb path, and the event is
        // marked handled so that effect is kept.
        e.Effects = FirstGtbFromDrop(e) is not null ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnWindowDrop(object sender, DragEventArgs e)
    {
        var path = FirstGtbFromDrop(e);
        if (path is null) return;
        // Handled is set only when a path was found, so other drops keep routing.
        e.Handled = true;
        // Drops have no earlier prompt, so unsaved-changes confirmation happens inside
        // LoadScoreFromPath.
        LoadScoreFromPath(path, confirmDiscard: true);
    }

    private void OnFileSave(object sender, RoutedEventArgs e)
    {
        if (_document is null) return;
        // A document without a path, such as a new or imported score, is saved through the Save As
        // dialog.
        if (string.IsNullOrEmpty(_document.FilePath))
        {
            OnFileSaveAs(sender, e);
            return;
        }
        SaveDocumentTo(_document.FilePath);
    }

    private void OnFileSaveAs(object sender, RoutedEventArgs e)
    {
        if (_document is null) return;
        // The suggested file name is the score title, or the localized untitled name when the
        // title is blank; DefaultExt adds .gtb when no extension is typed.
        var sfd = new SaveFileDialog
        {
            Title = Strings.Get("Dialog.Save.Title"),
            Filter = "Guitar Tab Builder Score (*.gtb)|*.gtb|All files (*.*)|*.*",
            DefaultExt = ".gtb",
            FileName = string.IsNullOrWhiteSpace(_document.Score.Title)
                ? Strings.Get("App.Untitled")
                : _document.Score.Title,
        };
        if (sfd.ShowDialog(this) != true) return;
        SaveDocumentTo(sfd.FileName);
    }

    private void OnFilePdfExport(object sender, RoutedEventArgs e)
    {
        if (_document is null) return;
        var sfd = new SaveFileDialog
        {
            Title = Strings.Get("Dialog.PdfExport.Title"),
            Filter = "PDF Document (*.pdf)|*.pdf|All files (*.*)|*.*",
            DefaultExt = ".pdf",
            FileName = string.IsNullOrWhiteSpace(_document.Score.Title)
                ? Strings.Get("App.Untitled")
                : _document.Score.Title,
        };
        if (sfd.ShowDialog(this) != true) return;
        try
        {
            // The PDF is produced from the score view. A failure is shown as a warning, and the
            // document's path and modified state are not touched.
            Export.PdfExporter.Export(_scoreView, sfd.FileName, _document.Score.Title);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                Strings.Get("Dialog.Error.PdfExportFailed") + ex.Message,
                Strings.Get("Dialog.Error.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void SaveDocumentTo(string path)
    {
        if (_document is null) return;
        // This is a plain case-insensitive string comparison, not a full-path one, and a null
        // FilePath compares as "", so the first save of an untitled score always counts as a path
        // change.
        bool pathChanged = !string.Equals(_document.FilePath ?? "", path,
                                          StringComparison.OrdinalIgnoreCase);

        Mutex? newLock = null;
        // A new lock is needed only for a different path; re-saving to the current file keeps the
        // existing _fileLock.
        if (pathChanged)
        {
            newLock = TryCreateFileLock(path);
            if (newLock is null)
            {
                MessageBox.Show(this,
                    Strings.Get("Dialog.Error.FileAlreadyOpen"),
                    Strings.Get("Dialog.Error.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        try
        {
            // The write happens before the lock swap, so a failed save keeps the old lock, path
            // and modified flag.
            ScoreFile.Save(_document.Score, path);
            if (pathChanged)
            {
                ReleaseFileLock();
                _fileLock = newLock;
            }
            // Path and modified flag change only after a successful write; UpdateDurationText
            // refreshes afterwards.
            _document.FilePath = path;
            _document.IsModified = false;
            UpdateDurationText();
        }
        catch (Exception ex)
        {
            // newLock is non-null only when the path changed, so a failed re-save to the same file
            // releases nothing.
            if (newLock is not null)
            {
                try { newLock.ReleaseMutex(); } catch (ApplicationException) { /* mutex is not held by this thread */ }
                newLock.Dispose();
            }
            MessageBox.Show(
                Strings.Get("Dialog.Error.SaveFailed") + ex.Message,
                Strings.Get("Dialog.Error.Title"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnFileClose(object sender, RoutedEventArgs e)
    {
        // ドキュメントが無いときは何もしない。
        if (_document is null) return;
        if (!ConfirmDiscardIfModified()) return;
        // The lock is released before ApplyDocument(null) empties the window.
        ReleaseFileLock();
        ApplyDocument(null);
    }

    private void OnFileExit(object sender, RoutedEventArgs e)
    {
        // OnClosing asks about unsaved changes.
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Every close, including File > Exit, goes through this prompt; answering No cancels the
        // close and keeps the lock.
        if (!ConfirmDiscardIfModified())
        {
            e.Cancel = true;
            return;
        }
        ReleaseFileLock();
        base.OnClosing(e);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // 実行時間を測って重い処理に気づけるようにする（50ms 超をログに残す）
        var sw = Stopwatch.StartNew();
        // Timing sits in finally, so a slow key press is logged even when the handler throws; the
        // threshold comes from RenderConstants.
        try { OnPreviewKeyDownImpl(e); }
        finally
        {
            sw.Stop();
            var ms = sw.ElapsedMilliseconds;
            if (ms > RenderConstants.DiagnosticSlowThresholdMs)
                Diagnostics.Log.Write($"PreviewKeyDown SLOW: {ms}ms key={e.Key} modifiers={Keyboard.Modifiers}");
        }
    }

    private void OnPreviewKeyDownImpl(KeyEventArgs e)
    {
        // Every key press is logged with its modifiers, source and focused element, before any
        // routing.
        Diagnostics.Log.Write($"PreviewKeyDown key={e.Key} ({(int)e.Key}) modifiers={Keyboard.Modifiers} originalSource={e.OriginalSource?.GetType().Name} focused={Keyboard.FocusedElement?.GetType().Name ?? "null"}");
        // With Alt held, and for F10, the real key arrives in SystemKey, as the shortcut dialog
        // records it.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // 歌詞モード入力中は、歌詞モード切替以外のキーは TextBox に任せる
        if (_lyricEditTextBox.IsKeyboardFocusWithin)
        {
            // バインドが未登録なら e.Normalize() で None 化された値と一致して偽陽性になるため、
            // 登録済みかつ Normalize 後の値が一致するときだけ切替を許可する。
            var lyricModeBinding = KeyBindingService.Current.Get(CommandId.FileLyricMode);
            if (lyricModeBinding.IsAssigned &&
                lyricModeBinding.Normalize() == new Input.KeyBinding(key, Keyboard.Modifiers).Normalize())
            {
                OnToggleLyricMode(this, e);
                e.Handled = true;
            }
            // While the lyric TextBox has focus, every key returns here, matched or not, so
            // shortcuts and digit fret entry never run during lyric typing.
            return;
        }

        // 登録済みショートカットを優先
        var cmd = KeyBindingService.Current.Lookup(key, Keyboard.Modifiers, scopeFilter: null);
        // A key whose command lookup succeeds but whose TryExecuteCommand returns false is not
        // handled and falls through to digit entry and then the base handler.
        if (cmd is not null && TryExecuteCommand(cmd.Value, e))
        {
            e.Handled = true;
            return;
        }

        // 1〜0 の数字キー: カーソル位置のノートにフレット値を入力（修飾キーなしの場合のみ）
        if (_editor is not null && Keyboard.Modifiers == ModifierKeys.None)
        {
            // Show All モードではフレット入力を受け付けない。
            // 1 声モード（ShowAllVoices == false）でのみ digit 入力を許可する。
            if (_document?.Cursor.ShowAllVoices != true)
            {
                // Matches e.Key directly, with top-row and numpad digits mapping to the same
                // value; for example, NumPad7 and D7 both give 7.
                int? digit = e.Key switch
                {
                    Key.D0 or Key.NumPad0 => 0,
                    Key.D1 or Key.NumPad1 => 1,
                    Key.D2 or Key.NumPad2 => 2,
                    Key.D3 or Key.NumPad3 => 3,
                    Key.D4 or Key.NumPad4 => 4,
                    Key.D5 or Key.NumPad5 => 5,
                    Key.D6 or Key.NumPad6 => 6,
                    Key.D7 or Key.NumPad7 => 7,
                    Key.D8 or Key.NumPad8 => 8,
                    Key.D9 or Key.NumPad9 => 9,
                    _ => null,
                };
                if (digit is not null)
                {
                    // Selections are cleared before the digit is entered, then the resulting note
                    // is previewed audibly.
                    _document?.ClearSelections();
                    _editor.InputFretDigit(digit.Value);
                    PreviewCurrentNote();
                    e.Handled = true;
                    return;
                }
            }
        }
        // Keys not consumed above continue to the base window handling.
        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// 指定小節の表示スロット <paramref name="slotIdx"/> を、現在のカーソルボイスのビート開始位置に揃える。
    /// </summary>
    private int NormalizeBeatSlotForCurrentVoice(int measureIdx, int slotIdx)
    {
        // Without a document, or without any track, the slot is returned unchanged.
        if (_document is null) return slotIdx;

        // Only the first track's time signature and beats are used to find the beat boundary.
        var track = _document.Score.Tracks.FirstOrDefault();
        if (track is null) return slotIdx;

        // The time signature is taken from the score's time signature together with the track's
        // state at that measure.
        var ts = track.EffectiveTimeSignatureAt(_document.Score.TimeSignature, measureIdx);
        // The slot is snapped to the start of the beat that holds it in the cursor's current
        // voice.
        return LayoutHelpers.NormalizeToBeatStart(track, measureIdx, _document.Cursor.CurrentVoice, ts, slotIdx);
    }

    private void PreviewCurrentNote()
    {
        // Only AudioOutputException is caught and logged; other exceptions propagate to the
        // caller, such as the key handler.
        try
        {
            PreviewCurrentNoteCore();
        }
        catch (AudioOutputException ex)
        {
            // 単発再生の失敗はログに残す
            Diagnostics.Log.Error("PreviewCurrentNote", ex);
        }
    }
}
