using System.Linq;
using System.Windows;
using GuitarTabBuilder.App.Localization;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App.Dialogs;

/// <summary>
/// Dialog to set, replace, or clear the key-signature change for a given bar.
/// Result is null for "no change at this bar".
/// </summary>
public partial class KeySignatureChangeDialog : Window
{
    /// <summary>
    /// Stays null when the dialog is cancelled, so callers must check DialogResult first.
    /// </summary>
    public KeySignature? Result { get; private set; }

    public KeySignatureChangeDialog(KeySignature? currentChange, KeySignature effectiveKey)
    {
        InitializeComponent();

        EffectiveLabel.Text = string.Format(
            Strings.Get("Dialog.KeySigChange.Effective"),
            KeySignatureFormatter.Display(effectiveKey));

        // Populate the combobox with all known keys.
        var options = KeySignature.All
            .Select(k => new KeyOption(k, KeySignatureFormatter.Display(k)))
            .ToArray();
        KeySigCombo.ItemsSource = options;

        // Pre-select the current change, or the effective key as starting point.
        var initial = currentChange ?? effectiveKey;
        // Falls back to the first option when the initial key is not in KeySignature.All, so OK
        // never reads a null SelectedItem; this relies on All being non-empty.
        KeySigCombo.SelectedItem = options.FirstOrDefault(o => o.Key == initial) ?? options[0];

        // If there is an existing change, select the "set" radio so the combobox is active.
        if (currentChange is not null)
            SetRadio.IsChecked = true;
        else
            NoChangeRadio.IsChecked = true;

        // Focus the combobox once shown when a change is being set.
        Loaded += (_, _) =>
        {
            if (SetRadio.IsChecked == true)
                KeySigCombo.Focus();
        };
    }

    /// <summary>
    /// Automatically switches to the "set" mode when the combobox gets focus,
    /// so the user doesn't have to click the radio button first.
    /// </summary>
    private void OnKeyComboFocus(object sender, RoutedEventArgs e)
    {
        // Focusing the disabled combobox is not possible, so this only fires once it is already
        // enabled; it keeps the radio in "set" mode.
        SetRadio.IsChecked = true;
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        if (NoChangeRadio.IsChecked == true)
        {
            Result = null;
        }
        else
        {
            // The cast holds because ItemsSource is only ever the KeyOption array set in the
            // constructor.
            var option = (KeyOption)KeySigCombo.SelectedItem;
            Result = option.Key;
        }

        // Setting DialogResult closes the dialog; a null Result still counts as confirmed, meaning
        // "clear the change".
        DialogResult = true;
    }

    private sealed record KeyOption(KeySignature Key, string Display);
}
