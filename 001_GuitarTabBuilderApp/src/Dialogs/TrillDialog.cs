/*
 * Modal window asking for a trill's alternation fret. It starts from the stored fret, or from the
 * principal fret plus a default interval when none is stored. On OK it sets Result to either a
 * checked fret or null, then closes with DialogResult true.
 */
using System.Windows;
using GuitarTabBuilder.App.Localization;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App.Dialogs;

/// <summary>
/// Standard settings popup for when a trill is added to a note. The user either picks a
/// specific alternation fret or selects "none".
/// </summary>
public partial class TrillDialog : Window
{
    public sealed class TrillResult
    {
        public int? Fret { get; set; }
    }

    public TrillResult? Result { get; private set; }

    public TrillDialog(int? trillFret, int principalFret)
    {
        InitializeComponent();
        // With no stored trill and principal fret 5, the box shows 5 plus the default interval.
        // The None radio is checked in that case, so the text is only used if the user switches to
        // Set.
        FretBox.Text = (trillFret ?? principalFret + MusicConstants.DefaultTrillFretInterval).ToString();
        SetRadio.IsChecked = trillFret.HasValue;
        NoneTrillRadio.IsChecked = !trillFret.HasValue;

        Loaded += (_, _) =>
        {
            if (SetRadio.IsChecked == true)
            {
                FretBox.Focus();
            }
        };
    }

    /// <summary>
    /// Focusing the fret box selects Set, so a typed fret always counts.
    /// </summary>
    private void OnFretFocus(object sender, RoutedEventArgs e)
    {
        SetRadio.IsChecked = true;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        var result = new TrillResult();
        if (NoneTrillRadio.IsChecked == true)
        {
            result.Fret = null;
        }
        else
        {
            // Rejects text that isn't a number and frets outside 0 to MaxFret, keeping the dialog
            // open with Result unchanged.
            if (!int.TryParse(FretBox.Text, out var parsed) || parsed is < 0 or > MusicConstants.MaxFret)
            {
                MessageBox.Show(this, Strings.Get("Dialog.Trill.InvalidFret"), Strings.Get("Dialog.Trill.Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            result.Fret = parsed;
        }

        Result = result;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // Cancel leaves Result null, so callers must check DialogResult before reading it.
        DialogResult = false;
    }
}
