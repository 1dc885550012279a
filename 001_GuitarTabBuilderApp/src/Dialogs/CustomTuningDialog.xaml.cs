using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.App.Dialogs
{
    /// <summary>
    /// Builder dialog for a custom tuning: pick the pitch of each of the six strings
    /// from note-name + octave drops, then OK to get the <see cref="Tuning"/> back.
    /// The combos are seeded from the tuning passed in, so this doubles as an editor
    /// for an existing custom tuning.
    /// </summary>
    public partial class CustomTuningDialog : Window
    {
        /// <summary>
        /// Order matters: a note combo's index equals the NoteName value only because this array
        /// follows the enum's declared order, which the seeding and GetTuning both rely on.
        /// </summary>
        private static readonly NoteName[] AllNotes =
            { NoteName.C, NoteName.CSharp, NoteName.D, NoteName.DSharp, NoteName.E, NoteName.F,
              NoteName.FSharp, NoteName.G, NoteName.GSharp, NoteName.A, NoteName.ASharp, NoteName.B };
        private static readonly int[] AllOctaves = Enumerable.Range(1, 4).ToArray();

        private readonly ComboBox[] _noteCombos;
        private readonly ComboBox[] _octCombos;

        public CustomTuningDialog(Tuning initial)
        {
            InitializeComponent();
            // Index i in both arrays is string i; the two arrays must stay the same length and
            // order.
            _noteCombos = new[] { Note1Combo, Note2Combo, Note3Combo, Note4Combo, Note5Combo, Note6Combo };
            _octCombos = new[] { Oct1Combo, Oct2Combo, Oct3Combo, Oct4Combo, Oct5Combo, Oct6Combo };

            for (int i = 0; i < MusicConstants.GuitarStringCount; i++)
            {
                foreach (var n in AllNotes) _noteCombos[i].Items.Add(NoteNameDisplay(n));
                foreach (int o in AllOctaves) _octCombos[i].Items.Add(o);

                // A tuning with fewer than six pitches is padded from the standard preset, so
                // every combo always gets a selection.
                var seed = i < initial.StringPitches.Count ? initial.StringPitches[i] : TuningPresets.Standard.StringPitches[i];
                _noteCombos[i].SelectedIndex = (int)seed.NoteName;
                int oi = Array.IndexOf(AllOctaves, seed.Octave);
                // An octave outside 1..4 has no entry, so the combo falls back to octave 2 rather
                // than staying unselected.
                _octCombos[i].SelectedIndex = oi >= 0 ? oi : Array.IndexOf(AllOctaves, 2);
            }
        }

        /// <summary>The tuning built from the current selections.</summary>
        public Tuning GetTuning()
        {
            var pitches = new Pitch[MusicConstants.GuitarStringCount];
            for (int i = 0; i < pitches.Length; i++)
            {
                var n = AllNotes[_noteCombos[i].SelectedIndex];
                int o = AllOctaves[_octCombos[i].SelectedIndex];
                pitches[i] = Pitch.FromNoteName(n, o);
            }
            var tuning = Tuning.Custom(pitches, "Custom");
            // The name carries the pitch list, so two different custom tunings show distinct
            // names.
            return tuning with { Name = "Custom (" + tuning.PitchesText + ")" };
        }

        private void OnOkClick(object sender, RoutedEventArgs e) { DialogResult = true; }

        private static string NoteNameDisplay(NoteName n) => n switch
        {
            NoteName.C => "C", NoteName.CSharp => "C#", NoteName.D => "D", NoteName.DSharp => "D#",
            NoteName.E => "E", NoteName.F => "F", NoteName.FSharp => "F#", NoteName.G => "G",
            NoteName.GSharp => "G#", NoteName.A => "A", NoteName.ASharp => "A#", NoteName.B => "B",
            _ => "?"
        };
    }
}
