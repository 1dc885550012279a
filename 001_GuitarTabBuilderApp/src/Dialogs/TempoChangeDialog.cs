using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using GuitarTabBuilder.App.Localization;

namespace GuitarTabBuilder.App.Dialogs;

/// <summary>
/// Modal dialog for editing a per-bar tempo marking. Two modes:
/// "no change" leaves the bar inheriting the section's incoming tempo;
/// "set" writes a new BPM onto the bar's <c>TempoChange</c>.
/// </summary>
public partial class TempoChangeDialog : Window {
    /// <summary>
    /// currentChange null means the bar has no tempo change of its own; effectiveTempo is the tempo
    /// in force there and fills the box as a starting value.
    /// </summary>
    public TempoChangeDialog(double? currentChange, double effectiveTempo) {
        this.InitializeComponent();

        // Shown rounded to whole BPM with invariant formatting: 119.6 is shown as "120".
        this.EffectiveLabel.Text = string.Format(
            Strings.Get("Dialog.TempoChange.Effective"),
            effectiveTempo.ToString("0", CultureInfo.InvariantCulture));

        if (currentChange is { } current) {
            this.SetRadio.IsChecked = true;
            this.TempoBox.Text = current.ToString("0", CultureInfo.InvariantCulture);
        } else {
            this.NoChangeRadio.IsChecked = true;
            this.TempoBox.Text = effectiveTempo.ToString("0", CultureInfo.InvariantCulture);
        }

        this.Loaded += (_, _) => {
            if (this.SetRadio.IsChecked == true) {
                _ = this.TempoBox.Focus();
                this.TempoBox.SelectAll();
            }
        };
    }

    /// <summary>
    /// The value the caller should write back to <c>Beat.TempoChange</c>:
    /// <c>null</c> for "no change", the new BPM otherwise. Only meaningful when
    /// <see cref="Window.DialogResult"/> is true.
    /// </summary>
    public double? Result { get; private set; }

    /// <summary>
    /// Focusing or typing in the box switches to "set" mode, so an entered value is never silently
    /// ignored.
    /// </summary>
    private void OnTempoBoxFocus(object sender, RoutedEventArgs e) {
        this.SetRadio.IsChecked = true;
    }

    private void OnOkClick(object sender, RoutedEventArgs e) {
        if (this.NoChangeRadio.IsChecked == true) {
            this.Result = null;
            this.DialogResult = true;
            return;
        }

        // Parsed with the invariant culture, so "120.5" is accepted and "120,5" is rejected. Zero,
        // negative and unparsable values keep the dialog open.
        if (!double.TryParse(this.TempoBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var bpm) || bpm <= 0) {
            _ = MessageBox.Show(
                this,
                Strings.Get("Dialog.Error.InvalidTempo"),
                Strings.Get("Dialog.Error.Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            _ = this.TempoBox.Focus();
            this.TempoBox.SelectAll();
            return;
        }

        this.Result = bpm;
        this.DialogResult = true;
    }
}
