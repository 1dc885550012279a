/*
 * Shows a modal prompt whose editable combo box starts with the given text and optional
 * suggestions, with a help line that is collapsed when no help text is given. GetText trims the
 * entry and returns null for blank input, while OnOkClick only sets DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GuitarTabBuilder.App.Localization;

namespace GuitarTabBuilder.App.Dialogs;

public partial class SimpleTextInputDialog : Window {
    public SimpleTextInputDialog(string title, string label, string initialText, IEnumerable<string>? suggestions = null, string? helpText = null) {
        this.InitializeComponent();
        this.Title = title;
        this.TextLabel.Content = label;

        // The input method is switched off whenever the window closes, whatever the result.
        this.Closing += (_, _) => InputMethod.Current.ImeState = InputMethodState.Off;

        if (suggestions != null) {
            foreach (var suggestion in suggestions) {
                _ = this.InputComboBox.Items.Add(suggestion);
            }
        }

        this.InputComboBox.Text = initialText ?? "";

        if (string.IsNullOrEmpty(helpText)) {
            this.HelpText.Visibility = Visibility.Collapsed;
        } else {
            this.HelpText.Text = helpText;
        }

        this.Loaded += (_, _) => {
            _ = this.InputComboBox.Focus();
            // The combo's editable text part is looked up after Loaded, when its template is in
            // place, so the initial text is selected and typing replaces it.
            if ((this.InputComboBox.Template?.FindName("PART_EditableTextBox", this.InputComboBox)) is TextBox textBox) {
                textBox.SelectAll();
            }
        };
    }

    public string? GetText() {
        var text = this.InputComboBox.Text?.Trim();
        // Whitespace-only input such as "   " trims to empty and returns null.
        return string.IsNullOrEmpty(text) ? null : text;
    }

    private void OnOkClick(object sender, RoutedEventArgs e) {
        this.DialogResult = true;
    }
}
