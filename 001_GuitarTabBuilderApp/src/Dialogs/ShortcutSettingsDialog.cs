/*
 * Edits keyboard shortcuts on a working table filled from KeyBindingService.Current, and hands
 * that table to KeyBindingService.Replace only when OK is clicked. BuildRows groups the registered
 * commands by category and gives each command a label, a gesture button, a clear button and a
 * collapsed error line, storing the button and error line by command id. Clicking a gesture button
 * starts a capture for that command. The window-level key preview then turns the next non-modifier
 * key, plus any held modifiers, into a binding and tries to store it, showing the conflicting
 * command's name when the table rejects a duplicate. Reset copies the defaults into the working
 * table and rebuilds every row.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GuitarTabBuilder.App.Input;
using GuitarTabBuilder.App.Localization;
using GuitarTabBuilder.App.Rendering;
using KeyBinding = GuitarTabBuilder.App.Input.KeyBinding;

namespace GuitarTabBuilder.App.Dialogs;

public partial class ShortcutSettingsDialog : Window {
    /// <summary>
    /// Matches a one-character parenthesized accelerator together with the whitespace around it, so
    /// "Open (_O)" becomes "Open".
    /// </summary>
    private static readonly Regex AcceleratorParenPattern =
        new(@"\s*\(_.\)\s*", RegexOptions.Compiled);

    /// <summary>
    /// Filled by BuildRows. The display and error helpers look rows up here and do nothing when a
    /// command id has no entry.
    /// </summary>
    private readonly Dictionary<CommandId, (Button picker, TextBlock error)> _rowControls = [];
    private readonly KeyBindingTable _workingTable;
    /// <summary>
    /// Holds the command whose gesture button is waiting for a key, or null when no capture is
    /// active, so at most one row captures at a time.
    /// </summary>
    private CommandId? _awaitingCommand;

    public ShortcutSettingsDialog() {
        this.InitializeComponent();
        _workingTable = new();
        // Rows read from and write to this separate table, and OnOkClick is the only place it is
        // passed to KeyBindingService.Replace.
        _workingTable.CopyFrom(KeyBindingService.Current);
        // Must run after the table is filled, because each gesture button's text is read from the
        // table.
        BuildRows();

        // Register a Preview handler at the Window level so key captures work
        // regardless of which row currently has focus.
        this.PreviewKeyDown += this.OnAnyKeyDown;
    }

    /// <summary>
    /// Also runs after a reset, so it clears the old rows from the stack and empties the dictionary
    /// before rebuilding.
    /// </summary>
    private void BuildRows() {
        CategoryStack.Children.Clear();
        _rowControls.Clear();

        // Categories appear in the order their keys first occur in CommandRegistry.All(), because
        // GroupBy keeps first-occurrence order.
        var grouped = CommandRegistry.All()
            .GroupBy(static c => c.CategoryKey);

        foreach (var group in grouped) {
            var header = new TextBlock {
                Text = StripAcceleratorMarkers(Strings.Get(group.Key)),
                FontWeight = FontWeights.Bold,
                Margin = new(0, RenderConstants.ShortcutCategoryHeaderMarginTop, 0, RenderConstants.ShortcutCategoryHeaderMarginBottom),
            };
            _ = CategoryStack.Children.Add(header);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
            // The shared size group name ties this column's width across the separate per-category
            // grids whenever a shared size scope covers them.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "GestureCol" });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            foreach (var cmd in group) {
                // Each command takes two rows, so the n-th command in a group starts at row 2n;
                // for example, the third command uses rows 4 and 5.
                var rowIndex = grid.RowDefinitions.Count;
                // Two rows per command: [0] label+button+clear, [1] error message.
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                const double rowVerticalMargin = RenderConstants.ShortcutRowVerticalMargin;

                var label = new TextBlock {
                    Text = StripAcceleratorMarkers(Strings.Get(cmd.DisplayKey)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new(0, rowVerticalMargin, RenderConstants.ShortcutLabelRightMargin, rowVerticalMargin),
                };
                Grid.SetRow(label, rowIndex);
                Grid.SetColumn(label, 0);
                _ = grid.Children.Add(label);

                var btnPadding = new Thickness(RenderConstants.ShortcutButtonPaddingX, RenderConstants.ShortcutButtonPaddingY, RenderConstants.ShortcutButtonPaddingX, RenderConstants.ShortcutButtonPaddingY);

                // The Tag carries the command id, which the click handlers read back through a
                // pattern match.
                var picker = new Button {
                    Content = FormatGestureForDisplay(_workingTable.Get(cmd.Id)),
                    MinWidth = RenderConstants.ShortcutGestureButtonMinWidth,
                    Margin = new(0, rowVerticalMargin, RenderConstants.ShortcutButtonHorizontalGap, rowVerticalMargin),
                    Padding = btnPadding,
                    Tag = cmd.Id,
                };
                picker.Click += this.OnGestureButtonClick;
                Grid.SetRow(picker, rowIndex);
                Grid.SetColumn(picker, 1);
                _ = grid.Children.Add(picker);

                var clear = new Button {
                    Content = Strings.Get("Dialog.Shortcuts.Clear"),
                    Margin = new(0, rowVerticalMargin, RenderConstants.ShortcutClearButtonRightMargin, rowVerticalMargin),
                    Padding = btnPadding,
                    Tag = cmd.Id,
                };
                clear.Click += this.OnClearButtonClick;
                Grid.SetRow(clear, rowIndex);
                Grid.SetColumn(clear, 2);
                _ = grid.Children.Add(clear);

                var error = new TextBlock {
                    Foreground = RenderConstants.ShortcutErrorTextBrush,
                    Margin = new(0, 0, 0, RenderConstants.ShortcutErrorRowBottomMargin),
                    Visibility = Visibility.Collapsed,
                };
                // The error line sits in the row below its command and spans all three columns,
                // staying collapsed until ShowError fills it.
                Grid.SetRow(error, rowIndex + 1);
                Grid.SetColumn(error, 0);
                Grid.SetColumnSpan(error, 3);
                _ = grid.Children.Add(error);

                _rowControls[cmd.Id] = (picker, error);
            }

            _ = CategoryStack.Children.Add(grid);
        }
    }

    /// <summary>
    /// Renders a binding for display in the shortcut picker via <see cref="KeyGestureFormatter"/>,
    /// or the localized "unassigned" text when the binding is empty.
    /// </summary>
    private static string FormatGestureForDisplay(KeyBinding binding) {
        return binding.IsAssigned
            ? KeyGestureFormatter.Format(binding)
            : Strings.Get("Dialog.Shortcuts.Unassigned");
    }

    /// <summary>
    /// Removes WPF accelerator markers from a localized display string.
    /// Two shapes need stripping: the parenthesized form (<c>"(_A)"</c>)
    /// and the first inline underscore (<c>"Note D_uration"</c>).
    /// </summary>
    private static string StripAcceleratorMarkers(string text) {
        // The parenthesized form is removed first, so that its underscore is not mistaken for the
        // inline marker.
        text = AcceleratorParenPattern.Replace(text, "");
        var idx = text.IndexOf('_');
        // Removes only the first underscore, and only when a character follows it: "Note
        // D_uration" becomes "Note Duration", while a trailing "_" is kept.
        return idx >= 0 && idx + 1 < text.Length ? text.Remove(idx, 1) : text;
    }

    private void OnGestureButtonClick(object sender, RoutedEventArgs e) {
        // Ignores any sender that is not a button tagged with a CommandId.
        if (sender is not Button { Tag: CommandId cmdId }) {
            return;
        }

        this.EnterAwaitingMode(cmdId);
    }

    private void OnClearButtonClick(object sender, RoutedEventArgs e) {
        if (sender is not Button { Tag: CommandId cmdId }) {
            return;
        }

        // Stores KeyBinding.None, which displays as the unassigned text. This also ends any active
        // capture, even one on another row.
        _workingTable.Set(cmdId, KeyBinding.None);
        this.UpdateRowDisplay(cmdId);
        this.ClearError(cmdId);
        this.ExitAwaitingMode();
    }

    private void EnterAwaitingMode(CommandId cmdId) {
        // Ending the earlier capture first restores that row's button text from the table;
        // otherwise it would keep showing the awaiting prompt.
        if (_awaitingCommand != null) {
            this.ExitAwaitingMode();
        }

        _awaitingCommand = cmdId;

        if (_rowControls.TryGetValue(cmdId, out var controls)) {
            controls.picker.Content = Strings.Get("Dialog.Shortcuts.AwaitingKey");
            // Focus moves to the picker, but key presses reach OnAnyKeyDown through the
            // window-level preview either way.
            _ = Keyboard.Focus(controls.picker);
        }
    }

    private void ExitAwaitingMode() {
        if (_awaitingCommand is not { } cmdId) {
            return;
        }

        // The field is cleared before the redraw, and UpdateRowDisplay replaces the awaiting
        // prompt with the binding now stored in the table.
        _awaitingCommand = null;
        this.UpdateRowDisplay(cmdId);
    }

    private void UpdateRowDisplay(CommandId cmdId) {
        if (_rowControls.TryGetValue(cmdId, out var controls)) {
            controls.picker.Content = FormatGestureForDisplay(_workingTable.Get(cmdId));
        }
    }

    private void ShowError(CommandId cmdId, string message) {
        if (_rowControls.TryGetValue(cmdId, out var controls)) {
            controls.error.Text = message;
            controls.error.Visibility = Visibility.Visible;
        }
    }

    private void ClearError(CommandId cmdId) {
        if (_rowControls.TryGetValue(cmdId, out var controls)) {
            controls.error.Visibility = Visibility.Collapsed;
            controls.error.Text = string.Empty;
        }
    }

    /// <summary>
    /// Escape cancels the capture without changing the binding. A modifier pressed on its own is
    /// left unhandled and keeps the capture active, so Ctrl can be held first; held modifiers are
    /// read from Keyboard.Modifiers when the main key arrives.
    /// </summary>
    private void OnAnyKeyDown(object sender, KeyEventArgs e) {
        if (_awaitingCommand == null) {
            return;
        }

        var cmdId = _awaitingCommand.Value;

        if (e.Key == Key.Escape) {
            this.ExitAwaitingMode();
            e.Handled = true;
            return;
        }

        if (IsModifierKey(e.Key)) {
            return;
        }

        // When Alt is held, the real key lands in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // After unwrapping, a bare Alt press shows up here as LeftAlt or RightAlt, and this check
        // skips it.
        if (IsModifierKey(key)) {
            return;
        }

        // The normalized binding is the value that TryApplyBinding both compares and stores.
        var binding = new KeyBinding(key, Keyboard.Modifiers).Normalize();
        this.TryApplyBinding(cmdId, binding);
        // Marked handled so the captured key does not also act on the focused picker button.
        e.Handled = true;
    }

    private static bool IsModifierKey(Key key) {
        return key is Key.LeftCtrl or Key.RightCtrl
            or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift
            or Key.LWin or Key.RWin;
    }

    /// <summary>
    /// Set throws DuplicateKeyBindingException when another command holds the binding. The error
    /// names the gesture and that command, and the capture ends whether or not the binding was
    /// stored.
    /// </summary>
    private void TryApplyBinding(CommandId cmdId, KeyBinding binding) {
        // Editing the same combo the row already carries is a no-op.
        if (_workingTable.Get(cmdId) == binding) {
            this.ClearError(cmdId);
            this.ExitAwaitingMode();
            return;
        }

        try {
            _workingTable.Set(cmdId, binding);
            this.ClearError(cmdId);
            this.ExitAwaitingMode();
        } catch (DuplicateKeyBindingException ex) {
            // The conflicting command's name gets the same accelerator stripping as the row
            // labels.
            var conflictingDisplay = StripAcceleratorMarkers(Strings.Get(CommandRegistry.Get(ex.ConflictingCommand).DisplayKey));
            var message = string.Format(
                Strings.Get("Dialog.Shortcuts.DuplicateError"),
                KeyGestureFormatter.Format(binding),
                conflictingDisplay);
            this.ShowError(cmdId, message);
            this.ExitAwaitingMode();
        }
    }

    private void OnResetDefaultsClick(object sender, RoutedEventArgs e) {
        var title = Strings.Get("Dialog.Shortcuts.ResetConfirm.Title");
        var message = Strings.Get("Dialog.Shortcuts.ResetConfirm.Message");
        // Any answer other than OK leaves the working table unchanged.
        var result = MessageBox.Show(this, message, title, MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (result != MessageBoxResult.OK) {
            return;
        }

        // The rows are rebuilt instead of updated, which also discards any visible error lines.
        _workingTable.CopyFrom(KeyBindingDefaults.Build());
        this.BuildRows();
    }

    private void OnOkClick(object sender, RoutedEventArgs e) {
        // The working table goes to the service only here. Setting DialogResult to true closes the
        // dialog.
        KeyBindingService.Replace(_workingTable);
        this.DialogResult = true;
    }
}
