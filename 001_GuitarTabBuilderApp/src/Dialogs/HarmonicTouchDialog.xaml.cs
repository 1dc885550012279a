/*
 * Lets the user choose the touch offset for an artificial or tapped harmonic. One combo item is
 * built for each key of NaturalHarmonicFretToSemitones, in ascending order, and each item's Tag
 * holds that fret offset. The title, help text and item labels switch between tap and artificial
 * wording. OK copies the selected Tag into Result.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GuitarTabBuilder.App.Localization;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App.Dialogs
{
    /// <summary>
    /// Picks the touch offset of an artificial or tapped harmonic - see
    /// <see cref="MusicConstants.NaturalHarmonicFretToSemitones"/> for the supported offsets
    /// and their intervals.
    /// </summary>
    public partial class HarmonicTouchDialog : Window
    {
        /// <summary>
        /// The chosen touch offset; <c>null</c> unless OK was pressed with a selection.
        /// </summary>
        public int? Result { get; private set; }

        public HarmonicTouchDialog(HarmonicType type, int pluckFret, int currentTouchOffset)
        {
            InitializeComponent();
            bool isTap = type == HarmonicType.Tap;
            Title = Strings.Get(isTap ? "Dialog.HarmonicTouch.Title.Tap" : "Dialog.HarmonicTouch.Title.Artificial");
            HelpLabel.Text = Strings.Get(isTap ? "Dialog.HarmonicTouch.Help.Tap" : "Dialog.HarmonicTouch.Help.Artificial");
            // The keys are sorted into a list so that a combo index equals a list index, which the
            // IndexOf calls below rely on.
            var supportedFrets = MusicConstants.NaturalHarmonicFretToSemitones.Keys.OrderBy(f => f).ToList();
            foreach (int fret in supportedFrets)
            {
                int semitones = MusicConstants.NaturalHarmonicFretToSemitones[fret];
                // The resource key is built from the semitone count, so a count of 7 looks up
                // "Harmonic.Interval.Semitones7".
                string interval = Strings.Get("Harmonic.Interval.Semitones" + semitones);
                // Tap labels also show the absolute touch fret: pluck fret 3 with offset 12 gives
                // 15. Artificial labels show only the offset and the interval.
                string label = isTap
                    ? string.Format(Strings.Get("Dialog.HarmonicTouch.Item.Tap"), pluckFret + fret, fret, interval)
                    : string.Format(Strings.Get("Dialog.HarmonicTouch.Item.Artificial"), fret, interval);
                OffsetCombo.Items.Add(new ComboBoxItem { Content = label, Tag = fret });
            }
            // An unsupported touch offset falls back to the twelfth.
            int initialFret = MusicConstants.IsValidHarmonicTouchOffset(currentTouchOffset)
                ? currentTouchOffset : MusicConstants.DefaultHarmonicTouchOffset;
            OffsetCombo.SelectedIndex = supportedFrets.IndexOf(initialFret);
            // IndexOf returns -1 when a value accepted by IsValidHarmonicTouchOffset is not among
            // the keys, so the default offset is selected instead.
            if (OffsetCombo.SelectedIndex < 0)
                OffsetCombo.SelectedIndex = supportedFrets.IndexOf(MusicConstants.DefaultHarmonicTouchOffset);
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            // With no selection, OK leaves the dialog open and Result stays null.
            if (OffsetCombo.SelectedItem is ComboBoxItem { Tag: int fret })
            {
                Result = fret;
                DialogResult = true;
            }
        }
    }
}
