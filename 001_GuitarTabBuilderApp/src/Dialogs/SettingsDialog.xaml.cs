using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using GuitarTabBuilder.App.Localization;
using GuitarTabBuilder.App.Rendering;
using GuitarTabBuilder.Core.Style;

namespace GuitarTabBuilder.App.Dialogs;

/// <summary>
/// Settings dialog for the stylesheet layout values: page margins,
/// staff/tab scale, system breaking, and the per-element fonts, each
/// picked from a dropdown.
///
/// While the dialog is open (when a preview callback is wired up) every
/// change to any control fires the callback with the current dialog state,
/// so the main window can re-render in real time and the user sees the
/// change apply without clicking OK. OK returns the final state in
/// <see cref="Result"/>; Cancel leaves it null.
///
/// The font tab is built in code by <c>BuildFontTab()</c>: one Expander per
/// category, each holding a grid with one row per font entry. Labels and
/// headers come from <see cref="Strings"/>.
/// </summary>
public partial class SettingsDialog : System.Windows.Window
{
    /// <summary>The final state, valid only after the dialog closed with OK.</summary>
    public Stylesheet? Result { get; private set; }

    private readonly Action<Stylesheet>? _previewCallback;

    /// <summary>
    /// Initial-load guard. <see cref="LoadValues"/> and
    /// <see cref="LoadFontSizeValues"/> mutate every widget in the dialog
    /// (combo selections, checkbox states), and each of those mutations
    /// would otherwise queue a redundant render before the user has
    /// touched anything. Starting the dialog with this flag set
    /// suppresses those firings; the constructor clears it once loading is
    /// done, and <see cref="WithSuppressedPreview"/> sets it again for the
    /// duration of another batch of programmatic loads.
    /// </summary>
    private bool _suppressPreview = true;

    /// <summary>
    /// Option lists for the dropdowns. A stored value missing from a list is appended when its box
    /// is loaded.
    /// </summary>
    private static readonly double[] MarginMmOptions
        = { 0, 2, 4, 6, 8, 10, 12, 14, 16, 18, 20, 22, 24, 26, 28, 30 };

    private static readonly double[] StaffSpaceMmOptions
        = { 1, 1.1, 1.2, 1.3, 1.4, 1.5, 1.6, 1.7, 1.8, 1.9, 2,
            2.1, 2.2, 2.3, 2.4, 2.5, 2.6, 2.7, 2.8, 2.9, 3 };

    private static readonly double[] TabRatioOptions
        = { 1.0, 1.1, 1.2, 1.25, 1.3, 1.4, 1.5 };

    private static readonly double[] StaffToTabGapOptions
        = { 4, 5, 6, 7, 8, 9, 10 };

    private static readonly int[] MeasuresPerSystemOptions = { 1, 2, 3, 4, 5, 6, 7, 8 };
    private static readonly int[] SystemsPerPageOptions = { 1, 2, 3, 4, 5, 6 };

    /// <summary>
    /// Point sizes for text and glyph rows.
    /// </summary>
    private static readonly double[] FontSizeOptions =
        { 8, 9, 10, 11, 12, 13, 14, 16, 18, 20, 22, 24, 28, 32 };

    /// <summary>Fractional options for ratio entries (sizes relative to another size).</summary>
    private static readonly double[] FontScaleOptions =
        { 0.30, 0.35, 0.40, 0.45, 0.50, 0.55, 0.60, 0.65, 0.70, 0.75, 0.80, 0.85, 0.90, 0.95, 1.00 };

    /// <summary>One editable font entry. Text entries have <see cref="GetSpec"/>;
    /// glyph entries (music-font sizes) have <see cref="GetGlyphSize"/> instead.</summary>
    private sealed class FontItemDef
    {
        public string Category = "";
        public string LabelKey = "";
        public Func<FontSizes, FontSpec>? GetSpec;
        public Func<FontSizes, double>? GetGlyphSize;
        public Action<FontSizes, double>? SetGlyphSize;
        /// <summary>
        /// Sizes default to point options. Scale overrides this with fractional options.
        /// </summary>
        public double[] Options = FontSizeOptions;
        /// <summary>
        /// Scale entries have no GetSpec either, so they count as glyph rows: a size combo only,
        /// with no family, bold or italic.
        /// </summary>
        public bool IsGlyph => GetSpec == null;
    }

    private sealed class FontRowControls
    {
        public FontItemDef Def = null!;
        public ComboBox Size = null!;
        public ComboBox? Family;
        public CheckBox? Bold;
        public CheckBox? Italic;
    }

    /// <summary>
    /// One entry per font row, in display order. Loading and building both walk this list.
    /// </summary>
    private readonly List<FontRowControls> _fontRows = new();

    public SettingsDialog(Stylesheet current, Action<Stylesheet>? previewCallback = null)
    {
        InitializeComponent();
        _previewCallback = previewCallback;
        // This must run before LoadValues, because LoadFontSizeValues only fills the rows already
        // present in _fontRows. Rows built afterwards would stay empty.
        BuildFontTab();
        LoadValues(current);
        WireUpPreviewHandlers();
        // Cleared only after the font rows exist, every control is loaded and the handlers are
        // attached. From here on, any change to a control fires the preview callback.
        _suppressPreview = false;
    }

    // ----- Live preview wiring -----
    //
    // Every combo box fires SelectionChanged when the user changes the
    // selection, and every checkbox fires Checked / Unchecked. Hook them
    // all to the same handler, which builds a snapshot from the current
    // dialog state and pushes it to the callback.

    private void WireUpPreviewHandlers()
    {
        // The layout combo boxes; the font rows are wired as they are built.
        foreach (var c in new[]
        {
            MarginTopBox, MarginBottomBox, MarginLeftBox, MarginRightBox,
            StaffSpaceMmBox, TabRatioBox, StaffToTabGapBox,
            MeasuresPerSystemBox, SystemsPerPageBox,
        })
        {
            // The selection handler is attached after LoadValues has filled these boxes, so their
            // first selection does not fire it.
            c.SelectionChanged += OnAnyValueChanged;
            GuardAgainstImmediateSelect(c);
        }
        VerticalJustifyCheck.Checked += OnAnyCheckChanged;
        VerticalJustifyCheck.Unchecked += OnAnyCheckChanged;
    }

    /// <summary>
    /// Swallows a mouse-up that arrives within 250 ms of the drop-down
    /// opening, so the release of the click that opened the combo box does
    /// not pick the item that happens to be under the cursor. Runs in the
    /// preview (tunnel) phase. Clicks on the combo box's own border or
    /// toggle button are let through.
    /// </summary>
    internal static void GuardAgainstImmediateSelect(ComboBox box)
    {
        // Captured per combo box, so each box tracks its own opening time.
        var openedAt = DateTime.MinValue;
        // Kept in UTC, so a local clock change between opening and releasing cannot shift the 250
        // ms window.
        box.DropDownOpened += (_, _) => openedAt = DateTime.UtcNow;
        box.PreviewMouseUp += (_, e) =>
        {
            // Only acts while the drop-down is open. Clicks on a closed box pass through.
            if (!box.IsDropDownOpen) return;
            // A slow release is a deliberate pick.
            if ((DateTime.UtcNow - openedAt).TotalMilliseconds >= RenderConstants.ComboBoxDropDownImmediateSelectGuardMs) return;
            // Border and toggle-button hits are let through, so a quick second click on the box
            // can still close the list.
            if (e.OriginalSource is Border or ToggleButton) return;
            e.Handled = true;
        };
    }

    private void OnAnyCheckChanged(object sender, RoutedEventArgs e) => FirePreviewIfActive();
    private void OnAnyValueChanged(object sender, SelectionChangedEventArgs e) => FirePreviewIfActive();
    private void OnFontCheckChanged(object sender, RoutedEventArgs e) => FirePreviewIfActive();

    private void FirePreviewIfActive()
    {
        // Checked first, so programmatic loads inside WithSuppressedPreview push nothing. With no
        // callback, nothing happens.
        if (_suppressPreview) return;
        _previewCallback?.Invoke(BuildStylesheetFromInputs());
    }

    // ----- Value loading -----

    private void LoadValues(Stylesheet style)
    {
        // Layout values load first, then the fonts. Every combo gets its items and a selection
        // here, which BuildStylesheetFromInputs relies on.
        PopulateDouble(MarginTopBox, MarginMmOptions, style.PageMarginTopMm);
        PopulateDouble(MarginBottomBox, MarginMmOptions, style.PageMarginBottomMm);
        PopulateDouble(MarginLeftBox, MarginMmOptions, style.PageMarginLeftMm);
        PopulateDouble(MarginRightBox, MarginMmOptions, style.PageMarginRightMm);
        PopulateDouble(StaffSpaceMmBox, StaffSpaceMmOptions, style.StaffSpaceMm, RenderConstants.DecimalDisplayFormatOneDigit);
        PopulateDouble(TabRatioBox, TabRatioOptions, style.TabToStaffSpaceRatio, RenderConstants.DecimalDisplayFormatOneOrTwoDigits);
        PopulateDouble(StaffToTabGapBox, StaffToTabGapOptions, style.StaffToTabGapInStaffSpaces);
        PopulateInt(MeasuresPerSystemBox, MeasuresPerSystemOptions, style.MeasuresPerSystem);
        PopulateInt(SystemsPerPageBox, SystemsPerPageOptions, style.SystemsPerPage);
        VerticalJustifyCheck.IsChecked = style.VerticalJustify;

        LoadFontSizeValues(style.FontSizes);
    }

    /// <summary>
    /// The editable font entries, in display order. <see cref="BuildFontTab"/>
    /// generates one row per def and one group per category.
    /// </summary>
    private static List<FontItemDef> FontItemDefs()
    {
        FontItemDef Text(string cat, string name, Func<FontSizes, FontSpec> get)
            => new() { Category = cat, LabelKey = "Dialog.Settings.FontSize." + name, GetSpec = get };

        FontItemDef Glyph(string cat, string name, Func<FontSizes, double> get, Action<FontSizes, double> set)
            => new() { Category = cat, LabelKey = "Dialog.Settings.FontSize." + name, GetGlyphSize = get, SetGlyphSize = set };

        FontItemDef Scale(string cat, string name, Func<FontSizes, double> get, Action<FontSizes, double> set)
            => new() { Category = cat, LabelKey = "Dialog.Settings.FontSize." + name, GetGlyphSize = get, SetGlyphSize = set, Options = FontScaleOptions };

        return new()
        {
                Text("Header", "Title", fs => fs.Header.Title),
                Text("Header", "Composer", fs => fs.Header.Composer),
                Glyph("Header", "TempoNote", fs => fs.Header.TempoNote, (fs, v) => fs.Header.TempoNote = v),
                Text("Header", "TempoText", fs => fs.Header.TempoText),
                Text("Header", "Tuning", fs => fs.Header.Tuning),
                Text("Header", "Capo", fs => fs.Header.Capo),
                Text("Header", "Key", fs => fs.Header.Key),
                Glyph("Header", "SwingFeelNote", fs => fs.Header.SwingFeelNote, (fs, v) => fs.Header.SwingFeelNote = v),
                Text("Header", "SwingFeelText", fs => fs.Header.SwingFeelText),
                Text("AboveStaff", "RehearsalMark", fs => fs.AboveStaff.RehearsalMark),
                Text("AboveStaff", "SectionName", fs => fs.AboveStaff.SectionName),
                Glyph("AboveStaff", "TempoChangeNote", fs => fs.AboveStaff.TempoChangeNote, (fs, v) => fs.AboveStaff.TempoChangeNote = v),
                Text("AboveStaff", "TempoChangeText", fs => fs.AboveStaff.TempoChangeText),
                Glyph("AboveStaff", "SwingFeelChangeNote", fs => fs.AboveStaff.SwingFeelChangeNote, (fs, v) => fs.AboveStaff.SwingFeelChangeNote = v),
                Text("AboveStaff", "SwingFeelChangeText", fs => fs.AboveStaff.SwingFeelChangeText),
                Glyph("AboveStaff", "Segno", fs => fs.AboveStaff.Segno, (fs, v) => fs.AboveStaff.Segno = v),
                Glyph("AboveStaff", "Coda", fs => fs.AboveStaff.Coda, (fs, v) => fs.AboveStaff.Coda = v),
                Text("AboveStaff", "JumpDirective", fs => fs.AboveStaff.JumpDirective),
                Text("AboveStaff", "Volta", fs => fs.AboveStaff.Volta),
                Text("AboveStaff", "ChordName", fs => fs.AboveStaff.ChordName),
                Text("AboveStaff", "Cejilla", fs => fs.AboveStaff.Cejilla),
                Text("AboveStaff", "LetRing", fs => fs.AboveStaff.LetRing),
                Text("AboveStaff", "TapLabel", fs => fs.AboveStaff.TapLabel),
                Text("AboveStaff", "Dynamics", fs => fs.AboveStaff.Dynamics),
                Glyph("AboveStaff", "Fermata", fs => fs.AboveStaff.Fermata, (fs, v) => fs.AboveStaff.Fermata = v),
                Text("Tab", "PalmMute", fs => fs.Tab.PalmMute),
                Glyph("Tab", "HarmonicLabel", fs => fs.Tab.HarmonicLabel, (fs, v) => fs.Tab.HarmonicLabel = v),
                Glyph("Tab", "Golpe", fs => fs.Tab.Golpe, (fs, v) => fs.Tab.Golpe = v),
                Glyph("Tab", "BendLabel", fs => fs.Tab.BendLabel, (fs, v) => fs.Tab.BendLabel = v),
                Glyph("Tab", "LeftFinger", fs => fs.Tab.LeftFinger, (fs, v) => fs.Tab.LeftFinger = v),
                Glyph("Tab", "RightFinger", fs => fs.Tab.RightFinger, (fs, v) => fs.Tab.RightFinger = v),
                Glyph("Tab", "LegatoLabel", fs => fs.Tab.LegatoLabel, (fs, v) => fs.Tab.LegatoLabel = v),
                Glyph("Tab", "TrillAuxFret", fs => fs.Tab.TrillAuxFret, (fs, v) => fs.Tab.TrillAuxFret = v),
                // The grace-note tab frets as a ratio, not an absolute point
                // size: fractions, options 0.30..1.00.
                Scale("Tab", "GraceFretScale", fs => fs.Tab.GraceFretScale, (fs, v) => fs.Tab.GraceFretScale = v),
                Text("Below", "Lyric", fs => fs.Below.Lyric),
                Text("PageFurniture", "RunningHeader", fs => fs.PageFurniture.RunningHeader),
                Text("PageFurniture", "FirstPageFooter", fs => fs.PageFurniture.FirstPageFooter),
                Text("PageFurniture", "PageNumber", fs => fs.PageFurniture.PageNumber),
        };
    }

    private void BuildFontTab()
    {
        string? category = null;
        Grid? grid = null;
        var row = 0;
        // Groups follow consecutive runs of the same category. A category that appears again later
        // in the list would get a second Expander.
        foreach (var def in FontItemDefs())
        {
            if (def.Category != category)
            {
                category = def.Category;
                grid = NewFontGrid();
                FontTabHost.Children.Add(new Expander
                {
                    Header = Strings.Get($"Dialog.Settings.FontSize.Group.{category}"),
                    IsExpanded = true,
                    Content = grid,
                });
                // Row numbers restart for each group's grid.
                row = 0;
            }
            // grid is set by then: category starts null, so the first def always opens a group.
            AddFontRow(grid!, row++, def);
        }
    }

    /// <summary>
    /// One Expander group's grid: label, size and family columns, which
    /// share their widths across all groups through SharedSizeGroup, then
    /// the bold and italic columns, then a star column that takes the rest.
    /// </summary>
    private static Grid NewFontGrid()
    {
        var grid = new Grid();

        // The shared widths need an ancestor with Grid.IsSharedSizeScope; the XAML sets it on
        // FontTabHost.
        foreach (var name in new[] { "FtLabel", "FtSize", "FtFamily" })
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto,
                SharedSizeGroup = name,
            });
        }

        // Bold and italic columns.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Absorbs the leftover width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        return grid;
    }

    private void AddFontRow(Grid grid, int row, FontItemDef def)
    {
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var label = new Label { Content = Strings.Get(def.LabelKey), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(label, row);
        Grid.SetColumn(label, 0);
        grid.Children.Add(label);

        var size = new ComboBox { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(size, row);
        Grid.SetColumn(size, 1);
        size.SelectionChanged += OnAnyValueChanged;
        GuardAgainstImmediateSelect(size);
        grid.Children.Add(size);

        // Glyph rows leave Family, Bold and Italic null; the later code only dereferences them for
        // text rows.
        var ctrl = new FontRowControls { Def = def, Size = size };

        if (!def.IsGlyph)
        {
            // Explicit width so every combo in the column is the same width
            // regardless of which families they each hold.
            var family = new ComboBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = RenderConstants.FontTabFamilyComboWidth,
                Margin = RenderConstants.FontTabFamilyComboMargin,
                DisplayMemberPath = "DisplayName",
                SelectedValuePath = "Family",
            };
            Grid.SetRow(family, row);
            Grid.SetColumn(family, 2);
            family.SelectionChanged += OnAnyValueChanged;
            GuardAgainstImmediateSelect(family);
            grid.Children.Add(family);

            var bold = new CheckBox
            {
                Content = Strings.Get("Dialog.Settings.Font.Bold"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                MinWidth = 0,
                Margin = RenderConstants.FontTabBoldCheckMargin,
            };
            Grid.SetRow(bold, row);
            Grid.SetColumn(bold, 3);
            // Click fires only on user interaction, not when LoadFontSizeValues sets IsChecked, so
            // loading does not trigger it.
            bold.Click += OnFontCheckChanged;
            grid.Children.Add(bold);

            var italic = new CheckBox
            {
                Content = Strings.Get("Dialog.Settings.Font.Italic"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                MinWidth = 0,
                Margin = RenderConstants.FontTabItalicCheckMargin,
            };
            Grid.SetRow(italic, row);
            Grid.SetColumn(italic, 4);
            italic.Click += OnFontCheckChanged;
            grid.Children.Add(italic);

            ctrl.Family = family;
            ctrl.Bold = bold;
            ctrl.Italic = italic;
        }

        _fontRows.Add(ctrl);
    }

    private void LoadFontSizeValues(FontSizes fs)
    {
        foreach (var ctrl in _fontRows)
        {
            if (ctrl.Def.IsGlyph)
            {
                // Glyph and scale rows share this path. Options holds the fractions for scale
                // rows.
                PopulateDouble(ctrl.Size, ctrl.Def.Options, ctrl.Def.GetGlyphSize!(fs));
            }
            else
            {
                var spec = ctrl.Def.GetSpec!(fs);
                PopulateDouble(ctrl.Size, ctrl.Def.Options, spec.Size);
                PopulateFamily(ctrl.Family!, spec.Family);
                ctrl.Bold!.IsChecked = spec.Bold;
                ctrl.Italic!.IsChecked = spec.Italic;
            }
        }
    }

    private FontSizes BuildFontSizesFromInputs()
    {
        var fs = new FontSizes();
        foreach (var ctrl in _fontRows)
        {
            // The cast expects every size combo to have a selection. PopulateDouble always selects
            // something, appending the current value when it is not in the option list.
            var size = (double)ctrl.Size.SelectedValue!;
            if (ctrl.Def.IsGlyph)
            {
                ctrl.Def.SetGlyphSize!(fs, size);
            }
            else
            {
                // GetSpec is read from the fresh FontSizes and the result is changed in place.
                // This only works while the getter returns the spec object that fs itself holds; a
                // copy would drop these edits.
                var spec = ctrl.Def.GetSpec!(fs);
                spec.Size = size;
                spec.Family = (string)ctrl.Family!.SelectedValue!;
                spec.Bold = ctrl.Bold!.IsChecked == true;
                spec.Italic = ctrl.Italic!.IsChecked == true;
            }
        }
        return fs;
    }

    private static void PopulateFamily(ComboBox box, string current)
    {
        // Bundled families first, then - iff the saved spec names one that
        // isn't bundled - that name appended, so it shows selected and saving
        // without touching the family keeps the stylesheet exactly as it was.
        var list = new List<FontCatalog.Entry>(FontCatalog.Fonts);
        var known = false;
        foreach (var e in list)
        {
            if (e.Family != current) continue;
            known = true;
            break;
        }
        // An empty family name is never appended. Only a non-empty name missing from the catalog
        // is added, under its own name as display text.
        if (!known && !string.IsNullOrEmpty(current))
            list.Add(new FontCatalog.Entry(current, current));
        box.ItemsSource = list;
        // Selection is by the Family value (SelectedValuePath). A name that is neither in the
        // catalog nor appended matches no item.
        box.SelectedValue = current;
    }

    private void OnFontSizeResetAllClick(object sender, RoutedEventArgs e)
    {
        // Resets only the font rows to a new FontSizes. Margins, staff and layout selections are
        // left as they are.
        WithSuppressedPreview(() => LoadFontSizeValues(new FontSizes()));
    }

    // ----- Helpers -----

    private static void PopulateDouble(ComboBox box, double[] options, double current, string? format = null)
    {
        // With "0.##", 1.25 shows as "1.25" and 10 as "10". The staff space box passes "0.0", so 2
        // shows as "2.0". The tab ratio box passes "0.0#", so 1 shows as "1.0" and 1.25 as "1.25".
        var fmt = format ?? RenderConstants.DecimalDisplayFormat;
        box.DisplayMemberPath = "Display";
        box.SelectedValuePath = "Value";
        var items = new List<DoubleOption>();
        double? found = null;
        foreach (var v in options)
        {
            items.Add(new DoubleOption(v, v.ToString(fmt, CultureInfo.InvariantCulture)));
            // Compared with a tolerance so stored values such as 1.1 still match their option
            // despite floating-point error. A hit selects the option's own value, not the stored
            // one.
            if (Math.Abs(v - current) < RenderConstants.OptionDoubleMatchEpsilon) found = v;
        }
        // A value outside the option list is appended at the end and selected. A stylesheet with
        // an off-list value then comes back unchanged when the user leaves that box alone.
        if (found == null)
        {
            items.Add(new DoubleOption(current, current.ToString(fmt, CultureInfo.InvariantCulture)));
            found = current;
        }
        box.ItemsSource = items;
        box.SelectedValue = found.Value;
    }

    private static void PopulateInt(ComboBox box, int[] options, int current)
    {
        box.DisplayMemberPath = "Display";
        box.SelectedValuePath = "Value";
        var items = new List<IntOption>();
        var found = false;
        foreach (var v in options)
        {
            items.Add(new IntOption(v, v.ToString(CultureInfo.InvariantCulture)));
            if (v == current) found = true;
        }
        // Same round-trip rule as PopulateDouble: an off-list count is appended so it stays
        // selectable and is kept on save.
        if (!found) items.Add(new IntOption(current, current.ToString(CultureInfo.InvariantCulture)));
        box.ItemsSource = items;
        box.SelectedValue = current;
    }

    // ----- Reset buttons -----

    private void OnResetToBuiltInClick(object sender, RoutedEventArgs e)
        => WithSuppressedPreview(() => LoadValues(new Stylesheet()));

    private void OnResetToUserDefaultClick(object sender, RoutedEventArgs e)
    {
        // Loads the user default if there is one, otherwise the built-in values, and replaces
        // every control, fonts included.
        WithSuppressedPreview(() => LoadValues(StylesheetFile.LoadUserDefaultOrBuiltIn()));
    }

    /// <summary>
    /// Runs a batch of programmatic combo-box loads with the per-change
    /// preview suppressed, then fires one preview at the end so the user
    /// sees the new state. A LoadValues call emits a dozen+ SelectionChanged
    /// events; the suppress flag short-circuits every one of them, and a
    /// single FirePreviewIfActive() at the end lands the visible refresh.
    /// </summary>
    private void WithSuppressedPreview(Action reload)
    {
        // try/finally clears the flag even if the reload throws. Otherwise every later preview
        // would stay silent.
        _suppressPreview = true;
        try
        {
            reload();
        }
        finally
        {
            _suppressPreview = false;
        }
        // Runs after the flag is cleared so the single final snapshot actually goes out. This only
        // has an effect when a callback was given.
        FirePreviewIfActive();
    }

    private void OnSaveAsUserDefaultClick(object sender, RoutedEventArgs e)
    {
        // Saves what the controls show now. This does not set Result or close the dialog.
        var style = BuildStylesheetFromInputs();
        try
        {
            // A failed save is reported with the exception message and leaves the dialog open with
            // its state unchanged.
            StylesheetFile.SaveAsUserDefault(style);
            MessageBox.Show(
                this,
                Strings.Get("Dialog.Settings.UserDefaultSaved"),
                Strings.Get("Dialog.Settings.Title"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                Strings.Get("Dialog.Stylesheet.SaveFailed") + ex.Message,
                Strings.Get("Dialog.Error.Title"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // Result is set before Close so the caller can read it once the dialog returns.
        Result = BuildStylesheetFromInputs();
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // Cancel is also triggered by Escape through IsCancel, so Result is null on that path too.
        Result = null;
        Close();
    }

    private Stylesheet BuildStylesheetFromInputs()
    {
        // Starts from a new Stylesheet and overwrites each field shown in the dialog. A field the
        // dialog does not cover keeps its value from new Stylesheet(), not the value passed in.
        var s = new Stylesheet();

        // Double boxes use DoubleOption.Value as SelectedValuePath, so the selected value unboxes
        // to double.
        s.PageMarginTopMm = (double)MarginTopBox.SelectedValue;
        s.PageMarginBottomMm = (double)MarginBottomBox.SelectedValue;
        s.PageMarginLeftMm = (double)MarginLeftBox.SelectedValue;
        s.PageMarginRightMm = (double)MarginRightBox.SelectedValue;

        s.StaffSpaceMm = (double)StaffSpaceMmBox.SelectedValue;
        s.TabToStaffSpaceRatio = (double)TabRatioBox.SelectedValue;
        s.StaffToTabGapInStaffSpaces = (double)StaffToTabGapBox.SelectedValue;

        // Int boxes hold IntOption, so these unbox to int. Casting them to double would throw.
        s.MeasuresPerSystem = (int)MeasuresPerSystemBox.SelectedValue;
        s.SystemsPerPage = (int)SystemsPerPageBox.SelectedValue;
        s.VerticalJustify = VerticalJustifyCheck.IsChecked == true;

        // Font sizes and families.
        s.FontSizes = BuildFontSizesFromInputs();

        return s;
    }

    /// <summary>
    /// One row of a double-dropdown: numeric value in <see cref="Value"/>,
    /// pre-formatted display string in <see cref="Display"/>.
    /// </summary>
    private sealed record DoubleOption(double Value, string Display);

    /// <inheritdoc cref="DoubleOption"/>
    private sealed record IntOption(int Value, string Display);

}
