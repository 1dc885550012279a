using System;
using System.Windows;
using System.Windows.Controls;
using GuitarTabBuilder.App.Localization;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App.Dialogs
{
    /// <summary>
    /// Grace-note picker: choose an ornamental fret (none / fret) plus its timing (before /
    /// on the beat) and transition (none / hammer-on-pull-off / slide).
    /// </summary>
    public partial class GraceNoteDialog : Window
    {
        /// <summary>
        /// The chosen grace note. <c>null</c> when "none" was chosen.
        /// </summary>
        public GraceNoteSetting? Result { get; private set; }

        public GraceNoteDialog(int? currentGraceFret, bool onBeat, GraceTransition transition, int principalFret)
        {
            InitializeComponent();
            // Populate the fret combo: frets 0..24.
            for (int f = 0; f <= MusicConstants.MaxFret; f++) FretCombo.Items.Add(f);
            // Populate the timing combo: "Before the beat" and "On the beat".
            TimingCombo.Items.Add(new ComboBoxItem { Content = Strings.Get("Dialog.GraceNote.Timing.Before"), Tag = false });
            TimingCombo.Items.Add(new ComboBoxItem { Content = Strings.Get("Dialog.GraceNote.Timing.On"), Tag = true });
            TimingCombo.SelectedIndex = onBeat ? 1 : 0;
            // Populate the transition combo (the order there mirrors GraceTransition's declared
            // order: None, HammerPull, Slide).
            TransitionCombo.Items.Add(new ComboBoxItem { Content = Strings.Get("Dialog.GraceNote.Transition.None"), Tag = GraceTransition.None });
            TransitionCombo.Items.Add(new ComboBoxItem { Content = Strings.Get("Dialog.GraceNote.Transition.HammerPull"), Tag = GraceTransition.HammerPull });
            TransitionCombo.Items.Add(new ComboBoxItem { Content = Strings.Get("Dialog.GraceNote.Transition.Slide"), Tag = GraceTransition.Slide });
            // Relies on the items being added in enum order, so the enum value doubles as the
            // index.
            TransitionCombo.SelectedIndex = (int)transition;
            // Initial fret combo selection: current grace fret if applicable, else principal-2
            // (clamped to 0).
            int initialFret = currentGraceFret ?? Math.Max(0, principalFret - MusicConstants.DefaultGraceFretInterval);
            // The fret combo holds 0..24 at indices 0..24, so the fret is its own index; a fret
            // above 24 leaves nothing selected.
            FretCombo.SelectedIndex = initialFret;
            if (currentGraceFret is not null) SetRadio.IsChecked = true;
            else NoneRadio.IsChecked = true;
            Loaded += (_, _) =>
            {
                // Auto-focus the fret combo when a grace note is set.
                if (SetRadio.IsChecked == true) FretCombo.Focus();
            };
        }

        /// <summary>
        /// Touching the fret combo implies the user wants a grace note, so the radio switches to
        /// "set".
        /// </summary>
        private void OnFretFocus(object sender, RoutedEventArgs e) => SetRadio.IsChecked = true;

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            // Choosing "none" still returns true so the caller can clear an existing grace note,
            // as distinct from Cancel.
            if (NoneRadio.IsChecked == true) { Result = null; DialogResult = true; return; }
            // With no fret selected, fret 0 is used rather than failing.
            int fret = FretCombo.SelectedItem is int f ? f : 0;
            bool onBeat = TimingCombo.SelectedItem is ComboBoxItem t && t.Tag is bool ob && ob;
            var transition = (TransitionCombo.SelectedItem as ComboBoxItem)?.Tag is GraceTransition gt
                ? gt : GraceTransition.None;
            Result = new GraceNoteSetting(fret, onBeat, transition);
            DialogResult = true;
        }
    }
}
