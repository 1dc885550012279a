/*
 * Lets the user pick a cejilla kind and a fret for a beat, prefilled from an existing marker
 * string and read back as that kind's prefix plus the fret number. The constructor fills both
 * combos before ApplyExisting, because ApplyExisting selects by index and needs the items present;
 * the caller reads GetCejillaText once OK sets DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App.Dialogs;

public partial class BeatCejillaDialog : Window
{
    private const int CejillaFretMax = MusicConstants.MaxCejillaFret;
    /// <summary>
    /// Index 0 is the no-cejilla entry with an empty prefix, and each option's array position
    /// equals its combo index.
    /// </summary>
    private static readonly CejillaOption[] CejillaOptions =
    [
        new CejillaOption("Dialog.MeasureMarker.Cejilla.None", ""),
        new CejillaOption("Dialog.MeasureMarker.Cejilla.Full", MusicConstants.CejillaFullPrefix),
        new CejillaOption("Dialog.MeasureMarker.Cejilla.Half", MusicConstants.CejillaHalfPrefix),
        new CejillaOption("Dialog.MeasureMarker.Cejilla.Middle", MusicConstants.CejillaMiddlePrefix),
    ];

    public BeatCejillaDialog(string existingText)
    {
        InitializeComponent();
        PopulateCejillaType();
        PopulateCejillaFret();
        ApplyExisting(existingText);
    }

    private void PopulateCejillaType()
    {
        foreach (var option in CejillaOptions)
            CejillaTypeCombo.Items.Add(GuitarTabBuilder.App.Localization.Strings.Get(option.DisplayKey));
        CejillaTypeCombo.SelectedIndex = 0;
    }

    private void PopulateCejillaFret()
    {
        // The blank first item makes each later item's index equal its fret number, so index 3
        // holds "3".
        CejillaFretCombo.Items.Add("");
        for (var fret = 1; fret <= CejillaFretMax; fret++)
            CejillaFretCombo.Items.Add(fret.ToString());
        CejillaFretCombo.SelectedIndex = 0;
    }

    private void ApplyExisting(string text)
    {
        if (string.IsNullOrEmpty(text))
            return;
        // Starts at 1 to skip the empty-prefix entry; the first prefix that matches wins, and
        // unmatched text or a fret outside 1..CejillaFretMax leaves both combos on their defaults.
        for (var i = 1; i < CejillaOptions.Length; i++)
        {
            var option = CejillaOptions[i];
            if (option.Prefix.Length > 0
                && text.StartsWith(option.Prefix)
                && int.TryParse(text[option.Prefix.Length..], out var fret)
                && fret >= 1 && fret <= CejillaFretMax)
            {
                CejillaTypeCombo.SelectedIndex = i;
                CejillaFretCombo.SelectedIndex = fret;
                return;
            }
        }
    }

    public string? GetCejillaText()
    {
        var typeIndex = CejillaTypeCombo.SelectedIndex;
        var fretIndex = CejillaFretCombo.SelectedIndex;
        // Either combo left on its blank first entry yields null; type index 1 with fret index 5
        // gives that option's prefix followed by "5".
        if (typeIndex <= 0 || fretIndex <= 0)
            return null;
        return CejillaOptions[typeIndex].Prefix + fretIndex.ToString();
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private record CejillaOption(string DisplayKey, string Prefix);
}
