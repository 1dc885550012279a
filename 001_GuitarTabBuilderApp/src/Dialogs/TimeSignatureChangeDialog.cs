using System.Windows;
using System.Windows.Controls;
using GuitarTabBuilder.App.Localization;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App.Dialogs;

/// <summary>
/// Modal dialog for editing a per-bar time-signature marking. Two modes:
/// "no change" leaves the bar inheriting the section's incoming signature;
/// "set" writes a new signature onto the bar's <c>TimeSignatureChange</c>.
/// </summary>
public partial class TimeSignatureChangeDialog : Window {
    private static IReadOnlyList<TimeSignature> TimeSigOptions => TimeSignature.CommonPresets;

    /// <summary>
    /// currentChange null means the bar inherits effectiveTs; in either case the combo opens on the
    /// signature in force.
    /// </summary>
    public TimeSignatureChangeDialog(TimeSignature? currentChange, TimeSignature effectiveTs) {
        this.InitializeComponent();

        this.EffectiveLabel.Text = string.Format(
            Strings.Get("Dialog.TimeSigChange.Effective"),
            effectiveTs.ToString());

        // Combo box: always include the initial value, even if it is not part
        // of the common-preset list — otherwise SelectedItem stays null.
        foreach (var option in TimeSigOptions) {
            _ = this.TimeSigCombo.Items.Add(option);
        }
        var initial = currentChange ?? effectiveTs;
        // Adds a non-preset signature (such as an unusual current change) so it can still be
        // selected. This depends on TimeSignature equality matching presets by value.
        if (!TimeSigOptions.Contains(initial)) {
            _ = this.TimeSigCombo.Items.Add(initial);
        }
        this.TimeSigCombo.SelectedItem = initial;

        if (currentChange != null) {
            this.SetRadio.IsChecked = true;
        } else {
            this.NoChangeRadio.IsChecked = true;
        }

        this.Loaded += (_, _) => {
            if (this.SetRadio.IsChecked == true) {
                _ = this.TimeSigCombo.Focus();
            }
        };
    }

    /// <summary>
    /// The value the caller should write back to <c>Measure.TimeSignatureChange</c>:
    /// <c>null</c> for "no change", the chosen signature otherwise. Only meaningful
    /// when <see cref="Window.DialogResult"/> is true.
    /// </summary>
    public TimeSignature? Result { get; private set; }

    /// <summary>
    /// As with the tempo dialog, using the combo selects "set" mode.
    /// </summary>
    private void OnTimeSigComboFocus(object sender, RoutedEventArgs e) {
        this.SetRadio.IsChecked = true;
    }

    private void OnOkClick(object sender, RoutedEventArgs e) {
        if (this.NoChangeRadio.IsChecked == true) {
            this.Result = null;
            this.DialogResult = true;
            return;
        }

        // SelectedItem is always set in the constructor and the combo is not editable, so this
        // cast gets a TimeSignature.
        this.Result = (TimeSignature)this.TimeSigCombo.SelectedItem;
        this.DialogResult = true;
    }
}
