/*
 * Collects score-level settings in a modal window and turns them into a ScoreSettings or a fresh
 * Score. It starts pre-filled from an existing score's first track, or from defaults when there is
 * none. The constructor fills the option combos and selects values. It then builds one editable
 * credit row per existing credit, or a single empty row, and keeps the rows in _creditRows beside
 * their UI containers. The tuning combo lists the presets, the current tuning if it matches none,
 * and a trailing Custom entry that opens CustomTuningDialog when picked. OnOkClick validates the
 * tempo before closing, and GetSettings and BuildScore read the controls afterwards.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GuitarTabBuilder.App.Editing;
using GuitarTabBuilder.App.Localization;
using GuitarTabBuilder.App.Rendering;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;
using GuitarTabBuilder.Core.Playback;

namespace GuitarTabBuilder.App.Dialogs;

public partial class NewScoreDialog : Window
{
    /// <summary>
    /// Number of empty measures placed in the single track that BuildScore creates.
    /// </summary>
    public const int InitialMeasureCount = 4;

    /// <summary>
    /// Sentinel entry appended last to the tuning list. It is recognised by reference rather than
    /// by its pitches. Being static, the same instance is shared by every dialog.
    /// </summary>
    private static readonly Tuning CustomTuningMarker =
        new() { Name = Strings.Get("Tuning.Custom"), StringPitches = TuningPresets.Standard.StringPitches };
    /// <summary>
    /// Set while the code itself replaces ItemsSource or SelectedItem, so the resulting
    /// SelectionChanged is ignored instead of reopening the custom tuning dialog.
    /// </summary>
    private bool _suppressTuningChange;

    public NewScoreDialog(Score? existing, SoundFontKind soundFont)
    {
        InitializeComponent();

        // テンポ欄で IME が ON のままだと数字が「零...」や全角になり、パースで例外→クラッシュ。
        // ダイアログを閉じる際に IME を強制 OFF（ASCII モード）にして抑止する。
        Closing += (_, _) => InputMethod.Current.ImeState = InputMethodState.Off;

        // Capo choices are boxed ints from 0 to MaxCapoFret, and GetSettings unboxes the selection
        // back with (int).
        for (var c = 0; c <= MusicConstants.MaxCapoFret; c++) CapoCombo.Items.Add(c);
        foreach (var ts in TimeSigOptions) TimeSigCombo.Items.Add(ts);
        var keyOptions = BuildKeyOptions();
        KeySigCombo.ItemsSource = keyOptions;
        var swingOptions = BuildSwingFeelOptions();
        SwingFeelCombo.ItemsSource = swingOptions;
        var timbreOptions = BuildTimbreOptions(soundFont);
        SoundProgramCombo.ItemsSource = timbreOptions;

        // 調弦: 既存はその値、新規は標準チューニング
        var initialTuning = existing is { Tracks.Count: > 0 } e
            ? e.Tracks[0].Tuning
            : TuningPresets.Standard;
        // The tuning is set up before the new-or-existing branch. Its SelectionChanged handler is
        // attached inside, only after the first selection.
        SetupTuningCombo(initialTuning);

        // Editing needs at least one track, since capo, tuning and timbre come from Tracks[0]. A
        // score with no tracks gets the defaults branch.
        if (existing is not null && existing.Tracks.Count > 0)
        {
            Title = Strings.Get("Dialog.ScoreProperties.Title");
            TitleBox.Text = existing.Title;
            RunningHeaderBox.Text = existing.RunningHeader;
            FirstPageFooterBox.Text = existing.FirstPageFooter;
            // Invariant culture with format "0" shows a whole number (e.g. 120.4 shows as 120),
            // which OnOkClick parses back with the same culture.
            TempoBox.Text = existing.Tempo.ToString("0", CultureInfo.InvariantCulture);

            var track = existing.Tracks[0];
            CapoCombo.SelectedItem = track.CapoFret;
            TimeSigCombo.SelectedItem = TimeSigOptions.FirstOrDefault(ts => ts == existing.TimeSignature);
            // A time signature that is not among the common presets falls back to the first
            // preset.
            if (TimeSigCombo.SelectedItem is null) TimeSigCombo.SelectedIndex = 0;
            // Each lookup falls back to a fixed default (C major, straight, steel) when the stored
            // value is not among the options, e.g. a timbre the current sound font does not offer.
            KeySigCombo.SelectedItem = keyOptions.FirstOrDefault(o => o.Key == existing.KeySignature)
                                       ?? keyOptions.First(o => o.Key == KeySignature.CMajor);
            AutoConcertKeyCheck.IsChecked = existing.AutoConcertKey;
            SwingFeelCombo.SelectedItem = swingOptions.FirstOrDefault(o => o.Value == existing.SwingFeel)
                                         ?? swingOptions.First(o => o.Value == SwingFeelKind.Straight);
            SoundProgramCombo.SelectedItem = timbreOptions.FirstOrDefault(o => o.Value == track.Timbre)
                                            ?? timbreOptions.First(o => o.Value == GuitarTimbre.Steel);
        }
        else
        {
            CapoCombo.SelectedIndex = 0;
            TimeSigCombo.SelectedIndex = 0;
            KeySigCombo.SelectedItem = keyOptions.First(o => o.Key == KeySignature.CMajor);
            TempoBox.Text = MusicConstants.DefaultTempo.ToString("0", CultureInfo.InvariantCulture);
            AutoConcertKeyCheck.IsChecked = false;
            SwingFeelCombo.SelectedItem = swingOptions.First(o => o.Value == SwingFeelKind.Straight);
            SoundProgramCombo.SelectedItem = timbreOptions.First(o => o.Value == GuitarTimbre.Steel);
        }

        // Each credit is cloned before its values are copied into a row's controls.
        var credits = existing?.Credits;
        if (credits is not null)
        {
            foreach (var c in credits)
            {
                AddCreditRowUi(c.Clone());
            }
        }

        // A row is added when there were no credits, so the user has a field to type into.
        if (_creditRows.Count == 0)
        {
            AddCreditRowUi(new CreditLine());
        }

        // Focus is set in Loaded, once the window has been shown and its controls exist.
        Loaded += (_, _) => TitleBox.Focus();
    }

    /// <summary>
    /// The constructor picks from these same preset instances, comparing with ==.
    /// </summary>
    private static IReadOnlyList<TimeSignature> TimeSigOptions => TimeSignature.CommonPresets;

    /// <summary>
    /// Every KeySignature gets a display label. KeySigCombo holds these records, which is why
    /// GetSettings casts SelectedItem to KeyOption.
    /// </summary>
    private static IReadOnlyList<KeyOption> BuildKeyOptions() =>
        KeySignature.All.Select(k => new KeyOption(k, KeySignatureFormatter.Display(k))).ToArray();

    private static IReadOnlyList<SwingFeelOption> BuildSwingFeelOptions() =>
    [
        new SwingFeelOption(SwingFeelKind.Straight, Strings.Get("Menu.Note.SwingFeel.Straight")),
        new SwingFeelOption(SwingFeelKind.SwingTriplet, Strings.Get("Menu.Note.SwingFeel.Triplet")),
        new SwingFeelOption(SwingFeelKind.SwingDotted, Strings.Get("Menu.Note.SwingFeel.Dotted")),
        new SwingFeelOption(SwingFeelKind.SixteenthSwingTriplet, Strings.Get("Menu.Note.SwingFeel.SixteenthTriplet")),
        new SwingFeelOption(SwingFeelKind.SixteenthSwingDotted, Strings.Get("Menu.Note.SwingFeel.SixteenthDotted")),
    ];

    /// <summary>
    /// Only timbres that the chosen sound font's profile lists are offered.
    /// </summary>
    private static IReadOnlyList<TimbreOption> BuildTimbreOptions(SoundFontKind soundFont) =>
        SoundFontProfile.For(soundFont).SupportedTimbres
            .Select(t => new TimbreOption(t, Strings.Get(TimbreStringKey(t))))
            .ToArray();

    /// <summary>
    /// Any timbre other than Nylon and Spanish uses the Steel label.
    /// </summary>
    private static string TimbreStringKey(GuitarTimbre timbre) =>
        timbre switch
        {
            GuitarTimbre.Nylon => "Dialog.ScoreProperties.SoundProgram.Nylon",
            GuitarTimbre.Spanish => "Dialog.ScoreProperties.SoundProgram.Spanish",
            _ => "Dialog.ScoreProperties.SoundProgram.Steel",
        };

    private sealed record KeyOption(KeySignature Key, string Display);
    private sealed record SwingFeelOption(SwingFeelKind Value, string Display);
    private sealed record TimbreOption(GuitarTimbre Value, string Display);

    /// <summary>
    /// Controls of one credit row. Container is the Grid that is removed from CreditRowsPanel when
    /// the row is deleted.
    /// </summary>
    private sealed record CreditRowControls(FrameworkElement Container, CheckBox Visible, TextBox Label, TextBox Name);

    /// <summary>
    /// Rows are kept in the order they were added, which becomes the order of the collected
    /// credits.
    /// </summary>
    private readonly List<CreditRowControls> _creditRows = new();

    /// <summary>
    /// Builds a four-column grid: the visibility check box, the label box (one share of width), the
    /// name box (two shares) and the delete button.
    /// </summary>
    private void AddCreditRowUi(CreditLine model)
    {
        var g = new Grid { Margin = RenderConstants.CreditRowMargin };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var visible = new CheckBox
        {
            IsChecked = model.Visible,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = Strings.Get("NewScore.Credit.Visible"),
        };
        Grid.SetColumn(visible, 0);
        g.Children.Add(visible);
        var label = new TextBox
        {
            Text = model.Label,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = RenderConstants.CreditRowFieldMargin,
            ToolTip = Strings.Get("NewScore.Credit.LabelHint"),
        };
        Grid.SetColumn(label, 1);
        g.Children.Add(label);
        var name = new TextBox
        {
            Text = model.Name,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = RenderConstants.CreditRowFieldMargin,
            ToolTip = Strings.Get("NewScore.Credit.NameHint"),
        };
        Grid.SetColumn(name, 2);
        g.Children.Add(name);
        var remove = new Button
        {
            Content = "✕",
            Width = RenderConstants.CreditDeleteButtonWidth,
            Margin = RenderConstants.CreditRowFieldMargin,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = Strings.Get("NewScore.Credit.Delete"),
        };
        Grid.SetColumn(remove, 3);
        g.Children.Add(remove);
        var row = new CreditRowControls(g, visible, label, name);
        // The delete handler captures this row record and grid and removes both, from the list and
        // from the panel, so CollectCredits no longer sees them.
        remove.Click += (_, _) =>
        {
            _creditRows.Remove(row);
            CreditRowsPanel.Children.Remove(g);
        };
        _creditRows.Add(row);
        CreditRowsPanel.Children.Add(g);
    }

    private void OnAddCreditRow(object sender, RoutedEventArgs e)
    {
        AddCreditRowUi(new CreditLine());
    }

    /// <summary>
    /// Trims each field and drops rows whose label and name are both empty, so a row with only
    /// whitespace is dropped while a row with only a name is kept. An unchecked or indeterminate
    /// box gives Visible false.
    /// </summary>
    private List<CreditLine> CollectCredits()
    {
        return _creditRows
            .Select(r => new CreditLine
            {
                Label = r.Label.Text.Trim(),
                Name = r.Name.Text.Trim(),
                Visible = r.Visible.IsChecked == true,
            })
            .Where(c => c.Label.Length > 0 || c.Name.Length > 0)
            .ToList();
    }

    /// <summary>
    /// When the initial tuning equals a preset by pitches, the preset instance itself is selected.
    /// Otherwise the tuning is appended as its own entry before the Custom marker.
    /// </summary>
    private void SetupTuningCombo(Tuning? initial)
    {
        // 宣言順に依存しないよう allTunings はメソッド内で組み立てる
        var matched = MatchPreset(initial);
        var allTunings = new List<Tuning>(TuningPresets.All);
        Tuning current;
        if (matched is not null)
        {
            current = matched;
        }
        else
        {
            allTunings.Add(initial);
            current = initial;
        }
        allTunings.Add(CustomTuningMarker);

        // Suppressing during the first selection, and subscribing only afterwards, keeps
        // construction from opening the custom dialog.
        _suppressTuningChange = true;
        TuningCombo.ItemsSource = allTunings;
        TuningCombo.SelectedItem = current;
        _suppressTuningChange = false;
        TuningCombo.SelectionChanged += OnTuningSelectionChanged;
    }

    /// <summary>
    /// Compares only the string pitches in order and ignores the name. For example, a user tuning
    /// with Standard's pitches resolves to the Standard preset.
    /// </summary>
    private static Tuning? MatchPreset(Tuning? t)
    {
        return TuningPresets.All.FirstOrDefault(p => p.StringPitches.SequenceEqual(t.StringPitches));
    }

    /// <summary>
    /// Acts only when the Custom marker becomes selected. The tuning being left, taken from
    /// RemovedItems, seeds the custom dialog and is restored on cancel. If nothing was removed, or
    /// the removed item was the marker, Standard is used.
    /// </summary>
    private void OnTuningSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressTuningChange) return;
        if (!ReferenceEquals(TuningCombo.SelectedItem, CustomTuningMarker)) return;

        var lastBeforeCustom = TuningPresets.Standard;
        if (e.RemovedItems.Count > 0 &&
            e.RemovedItems[0] is Tuning prev &&
            !ReferenceEquals(prev, CustomTuningMarker))
        {
            lastBeforeCustom = prev;
        }
        var customDialog = new CustomTuningDialog(lastBeforeCustom) { Owner = this };
        if (customDialog.ShowDialog() == true)
        {
            var newTuning = customDialog.GetTuning();
            var matched = MatchPreset(newTuning);
            // The list is rebuilt from the presets, so an earlier custom entry is dropped and only
            // the new one is kept, and only if it matches no preset.
            var allTunings = new List<Tuning>(TuningPresets.All);
            Tuning selected;
            if (matched is not null)
            {
                selected = matched;
            }
            else
            {
                allTunings.Add(newTuning);
                selected = newTuning;
            }
            allTunings.Add(CustomTuningMarker);
            _suppressTuningChange = true;
            TuningCombo.ItemsSource = allTunings;
            TuningCombo.SelectedItem = selected;
            _suppressTuningChange = false;
        }
        else
        {
            // On cancel the previous choice is reselected so the marker does not stay selected.
            _suppressTuningChange = true;
            TuningCombo.SelectedItem = lastBeforeCustom;
            _suppressTuningChange = false;
        }
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // Only positive numbers in invariant format pass. For example "120.5" is accepted, while
        // "0", "-5" or full-width digits show a warning and return focus to the field.
        if (!double.TryParse(TempoBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var tempo) || tempo <= 0)
        {
            MessageBox.Show(this, Strings.Get("Dialog.Error.InvalidTempo"), Strings.Get("Dialog.Error.Title"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            TempoBox.Focus();
            return;
        }

        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }

    /// <summary>楽譜情報の値（テンポはパースできたもの）。</summary>
    public ScoreSettings GetSettings() =>
        new(
            TitleBox.Text.Trim(),
            CollectCredits(),
            RunningHeaderBox.Text.Trim(),
            FirstPageFooterBox.Text.Trim(),
            double.Parse(TempoBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture),
            (TimeSignature)TimeSigCombo.SelectedItem,
            ((KeyOption)KeySigCombo.SelectedItem).Key,
            (Tuning)TuningCombo.SelectedItem,
            (int)CapoCombo.SelectedItem,
            AutoConcertKeyCheck.IsChecked == true,
            ((SwingFeelOption)SwingFeelCombo.SelectedItem).Value,
            ((TimbreOption)SoundProgramCombo.SelectedItem).Value);

    /// <summary>
    /// Builds a new score from the settings, with one track named Guitar holding
    /// InitialMeasureCount empty measures. Credits are cloned again so the score does not share
    /// CreditLine objects with the settings.
    /// </summary>
    public Score BuildScore()
    {
        var settings = GetSettings();
        var score = new Score
        {
            Title = settings.Title,
            Credits = settings.Credits.Select(c => c.Clone()).ToList(),
            RunningHeader = settings.RunningHeader,
            FirstPageFooter = settings.FirstPageFooter,
            Tempo = settings.Tempo,
            TimeSignature = settings.TimeSignature,
            KeySignature = settings.KeySignature,
            AutoConcertKey = settings.AutoConcertKey,
            SwingFeel = settings.SwingFeel,
        };
        var track = new Track
        {
            Name = "Guitar",
            Tuning = settings.Tuning,
            CapoFret = settings.CapoFret,
            Timbre = settings.Timbre,
        };
        for (var i = 0; i < InitialMeasureCount; i++) track.Measures.Add(new Measure());
        score.Tracks.Add(track);
        return score;
    }
}
