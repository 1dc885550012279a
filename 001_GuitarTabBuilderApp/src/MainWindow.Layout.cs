/*
 * Builds the whole main window in code: a title bar, a menu bar, a main toolbar and a status bar
 * docked to the edges, then a three-column document area that holds a side toolbar of effect
 * sections and the scrolling score. Each menu item and toolbar button gets its text from Strings
 * by key, plus an optional Tag string. One handler often serves a whole family of items and tells
 * them apart by that Tag, and many toolbar buttons reuse the menu's handlers. The fields must not
 * be used before InitializeComponent has run. DocumentArea is added to the DockPanel last, so it
 * fills the space the docked bars leave.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using GuitarTabBuilder.App.AppState;
using GuitarTabBuilder.App.Localization;
using GuitarTabBuilder.App.Rendering;
using GuitarTabBuilder.Core.Music;
using Wpf.Ui.Controls;
using Border = System.Windows.Controls.Border;
using Button = System.Windows.Controls.Button;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using Dock = System.Windows.Controls.Dock;
using DockPanel = System.Windows.Controls.DockPanel;
using Grid = System.Windows.Controls.Grid;
using ItemsControl = System.Windows.Controls.ItemsControl;
using Menu = System.Windows.Controls.Menu;
using MenuItem = System.Windows.Controls.MenuItem;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using TextBlock = System.Windows.Controls.TextBlock;
using WrapPanel = System.Windows.Controls.WrapPanel;

namespace GuitarTabBuilder.App;

/// <summary>
/// MainWindow.xaml の相互作用ロジック
/// </summary>
public partial class MainWindow : FluentWindow
{
    // Like the fields XAML generates, these are set in InitializeComponent, which the nullable
    // analysis of the constructor does not follow.
#nullable disable
    /// <summary>
    /// Every field below is assigned only in InitializeComponent, which builds the whole layout in
    /// code, with each item's text and Tag, so these fields are the only way to reach the controls
    /// afterwards.
    /// </summary>
    private TitleBar AppTitleBar;

    // ファイル
    private MenuItem MenuFileNew;
    private MenuItem MenuFileOpen;
    private MenuItem MenuFileGpImport;
    private MenuItem MenuFileMusicXmlImport;
    private MenuItem MenuFileSave;
    private MenuItem MenuFileSaveAs;
    private MenuItem MenuFileClose;
    private MenuItem MenuFilePdfExport;
    private MenuItem MenuScoreProperties;
    private MenuItem MenuSettings;
    private MenuItem MenuStylesheetImport;
    private MenuItem MenuStylesheetExport;
    private MenuItem MenuKeyboardShortcuts;
    private MenuItem MenuFileAssociation;
    private MenuItem MenuFileExit;

    // 編集
    private MenuItem MenuEdit;
    private MenuItem MenuEditUndo;
    private MenuItem MenuEditRedo;
    private MenuItem MenuEditCut;
    private MenuItem MenuEditCopy;
    private MenuItem MenuEditPaste;
    private MenuItem MenuEditPasteInsert;

    // 表示
    private MenuItem MenuView;
    /// <summary>
    /// The zoom preset items under this submenu are not kept in fields. Each one's Tag is its
    /// factor in invariant culture, for example 1.25 gives the Tag "1.25" and the header "125%".
    /// </summary>
    private MenuItem MenuViewZoom;
    private MenuItem MenuZoomIn;
    private MenuItem MenuZoomOut;
    private MenuItem MenuFitWindowWidth;
    private MenuItem MenuZoomFitPage;
    private MenuItem MenuViewNextPage;
    private MenuItem MenuViewPrevPage;
    private MenuItem MenuViewHeaderShow;
    private MenuItem MenuShowTitle;
    private MenuItem MenuShowTempo;
    private MenuItem MenuShowTuning;
    private MenuItem MenuShowCapo;
    private MenuItem MenuShowKey;
    /// <summary>
    /// Placed under View although its key is under Note. Bass, Melody and Other share OnVoiceSelect
    /// and differ only by Tag, while All uses its own handler and carries no Tag.
    /// </summary>
    private MenuItem MenuEditVoice;
    private MenuItem MenuVoiceBass;
    private MenuItem MenuVoiceMelody;
    private MenuItem MenuVoiceOther;
    private MenuItem MenuVoiceAll;
    private MenuItem MenuLyricMode;
    private MenuItem MenuViewHideRests;
    private MenuItem MenuHideOtherRests;
    private MenuItem MenuHideBassRests;
    private MenuItem MenuHideMelodyRests;
    private MenuItem MenuClearIndividualRestHidden;
    private MenuItem MenuViewShowDynamics;
    /// <summary>
    /// The only menu item given a ToolTip. Its four children, for 4, 3, 2 and 1 measures, each have
    /// their own handler and are not kept in fields.
    /// </summary>
    private MenuItem MenuViewFixMeasuresPerSystem;
    private MenuItem MenuViewResetAllSystemLayout;
    /// <summary>
    /// The Language and Theme parent items are local variables, so only their leaf items are
    /// reachable afterwards.
    /// </summary>
    private MenuItem MenuLangJa;
    private MenuItem MenuLangEn;
    private MenuItem MenuThemeLight;
    private MenuItem MenuThemeDark;

    // 挿入
    private MenuItem MenuInsert;
    private MenuItem MenuEditInsertBlankBeat;
    private MenuItem MenuToggleRest;
    private MenuItem MenuInsertDynamics;
    private MenuItem MenuDynamicsClear;
    /// <summary>
    /// Pp through Ff share OnSetDynamics and pass the level as their Tag. Clear has its own handler
    /// and no Tag.
    /// </summary>
    private MenuItem MenuDynamicsPp;
    private MenuItem MenuDynamicsP;
    private MenuItem MenuDynamicsMp;
    private MenuItem MenuDynamicsMf;
    private MenuItem MenuDynamicsF;
    private MenuItem MenuDynamicsFf;
    private MenuItem MenuEditMeasure;
    private MenuItem MenuMeasureInsertAfter;
    private MenuItem MenuMeasureInsertBefore;
    private MenuItem MenuMeasureDelete;
    private MenuItem MenuMeasureTempoChange;
    private MenuItem MenuMeasureTimeSigChange;
    private MenuItem MenuMeasureKeySigChange;
    private MenuItem MenuMeasureSwingFeelChange;
    /// <summary>
    /// The Tags here are not the last part of each key. For example, the Triplet key sends
    /// "SwingTriplet", and the handler receives the Tag.
    /// </summary>
    private MenuItem MenuMeasureSwingFeelChangeNone;
    private MenuItem MenuMeasureSwingFeelChangeStraight;
    private MenuItem MenuMeasureSwingFeelChangeTriplet;
    private MenuItem MenuMeasureSwingFeelChangeDotted;
    private MenuItem MenuMeasureSwingFeelChange16Triplet;
    private MenuItem MenuMeasureSwingFeelChange16Dotted;
    private MenuItem MenuMeasureGrowSystem;
    private MenuItem MenuMeasureShrinkSystem;
    private MenuItem MenuMeasureResetSystem;
    private MenuItem MenuMarkerRehearsal;
    private MenuItem MenuMarkerSection;
    private MenuItem MenuMarkerRepeatStart;
    private MenuItem MenuMarkerRepeatEnd;
    /// <summary>
    /// Off sends the Tag "0" through the same handler as the counts "2" to "5".
    /// </summary>
    private MenuItem MenuMarkerRepeatEndOff;
    private MenuItem MenuMarkerRepeatEndX2;
    private MenuItem MenuMarkerRepeatEndX3;
    private MenuItem MenuMarkerRepeatEndX4;
    private MenuItem MenuMarkerRepeatEndX5;
    private MenuItem MenuMarkerVolta;
    /// <summary>
    /// None sends "0". The numbered entries have no key, so their header is the same digit as their
    /// Tag.
    /// </summary>
    private MenuItem MenuMarkerVoltaNone;
    private MenuItem MenuMarkerVolta1;
    private MenuItem MenuMarkerVolta2;
    private MenuItem MenuMarkerVolta3;
    private MenuItem MenuMarkerVolta4;
    private MenuItem MenuMarkerVolta5;
    private MenuItem MenuMarkerJump;
    /// <summary>
    /// Every jump entry, None and Fine included, sends its identifier as the Tag to OnMarkerJump.
    /// </summary>
    private MenuItem MenuMarkerJumpNone;
    private MenuItem MenuMarkerJumpDaCapo;
    private MenuItem MenuMarkerJumpDaCapoAlFine;
    private MenuItem MenuMarkerJumpDaCapoAlCoda;
    private MenuItem MenuMarkerJumpDaCapoAlDoubleCoda;
    private MenuItem MenuMarkerJumpDalSegno;
    private MenuItem MenuMarkerJumpDalSegnoAlFine;
    private MenuItem MenuMarkerJumpDalSegnoAlCoda;
    private MenuItem MenuMarkerJumpDalSegnoAlDoubleCoda;
    private MenuItem MenuMarkerJumpDalDoubleSegno;
    private MenuItem MenuMarkerJumpDalDoubleSegnoAlFine;
    private MenuItem MenuMarkerJumpDalDoubleSegnoAlCoda;
    private MenuItem MenuMarkerJumpDalDoubleSegnoAlDoubleCoda;
    private MenuItem MenuMarkerJumpFine;
    private MenuItem MenuMarkerToCoda;
    private MenuItem MenuMarkerToCodaNone;
    private MenuItem MenuMarkerToCodaToCoda;
    private MenuItem MenuMarkerToCodaToDoubleCoda;
    private MenuItem MenuMarkerSectionMark;
    private MenuItem MenuMarkerSectionMarkNone;
    private MenuItem MenuMarkerSectionMarkSegno;
    private MenuItem MenuMarkerSectionMarkCoda;
    private MenuItem MenuMarkerSectionMarkDoubleSegno;
    private MenuItem MenuMarkerSectionMarkDoubleCoda;
    /// <summary>
    /// The side toolbar's ChordSymbolToolbarButton uses the same handler.
    /// </summary>
    private MenuItem MenuInsertChordSymbol;

    // 音符
    private MenuItem MenuNote;
    private MenuItem MenuEditDuration;
    /// <summary>
    /// The menu hard-codes these Tags, while the side toolbar takes its duration Tags and keys from
    /// the DurationBase member names. Renaming an enum member changes the toolbar Tags but not
    /// these literals.
    /// </summary>
    private MenuItem MenuDurWhole;
    private MenuItem MenuDurHalf;
    private MenuItem MenuDurQuarter;
    private MenuItem MenuDurEighth;
    private MenuItem MenuDurSixteenth;
    private MenuItem MenuDur32nd;
    private MenuItem MenuDur64th;
    private MenuItem MenuDurShorter;
    private MenuItem MenuDurLonger;
    private MenuItem MenuTriplet;
    private MenuItem MenuQuintuplet;
    private MenuItem MenuSextuplet;
    private MenuItem MenuSeptuplet;
    private MenuItem MenuDots;
    private MenuItem MenuDoubleDot;
    private MenuItem MenuEffectLeftFinger;
    /// <summary>
    /// Tags "1" to "5" match the left-finger toolbar section, and the fifth shows "T". Clear sends
    /// "0" through the same handler, while ClearAll has its own handler.
    /// </summary>
    private MenuItem MenuLeftFinger1;
    private MenuItem MenuLeftFinger2;
    private MenuItem MenuLeftFinger3;
    private MenuItem MenuLeftFinger4;
    private MenuItem MenuLeftFinger5;
    private MenuItem MenuLeftFingerClear;
    private MenuItem MenuLeftFingerClearAll;
    private MenuItem MenuEffectRightFinger;
    /// <summary>
    /// The Tags are the names Thumb, Index, Middle and Annular, and the headers are p, i, m and a.
    /// Clear sends "None".
    /// </summary>
    private MenuItem MenuRightFingerP;
    private MenuItem MenuRightFingerI;
    private MenuItem MenuRightFingerM;
    private MenuItem MenuRightFingerA;
    private MenuItem MenuRightFingerClear;
    private MenuItem MenuRightFingerClearAll;

    // 奏法
    private MenuItem MenuEffect;
    /// <summary>
    /// Most items in this menu share their handler with a button in the side toolbar.
    /// </summary>
    private MenuItem MenuEffectTie;
    private MenuItem MenuEffectHammerPull;
    private MenuItem MenuEffectSlur;
    private MenuItem MenuEffectAccent;
    private MenuItem MenuEffectStaccato;
    private MenuItem MenuEffectNaturalHarmonic;
    private MenuItem MenuEffectArtificialHarmonic;
    private MenuItem MenuEffectTapHarmonic;
    private MenuItem MenuEffectTap;
    /// <summary>
    /// The None entries under Tap, Slide, SlideIn, SlideOut, Stroke, Arpeggio and Cutting share one
    /// key but each calls its own handler. No item in this menu has a Tag.
    /// </summary>
    private MenuItem MenuEffectTapNone;
    private MenuItem MenuEffectTapRightHand;
    private MenuItem MenuEffectTapLeftHand;
    private MenuItem MenuEffectDead;
    private MenuItem MenuEffectGhost;
    private MenuItem MenuEffectVibrato;
    private MenuItem MenuEffectSlideGroup;
    private MenuItem MenuEffectSlideNone;
    private MenuItem MenuEffectSlideShift;
    private MenuItem MenuEffectSlideLegato;
    private MenuItem MenuEffectSlideIn;
    private MenuItem MenuEffectSlideInNone;
    private MenuItem MenuEffectSlideInFromBelow;
    private MenuItem MenuEffectSlideInFromAbove;
    private MenuItem MenuEffectSlideOut;
    private MenuItem MenuEffectSlideOutNone;
    private MenuItem MenuEffectSlideOutDownwards;
    private MenuItem MenuEffectSlideOutUpwards;
    private MenuItem MenuEffectTrill;
    private MenuItem MenuEffectBend;
    private MenuItem MenuEffectGrace;
    private MenuItem MenuEffectStroke;
    private MenuItem MenuEffectStrokeNone;
    /// <summary>
    /// The toolbar's StrokeDown button uses a different key but this same handler.
    /// </summary>
    private MenuItem MenuEffectStrokeDown;
    private MenuItem MenuEffectStrokeUp;
    private MenuItem MenuEffectArpeggio;
    private MenuItem MenuEffectArpeggioNone;
    private MenuItem MenuEffectArpeggioDown;
    private MenuItem MenuEffectArpeggioUp;
    private MenuItem MenuEffectCutting;
    private MenuItem MenuEffectCuttingNone;
    private MenuItem MenuEffectCuttingDown;
    private MenuItem MenuEffectCuttingUp;
    private MenuItem MenuEffectStem;
    /// <summary>
    /// Only the menu offers Auto. The stem toolbar section has just Up and Down.
    /// </summary>
    private MenuItem MenuEffectStemAuto;
    private MenuItem MenuEffectStemUp;
    private MenuItem MenuEffectStemDown;
    private MenuItem MenuEffectLetRing;
    /// <summary>
    /// The toolbar has a single LetRing button with its own handler (OnToolbarLetRingClick) in
    /// place of these three entries.
    /// </summary>
    private MenuItem MenuEffectLetRingNone;
    private MenuItem MenuEffectLetRingWithinMeasure;
    private MenuItem MenuEffectLetRingAcrossMeasures;
    private MenuItem MenuEffectPalmMute;
    private MenuItem MenuEffectFermata;
    /// <summary>
    /// Likewise, the toolbar's fermata button calls OnToolbarFermataClick instead of one of these
    /// five handlers.
    /// </summary>
    private MenuItem MenuEffectFermataNone;
    private MenuItem MenuEffectFermataNormal;
    private MenuItem MenuEffectFermataShort;
    private MenuItem MenuEffectFermataLong;
    private MenuItem MenuEffectFermataVeryLong;
    private MenuItem MenuEffectGolpe;
    private MenuItem MenuEffectGolpeFinger;
    private MenuItem MenuEffectGolpeThumb;
    private MenuItem MenuEffectCejilla;
    private MenuItem MenuEffectCrescendo;
    private MenuItem MenuEffectDecrescendo;

    // 再生
    private MenuItem MenuPlaybackToggle;
    /// <summary>
    /// Both sound font items send their name as the Tag to OnSelectSoundFont.
    /// </summary>
    private MenuItem MenuSoundFontFluidR3;
    private MenuItem MenuSoundFontJN;
    private MenuItem MenuPlaybackVelocity;

    // ヘルプ
    private MenuItem MenuHelpReadMe;
    private MenuItem MenuHelpAbout;
    private MenuItem MenuHelpOpenAppDataFolder;

    // ツールバー
    private Button EffectToolbarToggleButton;
    /// <summary>
    /// This replaces the button's text Content, so the button starts with an empty glyph in the
    /// Segoe MDL2 Assets font. Its ToolTip keeps the position hint text.
    /// </summary>
    private TextBlock EffectToolbarToggleIcon;
    /// <summary>
    /// The only file button kept in a field. The New, Open and Save buttons are not kept.
    /// </summary>
    private Button ToolbarFileCloseButton;
    private Button ToolbarVoiceAllButton;
    /// <summary>
    /// Each voice button's Content is replaced by one of these borders, and the ToolTip set by
    /// AddToolbarButton remains.
    /// </summary>
    private Border ToolbarVoiceAllBorder;
    private Button ToolbarVoiceBassButton;
    private Border ToolbarVoiceBassBorder;
    private Button ToolbarVoiceMelodyButton;
    private Border ToolbarVoiceMelodyBorder;
    private Button ToolbarVoiceOtherButton;
    private Border ToolbarVoiceOtherBorder;
    private Button LyricModeToggleButton;

    // ステータスバー
    private TextBlock DurationText;
    /// <summary>
    /// Given a left margin of 24 so that it stands apart from DurationText in the status WrapPanel.
    /// </summary>
    private TextBlock StatusText;

    // ドキュメント領域
    private Grid DocumentArea;
    /// <summary>
    /// This sits in column 0 or 2 of DocumentArea, both sized Auto, as the toolbar position says.
    /// The score scroll and EmptyHint share column 1, which takes the remaining width.
    /// </summary>
    private ScrollViewer EffectToolbarScroll;
    /// <summary>
    /// The sections are kept in fields, except the marker section, which is a local variable and
    /// cannot be reached after construction.
    /// </summary>
    private WrapPanel ToolbarSectionDuration;
    /// <summary>
    /// Starts with the label of the first entry in _toolbarTupletKinds as its Content, while its
    /// ToolTip is the triplet text.
    /// </summary>
    private Button ToolbarTupletButton;
    private WrapPanel ToolbarSectionConnect;
    private WrapPanel ToolbarSectionNoteEffect;
    private WrapPanel ToolbarSectionBeatEffect;
    private Button ToolbarLetRingButton;
    private Button ToolbarCrescendoButton;
    private Button ToolbarDecrescendoButton;
    private Button ToolbarDynamicsButton;
    /// <summary>
    /// Replaces the dynamics button's text Content and starts with no text.
    /// </summary>
    private TextBlock ToolbarDynamicsGlyph;
    private Button ToolbarFermataButton;
    private WrapPanel ToolbarSectionStem;
    private Button StemUpButton;
    private Button StemDownButton;
    /// <summary>
    /// The toolbar marker buttons have no Tag, so they call toolbar-specific handlers instead of
    /// the menu's Tag-based ones.
    /// </summary>
    private Button ToolbarMarkerVoltaButton;
    private Button ToolbarMarkerJumpButton;
    private Button ToolbarMarkerToCodaButton;
    /// <summary>
    /// Uses the SectionMark key and handler.
    /// </summary>
    private Button ToolbarSegnoButton;
    private Button ChordSymbolToolbarButton;
    private WrapPanel ToolbarSectionLeftFinger;
    private WrapPanel ToolbarSectionRightFinger;
    /// <summary>
    /// The horizontal scroll bar is set to Auto. The vertical one keeps the ScrollViewer default.
    /// </summary>
    private ScrollViewer ScoreScroll;
    private Border ScoreHost;
    /// <summary>
    /// Added after ScoreScroll in the same cell, so it is drawn on top of the score area.
    /// </summary>
    private TextBlock EmptyHint;
#nullable restore

    /// <summary>
    /// 画面レイアウトを構築し、各コントロールにイベントを接続する
    /// </summary>
    private void InitializeComponent()
    {
        Width = WindowStateConstants.InitialWindowWidth;
        Height = WindowStateConstants.InitialWindowHeight;
        AllowDrop = true;
        DragEnter += OnWindowDragEnter;
        DragOver += OnWindowDragEnter;
        Drop += OnWindowDrop;

        var root = new DockPanel();

        AppTitleBar = new TitleBar();
        DockPanel.SetDock(AppTitleBar, Dock.Top);
        root.Children.Add(AppTitleBar);

        // メニュー
        var menu = new Menu();
        DockPanel.SetDock(menu, Dock.Top);
        root.Children.Add(menu);

        var fileMenu = AddMenuItem(menu, "Menu.File");
        MenuFileNew = AddMenuItem(fileMenu, "Menu.File.New", OnFileNew);
        MenuFileOpen = AddMenuItem(fileMenu, "Menu.File.Open", OnFileOpen);
        MenuFileGpImport = AddMenuItem(fileMenu, "Menu.File.GpImport", OnFileGpImport);
        MenuFileMusicXmlImport = AddMenuItem(fileMenu, "Menu.File.MusicXmlImport", OnFileMusicXmlImport);
        MenuFileSave = AddMenuItem(fileMenu, "Menu.File.Save", OnFileSave);
        MenuFileSaveAs = AddMenuItem(fileMenu, "Menu.File.SaveAs", OnFileSaveAs);
        MenuFileClose = AddMenuItem(fileMenu, "Menu.File.Close", OnFileClose);
        MenuFilePdfExport = AddMenuItem(fileMenu, "Menu.File.PdfExport", OnFilePdfExport);
        MenuScoreProperties = AddMenuItem(fileMenu, "Menu.File.ScoreProperties", OnScoreProperties);
        MenuSettings = AddMenuItem(fileMenu, "Menu.File.Settings", OnOpenSettings);
        MenuStylesheetImport = AddMenuItem(fileMenu, "Menu.File.StylesheetImport", OnStylesheetImport);
        MenuStylesheetExport = AddMenuItem(fileMenu, "Menu.File.StylesheetExport", OnStylesheetExport);
        MenuKeyboardShortcuts = AddMenuItem(fileMenu, "Menu.File.KeyboardShortcuts", OnOpenKeyboardShortcuts);
        MenuFileAssociation = AddMenuItem(fileMenu, "Menu.File.FileAssociation", OnOpenFileAssociation);
        MenuFileExit = AddMenuItem(fileMenu, "Menu.File.Exit", OnFileExit);

        MenuEdit = AddMenuItem(menu, "Menu.Edit");
        MenuEditUndo = AddMenuItem(MenuEdit, "Menu.Edit.Undo", OnEditUndo);
        MenuEditRedo = AddMenuItem(MenuEdit, "Menu.Edit.Redo", OnEditRedo);
        MenuEditCut = AddMenuItem(MenuEdit, "Menu.Edit.Cut", OnEditCut);
        MenuEditCopy = AddMenuItem(MenuEdit, "Menu.Edit.Copy", OnEditCopy);
        MenuEditPaste = AddMenuItem(MenuEdit, "Menu.Edit.Paste", OnEditPaste);
        MenuEditPasteInsert = AddMenuItem(MenuEdit, "Menu.Edit.PasteInsert", OnEditPasteInsert);

        MenuView = AddMenuItem(menu, "Menu.View");
        MenuView.SubmenuOpened += OnViewMenuOpened;
        MenuViewZoom = AddMenuItem(MenuView, "Menu.View.Zoom");
        MenuZoomIn = AddMenuItem(MenuViewZoom, "Menu.View.Zoom.In", OnZoomIn);
        MenuZoomOut = AddMenuItem(MenuViewZoom, "Menu.View.Zoom.Out", OnZoomOut);
        MenuFitWindowWidth = AddMenuItem(MenuViewZoom, "Menu.View.Zoom.FitWindowWidth", OnFitWindowWidth);
        MenuZoomFitPage = AddMenuItem(MenuViewZoom, "Menu.View.Zoom.FitPage", OnFitPage);
        foreach (var zoom in new[] { 0.5, 0.75, 1.0, 1.25, 1.5, 2.0 })
        {
            AddMenuItem(MenuViewZoom, null, OnZoomPreset, zoom.ToString(CultureInfo.InvariantCulture), $"{zoom * 100}%");
        }
        MenuViewNextPage = AddMenuItem(MenuView, "Menu.View.NextPage", OnNextPage);
        MenuViewPrevPage = AddMenuItem(MenuView, "Menu.View.PrevPage", OnPrevPage);
        MenuViewHeaderShow = AddMenuItem(MenuView, "Menu.File.HeaderShow");
        MenuShowTitle = AddMenuItem(MenuViewHeaderShow, "Menu.File.HeaderShow.Title", OnToggleShowTitle);
        MenuShowTempo = AddMenuItem(MenuViewHeaderShow, "Menu.File.HeaderShow.Tempo", OnToggleShowTempo);
        MenuShowTuning = AddMenuItem(MenuViewHeaderShow, "Menu.File.HeaderShow.Tuning", OnToggleShowTuning);
        MenuShowCapo = AddMenuItem(MenuViewHeaderShow, "Menu.File.HeaderShow.Capo", OnToggleShowCapo);
        MenuShowKey = AddMenuItem(MenuViewHeaderShow, "Menu.File.HeaderShow.Key", OnToggleShowKey);
        MenuEditVoice = AddMenuItem(MenuView, "Menu.Note.Voice");
        MenuVoiceBass = AddMenuItem(MenuEditVoice, "Voice.Bass", OnVoiceSelect, "Bass");
        MenuVoiceMelody = AddMenuItem(MenuEditVoice, "Voice.Melody", OnVoiceSelect, "Melody");
        MenuVoiceOther = AddMenuItem(MenuEditVoice, "Voice.Other", OnVoiceSelect, "Other");
        MenuVoiceAll = AddMenuItem(MenuEditVoice, "Voice.All", OnVoiceSelectAll);
        MenuLyricMode = AddMenuItem(MenuView, "Menu.File.LyricMode", OnToggleLyricMode);
        MenuViewHideRests = AddMenuItem(MenuView, "Menu.Insert.HideRests");
        MenuHideOtherRests = AddMenuItem(MenuViewHideRests, "Menu.Insert.HideRests.Other", OnToggleHideOtherRests);
        MenuHideBassRests = AddMenuItem(MenuViewHideRests, "Menu.Insert.HideRests.Bass", OnToggleHideBassRests);
        MenuHideMelodyRests = AddMenuItem(MenuViewHideRests, "Menu.Insert.HideRests.Melody", OnToggleHideMelodyRests);
        MenuClearIndividualRestHidden = AddMenuItem(MenuViewHideRests, "Menu.Insert.HideRests.ClearIndividual", OnClearIndividualRestHidden);
        MenuViewShowDynamics = AddMenuItem(MenuView, "Menu.View.ShowDynamics", OnToggleShowDynamics);
        MenuViewFixMeasuresPerSystem = AddMenuItem(MenuView, "Menu.View.FixMeasuresPerSystem");
        MenuViewFixMeasuresPerSystem.ToolTip = Strings.Get("Menu.View.FixMeasuresPerSystem.Tooltip");
        AddMenuItem(MenuViewFixMeasuresPerSystem, "Menu.View.FixMeasuresPerSystem.N4", OnFixMeasuresPerSystemAll4);
        AddMenuItem(MenuViewFixMeasuresPerSystem, "Menu.View.FixMeasuresPerSystem.N3", OnFixMeasuresPerSystemAll3);
        AddMenuItem(MenuViewFixMeasuresPerSystem, "Menu.View.FixMeasuresPerSystem.N2", OnFixMeasuresPerSystemAll2);
        AddMenuItem(MenuViewFixMeasuresPerSystem, "Menu.View.FixMeasuresPerSystem.N1", OnFixMeasuresPerSystemAll1);
        MenuViewResetAllSystemLayout = AddMenuItem(MenuView, "Menu.View.ResetAllSystemLayout", OnResetAllSystemLayout);
        var languageMenu = AddMenuItem(MenuView, "Menu.View.Language");
        MenuLangJa = AddMenuItem(languageMenu, "Menu.View.Language.Ja", OnLanguageJapanese);
        MenuLangEn = AddMenuItem(languageMenu, "Menu.View.Language.En", OnLanguageEnglish);
        var themeMenu = AddMenuItem(MenuView, "Menu.View.Theme");
        MenuThemeLight = AddMenuItem(themeMenu, "Menu.View.Theme.Light", OnSelectTheme, "Light");
        MenuThemeDark = AddMenuItem(themeMenu, "Menu.View.Theme.Dark", OnSelectTheme, "Dark");

        MenuInsert = AddMenuItem(menu, "Menu.Insert");
        MenuEditInsertBlankBeat = AddMenuItem(MenuInsert, "Menu.Insert.BlankBeat", OnEditInsertBlankBeat);
        MenuToggleRest = AddMenuItem(MenuInsert, "Menu.Insert.ToggleRest", OnToggleRest);
        MenuInsertDynamics = AddMenuItem(MenuInsert, "Menu.Insert.Dynamics");
        MenuDynamicsClear = AddMenuItem(MenuInsertDynamics, "Menu.Insert.Dynamics.Clear", OnClearDynamics);
        MenuDynamicsPp = AddMenuItem(MenuInsertDynamics, "Menu.Insert.Dynamics.Pp", OnSetDynamics, "Pp");
        MenuDynamicsP = AddMenuItem(MenuInsertDynamics, "Menu.Insert.Dynamics.P", OnSetDynamics, "P");
        MenuDynamicsMp = AddMenuItem(MenuInsertDynamics, "Menu.Insert.Dynamics.Mp", OnSetDynamics, "Mp");
        MenuDynamicsMf = AddMenuItem(MenuInsertDynamics, "Menu.Insert.Dynamics.Mf", OnSetDynamics, "Mf");
        MenuDynamicsF = AddMenuItem(MenuInsertDynamics, "Menu.Insert.Dynamics.F", OnSetDynamics, "F");
        MenuDynamicsFf = AddMenuItem(MenuInsertDynamics, "Menu.Insert.Dynamics.Ff", OnSetDynamics, "Ff");
        MenuEditMeasure = AddMenuItem(MenuInsert, "Menu.Insert.Measure");
        MenuMeasureInsertAfter = AddMenuItem(MenuEditMeasure, "Menu.Insert.Measure.InsertAfter", OnMeasureInsertAfter);
        MenuMeasureInsertBefore = AddMenuItem(MenuEditMeasure, "Menu.Insert.Measure.InsertBefore", OnMeasureInsertBefore);
        MenuMeasureDelete = AddMenuItem(MenuEditMeasure, "Menu.Insert.Measure.Delete", OnMeasureDelete);
        MenuMeasureTempoChange = AddMenuItem(MenuEditMeasure, "Menu.Insert.Measure.TempoChange", OnMeasureTempoChange);
        MenuMeasureTimeSigChange = AddMenuItem(MenuEditMeasure, "Menu.Insert.Measure.TimeSigChange", OnMeasureTimeSigChange);
        MenuMeasureKeySigChange = AddMenuItem(MenuEditMeasure, "Menu.Insert.Measure.KeySigChange", OnMeasureKeySigChange);
        MenuMeasureSwingFeelChange = AddMenuItem(MenuEditMeasure, "Menu.Insert.Measure.SwingFeelChange");
        MenuMeasureSwingFeelChangeNone = AddMenuItem(MenuMeasureSwingFeelChange, "Context.SwingFeelChange.None", OnMeasureSwingFeelChange, "None");
        MenuMeasureSwingFeelChangeStraight = AddMenuItem(MenuMeasureSwingFeelChange, "Menu.Note.SwingFeel.Straight", OnMeasureSwingFeelChange, "Straight");
        MenuMeasureSwingFeelChangeTriplet = AddMenuItem(MenuMeasureSwingFeelChange, "Menu.Note.SwingFeel.Triplet", OnMeasureSwingFeelChange, "SwingTriplet");
        MenuMeasureSwingFeelChangeDotted = AddMenuItem(MenuMeasureSwingFeelChange, "Menu.Note.SwingFeel.Dotted", OnMeasureSwingFeelChange, "SwingDotted");
        MenuMeasureSwingFeelChange16Triplet = AddMenuItem(MenuMeasureSwingFeelChange, "Menu.Note.SwingFeel.SixteenthTriplet", OnMeasureSwingFeelChange, "SixteenthSwingTriplet");
        MenuMeasureSwingFeelChange16Dotted = AddMenuItem(MenuMeasureSwingFeelChange, "Menu.Note.SwingFeel.SixteenthDotted", OnMeasureSwingFeelChange, "SixteenthSwingDotted");
        MenuMeasureGrowSystem = AddMenuItem(MenuEditMeasure, "Menu.Insert.Measure.GrowSystem", OnMeasureGrowSystem);
        MenuMeasureShrinkSystem = AddMenuItem(MenuEditMeasure, "Menu.Insert.Measure.ShrinkSystem", OnMeasureShrinkSystem);
        MenuMeasureResetSystem = AddMenuItem(MenuEditMeasure, "Menu.Insert.Measure.ResetSystem", OnMeasureResetSystem);
        MenuMarkerRehearsal = AddMenuItem(MenuInsert, "Menu.Insert.Marker.Rehearsal", OnMarkerRehearsal);
        MenuMarkerSection = AddMenuItem(MenuInsert, "Menu.Insert.Marker.Section", OnMarkerSection);
        MenuMarkerRepeatStart = AddMenuItem(MenuInsert, "Menu.Insert.Marker.RepeatStart", OnMarkerRepeatStart);
        MenuMarkerRepeatEnd = AddMenuItem(MenuInsert, "Menu.Insert.Marker.RepeatEnd");
        MenuMarkerRepeatEndOff = AddMenuItem(MenuMarkerRepeatEnd, "Menu.Insert.Marker.RepeatEnd.Off", OnMarkerRepeatEnd, "0");
        MenuMarkerRepeatEndX2 = AddMenuItem(MenuMarkerRepeatEnd, "Menu.Insert.Marker.RepeatEnd.x2", OnMarkerRepeatEnd, "2");
        MenuMarkerRepeatEndX3 = AddMenuItem(MenuMarkerRepeatEnd, "Menu.Insert.Marker.RepeatEnd.x3", OnMarkerRepeatEnd, "3");
        MenuMarkerRepeatEndX4 = AddMenuItem(MenuMarkerRepeatEnd, "Menu.Insert.Marker.RepeatEnd.x4", OnMarkerRepeatEnd, "4");
        MenuMarkerRepeatEndX5 = AddMenuItem(MenuMarkerRepeatEnd, "Menu.Insert.Marker.RepeatEnd.x5", OnMarkerRepeatEnd, "5");
        MenuMarkerVolta = AddMenuItem(MenuInsert, "Menu.Insert.Marker.Volta");
        MenuMarkerVoltaNone = AddMenuItem(MenuMarkerVolta, "Menu.Insert.Marker.Volta.None", OnMarkerVolta, "0");
        MenuMarkerVolta1 = AddMenuItem(MenuMarkerVolta, null, OnMarkerVolta, "1", "1");
        MenuMarkerVolta2 = AddMenuItem(MenuMarkerVolta, null, OnMarkerVolta, "2", "2");
        MenuMarkerVolta3 = AddMenuItem(MenuMarkerVolta, null, OnMarkerVolta, "3", "3");
        MenuMarkerVolta4 = AddMenuItem(MenuMarkerVolta, null, OnMarkerVolta, "4", "4");
        MenuMarkerVolta5 = AddMenuItem(MenuMarkerVolta, null, OnMarkerVolta, "5", "5");
        MenuMarkerJump = AddMenuItem(MenuInsert, "Menu.Insert.Marker.Jump");
        MenuMarkerJumpNone = AddMenuItem(MenuMarkerJump, "Menu.Insert.Marker.Jump.None", OnMarkerJump, "None");
        MenuMarkerJumpDaCapo = AddMenuItem(MenuMarkerJump, "Menu.Insert.Marker.Jump.DaCapo", OnMarkerJump, "DaCapo");
        MenuMarkerJumpDaCapoAlFine = AddMenuItem(MenuMarkerJump, "Menu.Insert.Marker.Jump.DaCapoAlFine", OnMarkerJump, "DaCapoAlFine");
        MenuMarkerJumpDaCapoAlCoda = AddMenuItem(MenuMarkerJump, "Menu.Insert.Marker.Jump.DaCapoAlCoda", OnMarkerJump, "DaCapoAlCoda");
        MenuMarkerJumpDaCapoAlDoubleCoda = AddMenuItem(MenuMarkerJump, "Menu.Insert.Marker.Jump.DaCapoAlDoubleCoda", OnMarkerJump, "DaCapoAlDoubleCoda");
        MenuMarkerJumpDalSegno = AddMenuItem(MenuMarkerJump, "Menu.Insert.Marker.Jump.DalSegno", OnMarkerJump, "DalSegno");
        MenuMarkerJumpDalSegnoAlFine = AddMenuItem(MenuMarkerJump, "Menu.Insert.Marker.Jump.DalSegnoAlFine", OnMarkerJump, "DalSegnoAlFine");
        MenuMarkerJumpDalSegnoAlCoda = AddMenuItem(MenuMarkerJump, "Menu.Insert.Marker.Jump.DalSegnoAlCoda", OnMarkerJump, "DalSegnoAlCoda");
        MenuMarkerJumpDalSegnoAlDoubleCoda = AddMenuItem(MenuMarkerJump, "Menu.Insert.Marker.Jump.DalSegnoAlDoubleCoda", OnMarkerJump, "DalSegnoAlDoubleCoda");
        MenuMarkerJumpDalDoubleSegno = AddMenuItem(MenuMarkerJump, "Menu.Insert.Marker.Jump.DalDoubleSegno", OnMarkerJump, "DalDoubleSegno");
        MenuMarkerJumpDalDoubleSegnoAlFine = AddMenuItem(MenuMarkerJump, "Menu.Insert.Marker.Jump.DalDoubleSegnoAlFine", OnMarkerJump, "DalDoubleSegnoAlFine");
        MenuMarkerJumpDalDoubleSegnoAlCoda = AddMenuItem(MenuMarkerJump, "Menu.Insert.Marker.Jump.DalDoubleSegnoAlCoda", OnMarkerJump, "DalDoubleSegnoAlCoda");
        MenuMarkerJumpDalDoubleSegnoAlDoubleCoda = AddMenuItem(MenuMarkerJump, "Menu.Insert.Marker.Jump.DalDoubleSegnoAlDoubleCoda", OnMarkerJump, "DalDoubleSegnoAlDoubleCoda");
        MenuMarkerJumpFine = AddMenuItem(MenuMarkerJump, "Menu.Insert.Marker.Jump.Fine", OnMarkerJump, "Fine");
        MenuMarkerToCoda = AddMenuItem(MenuInsert, "Menu.Insert.Marker.ToCoda");
        MenuMarkerToCodaNone = AddMenuItem(MenuMarkerToCoda, "Menu.Insert.Marker.ToCoda.None", OnMarkerToCoda, "None");
        MenuMarkerToCodaToCoda = AddMenuItem(MenuMarkerToCoda, "Menu.Insert.Marker.ToCoda.ToCoda", OnMarkerToCoda, "ToCoda");
        MenuMarkerToCodaToDoubleCoda = AddMenuItem(MenuMarkerToCoda, "Menu.Insert.Marker.ToCoda.ToDoubleCoda", OnMarkerToCoda, "ToDoubleCoda");
        MenuMarkerSectionMark = AddMenuItem(MenuInsert, "Menu.Insert.Marker.SectionMark");
        MenuMarkerSectionMarkNone = AddMenuItem(MenuMarkerSectionMark, "Menu.Insert.Marker.SectionMark.None", OnMarkerSectionMark, "None");
        MenuMarkerSectionMarkSegno = AddMenuItem(MenuMarkerSectionMark, "Menu.Insert.Marker.SectionMark.Segno", OnMarkerSectionMark, "Segno");
        MenuMarkerSectionMarkCoda = AddMenuItem(MenuMarkerSectionMark, "Menu.Insert.Marker.SectionMark.Coda", OnMarkerSectionMark, "Coda");
        MenuMarkerSectionMarkDoubleSegno = AddMenuItem(MenuMarkerSectionMark, "Menu.Insert.Marker.SectionMark.DoubleSegno", OnMarkerSectionMark, "DoubleSegno");
        MenuMarkerSectionMarkDoubleCoda = AddMenuItem(MenuMarkerSectionMark, "Menu.Insert.Marker.SectionMark.DoubleCoda", OnMarkerSectionMark, "DoubleCoda");
        MenuInsertChordSymbol = AddMenuItem(MenuInsert, "Menu.Insert.ChordSymbol", OnEditBeatChordSymbol);

        MenuNote = AddMenuItem(menu, "Menu.Note");
        MenuEditDuration = AddMenuItem(MenuNote, "Menu.Note.Duration");
        MenuDurWhole = AddMenuItem(MenuEditDuration, "Menu.Note.Duration.Whole", OnDurationSelect, "Whole");
        MenuDurHalf = AddMenuItem(MenuEditDuration, "Menu.Note.Duration.Half", OnDurationSelect, "Half");
        MenuDurQuarter = AddMenuItem(MenuEditDuration, "Menu.Note.Duration.Quarter", OnDurationSelect, "Quarter");
        MenuDurEighth = AddMenuItem(MenuEditDuration, "Menu.Note.Duration.Eighth", OnDurationSelect, "Eighth");
        MenuDurSixteenth = AddMenuItem(MenuEditDuration, "Menu.Note.Duration.Sixteenth", OnDurationSelect, "Sixteenth");
        MenuDur32nd = AddMenuItem(MenuEditDuration, "Menu.Note.Duration.ThirtySecond", OnDurationSelect, "ThirtySecond");
        MenuDur64th = AddMenuItem(MenuEditDuration, "Menu.Note.Duration.SixtyFourth", OnDurationSelect, "SixtyFourth");
        MenuDurShorter = AddMenuItem(MenuEditDuration, "Menu.Note.Duration.Shorter", OnDurationShorter);
        MenuDurLonger = AddMenuItem(MenuEditDuration, "Menu.Note.Duration.Longer", OnDurationLonger);
        MenuTriplet = AddMenuItem(MenuNote, "Menu.Note.Duration.Triplet", OnToggleTriplet);
        MenuQuintuplet = AddMenuItem(MenuNote, "Menu.Note.Duration.Quintuplet", OnToggleQuintuplet);
        MenuSextuplet = AddMenuItem(MenuNote, "Menu.Note.Duration.Sextuplet", OnToggleSextuplet);
        MenuSeptuplet = AddMenuItem(MenuNote, "Menu.Note.Duration.Septuplet", OnToggleSeptuplet);
        MenuDots = AddMenuItem(MenuNote, "Menu.Note.Duration.Dots", OnToggleDots);
        MenuDoubleDot = AddMenuItem(MenuNote, "Menu.Note.Duration.DoubleDot", OnToggleDoubleDot);
        MenuEffectLeftFinger = AddMenuItem(MenuNote, "Menu.Note.LeftFinger");
        MenuLeftFinger1 = AddMenuItem(MenuEffectLeftFinger, null, OnSetLeftFinger, "1", "1");
        MenuLeftFinger2 = AddMenuItem(MenuEffectLeftFinger, null, OnSetLeftFinger, "2", "2");
        MenuLeftFinger3 = AddMenuItem(MenuEffectLeftFinger, null, OnSetLeftFinger, "3", "3");
        MenuLeftFinger4 = AddMenuItem(MenuEffectLeftFinger, null, OnSetLeftFinger, "4", "4");
        MenuLeftFinger5 = AddMenuItem(MenuEffectLeftFinger, null, OnSetLeftFinger, "5", "T");
        MenuLeftFingerClear = AddMenuItem(MenuEffectLeftFinger, "Menu.Note.LeftFinger.Clear", OnSetLeftFinger, "0");
        MenuLeftFingerClearAll = AddMenuItem(MenuEffectLeftFinger, "Menu.Note.LeftFinger.ClearAll", OnClearAllLeftFingers);
        MenuEffectRightFinger = AddMenuItem(MenuNote, "Menu.Note.RightFinger");
        MenuRightFingerP = AddMenuItem(MenuEffectRightFinger, null, OnSetRightFinger, "Thumb", "p");
        MenuRightFingerI = AddMenuItem(MenuEffectRightFinger, null, OnSetRightFinger, "Index", "i");
        MenuRightFingerM = AddMenuItem(MenuEffectRightFinger, null, OnSetRightFinger, "Middle", "m");
        MenuRightFingerA = AddMenuItem(MenuEffectRightFinger, null, OnSetRightFinger, "Annular", "a");
        MenuRightFingerClear = AddMenuItem(MenuEffectRightFinger, "Menu.Note.RightFinger.Clear", OnSetRightFinger, "None");
        MenuRightFingerClearAll = AddMenuItem(MenuEffectRightFinger, "Menu.Note.RightFinger.ClearAll", OnClearAllRightFingers);

        MenuEffect = AddMenuItem(menu, "Menu.Effect");
        MenuEffectTie = AddMenuItem(MenuEffect, "Menu.Effect.Tie", OnToggleTie);
        MenuEffectHammerPull = AddMenuItem(MenuEffect, "Menu.Effect.HammerPull", OnToggleHammerPull);
        MenuEffectSlur = AddMenuItem(MenuEffect, "Menu.Effect.Slur", OnToggleSlur);
        MenuEffectAccent = AddMenuItem(MenuEffect, "Menu.Effect.Accent", OnToggleAccent);
        MenuEffectStaccato = AddMenuItem(MenuEffect, "Menu.Effect.Staccato", OnToggleStaccato);
        MenuEffectNaturalHarmonic = AddMenuItem(MenuEffect, "Menu.Effect.NaturalHarmonic", OnNaturalHarmonic);
        MenuEffectArtificialHarmonic = AddMenuItem(MenuEffect, "Menu.Effect.ArtificialHarmonic", OnArtificialHarmonic);
        MenuEffectTapHarmonic = AddMenuItem(MenuEffect, "Menu.Effect.TapHarmonic", OnTapHarmonic);
        MenuEffectTap = AddMenuItem(MenuEffect, "Menu.Effect.Tap");
        MenuEffectTapNone = AddMenuItem(MenuEffectTap, "Menu.Effect.Sub.None", OnSetTapNone);
        MenuEffectTapRightHand = AddMenuItem(MenuEffectTap, "Menu.Effect.Tap.RightHand", OnSetTapRightHand);
        MenuEffectTapLeftHand = AddMenuItem(MenuEffectTap, "Menu.Effect.Tap.LeftHand", OnSetTapLeftHand);
        MenuEffectDead = AddMenuItem(MenuEffect, "Menu.Effect.Dead", OnToggleDead);
        MenuEffectGhost = AddMenuItem(MenuEffect, "Menu.Effect.Ghost", OnToggleGhost);
        MenuEffectVibrato = AddMenuItem(MenuEffect, "Menu.Effect.Vibrato", OnToggleVibrato);
        MenuEffectSlideGroup = AddMenuItem(MenuEffect, "Menu.Effect.Slide");
        MenuEffectSlideNone = AddMenuItem(MenuEffectSlideGroup, "Menu.Effect.Sub.None", OnSetSlideNone);
        MenuEffectSlideShift = AddMenuItem(MenuEffectSlideGroup, "Menu.Effect.SlideShift", OnToggleSlide);
        MenuEffectSlideLegato = AddMenuItem(MenuEffectSlideGroup, "Menu.Effect.SlideLegato", OnToggleLegatoSlide);
        MenuEffectSlideIn = AddMenuItem(MenuEffect, "Menu.Effect.SlideIn");
        MenuEffectSlideInNone = AddMenuItem(MenuEffectSlideIn, "Menu.Effect.Sub.None", OnSetSlideInNone);
        MenuEffectSlideInFromBelow = AddMenuItem(MenuEffectSlideIn, "Menu.Effect.SlideIn.FromBelow", OnSetSlideInFromBelow);
        MenuEffectSlideInFromAbove = AddMenuItem(MenuEffectSlideIn, "Menu.Effect.SlideIn.FromAbove", OnSetSlideInFromAbove);
        MenuEffectSlideOut = AddMenuItem(MenuEffect, "Menu.Effect.SlideOut");
        MenuEffectSlideOutNone = AddMenuItem(MenuEffectSlideOut, "Menu.Effect.Sub.None", OnSetSlideOutNone);
        MenuEffectSlideOutDownwards = AddMenuItem(MenuEffectSlideOut, "Menu.Effect.SlideOut.Downwards", OnSetSlideOutDownwards);
        MenuEffectSlideOutUpwards = AddMenuItem(MenuEffectSlideOut, "Menu.Effect.SlideOut.Upwards", OnSetSlideOutUpwards);
        MenuEffectTrill = AddMenuItem(MenuEffect, "Menu.Effect.Trill", OnTrill);
        MenuEffectBend = AddMenuItem(MenuEffect, "Menu.Effect.Bend");
        MenuEffectGrace = AddMenuItem(MenuEffect, "Menu.Effect.Grace", OnGraceNote);
        MenuEffectStroke = AddMenuItem(MenuEffect, "Menu.Effect.Stroke");
        MenuEffectStrokeNone = AddMenuItem(MenuEffectStroke, "Menu.Effect.Sub.None", OnSetStrokeNone);
        MenuEffectStrokeDown = AddMenuItem(MenuEffectStroke, "Menu.Effect.Sub.Down", OnToggleStrokeDown);
        MenuEffectStrokeUp = AddMenuItem(MenuEffectStroke, "Menu.Effect.Sub.Up", OnToggleStrokeUp);
        MenuEffectArpeggio = AddMenuItem(MenuEffect, "Menu.Effect.Arpeggio");
        MenuEffectArpeggioNone = AddMenuItem(MenuEffectArpeggio, "Menu.Effect.Sub.None", OnSetArpeggioNone);
        MenuEffectArpeggioDown = AddMenuItem(MenuEffectArpeggio, "Menu.Effect.Sub.Down", OnToggleArpeggioDown);
        MenuEffectArpeggioUp = AddMenuItem(MenuEffectArpeggio, "Menu.Effect.Sub.Up", OnToggleArpeggioUp);
        MenuEffectCutting = AddMenuItem(MenuEffect, "Menu.Effect.Cutting");
        MenuEffectCuttingNone = AddMenuItem(MenuEffectCutting, "Menu.Effect.Sub.None", OnSetCuttingNone);
        MenuEffectCuttingDown = AddMenuItem(MenuEffectCutting, "Menu.Effect.Sub.Down", OnToggleCuttingDown);
        MenuEffectCuttingUp = AddMenuItem(MenuEffectCutting, "Menu.Effect.Sub.Up", OnToggleCuttingUp);
        MenuEffectStem = AddMenuItem(MenuEffect, "Menu.Effect.StemDirection");
        MenuEffectStemAuto = AddMenuItem(MenuEffectStem, "Menu.Effect.StemAuto", OnSetStemAuto);
        MenuEffectStemUp = AddMenuItem(MenuEffectStem, "Menu.Effect.StemUp", OnSetStemUp);
        MenuEffectStemDown = AddMenuItem(MenuEffectStem, "Menu.Effect.StemDown", OnSetStemDown);
        MenuEffectLetRing = AddMenuItem(MenuEffect, "Menu.Effect.LetRing");
        MenuEffectLetRingNone = AddMenuItem(MenuEffectLetRing, "Menu.Effect.LetRing.None", OnSetLetRingNone);
        MenuEffectLetRingWithinMeasure = AddMenuItem(MenuEffectLetRing, "Menu.Effect.LetRing.WithinMeasure", OnSetLetRingWithinMeasure);
        MenuEffectLetRingAcrossMeasures = AddMenuItem(MenuEffectLetRing, "Menu.Effect.LetRing.AcrossMeasures", OnSetLetRingAcrossMeasures);
        MenuEffectPalmMute = AddMenuItem(MenuEffect, "Menu.Effect.PalmMute", OnTogglePalmMute);
        MenuEffectFermata = AddMenuItem(MenuEffect, "Menu.Effect.Fermata");
        MenuEffectFermataNone = AddMenuItem(MenuEffectFermata, "Menu.Effect.Fermata.None", OnSetFermataNone);
        MenuEffectFermataNormal = AddMenuItem(MenuEffectFermata, "Menu.Effect.Fermata.Normal", OnSetFermataNormal);
        MenuEffectFermataShort = AddMenuItem(MenuEffectFermata, "Menu.Effect.Fermata.Short", OnSetFermataShort);
        MenuEffectFermataLong = AddMenuItem(MenuEffectFermata, "Menu.Effect.Fermata.Long", OnSetFermataLong);
        MenuEffectFermataVeryLong = AddMenuItem(MenuEffectFermata, "Menu.Effect.Fermata.VeryLong", OnSetFermataVeryLong);
        MenuEffectGolpe = AddMenuItem(MenuEffect, "Menu.Effect.Golpe");
        MenuEffectGolpeFinger = AddMenuItem(MenuEffectGolpe, "Menu.Effect.GolpeFinger", OnGolpeFinger);
        MenuEffectGolpeThumb = AddMenuItem(MenuEffectGolpe, "Menu.Effect.GolpeThumb", OnGolpeThumb);
        MenuEffectCejilla = AddMenuItem(MenuEffect, "Menu.Effect.Cejilla", OnEditBeatCejilla);
        MenuEffectCrescendo = AddMenuItem(MenuEffect, "Menu.Effect.Crescendo", OnSetCrescendo);
        MenuEffectDecrescendo = AddMenuItem(MenuEffect, "Menu.Effect.Decrescendo", OnSetDecrescendo);

        var playbackMenu = AddMenuItem(menu, "Menu.Playback");
        MenuPlaybackToggle = AddMenuItem(playbackMenu, "Menu.Playback.Toggle", OnPlaybackToggle);
        var soundFontMenu = AddMenuItem(playbackMenu, "Menu.Playback.SoundFont");
        MenuSoundFontFluidR3 = AddMenuItem(soundFontMenu, "Menu.Playback.SoundFont.FluidR3", OnSelectSoundFont, "FluidR3");
        MenuSoundFontJN = AddMenuItem(soundFontMenu, "Menu.Playback.SoundFont.JN", OnSelectSoundFont, "JN");
        MenuPlaybackVelocity = AddMenuItem(playbackMenu, "Menu.Playback.Velocity", OnOpenVelocitySettings);

        var helpMenu = AddMenuItem(menu, "Menu.Help");
        MenuHelpReadMe = AddMenuItem(helpMenu, "Menu.Help.ReadMe", OnHelpReadMe);
        MenuHelpAbout = AddMenuItem(helpMenu, "Menu.Help.About", OnHelpAbout);
        MenuHelpOpenAppDataFolder = AddMenuItem(helpMenu, "Menu.Help.OpenAppDataFolder", OnHelpOpenAppDataFolder);

        // メインツールバー
        var toolbar = new WrapPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);

        EffectToolbarToggleButton = AddToolbarButton(toolbar, "Toolbar.Position.ToggleHint", OnToggleEffectToolbarPosition);
        EffectToolbarToggleIcon = new TextBlock { FontFamily = new FontFamily("Segoe MDL2 Assets") };
        EffectToolbarToggleButton.Content = EffectToolbarToggleIcon;

        AddToolbarButton(toolbar, "Menu.File.New", OnFileNew);
        AddToolbarButton(toolbar, "Menu.File.Open", OnFileOpen);
        AddToolbarButton(toolbar, "Menu.File.Save", OnFileSave);
        ToolbarFileCloseButton = AddToolbarButton(toolbar, "Menu.File.Close", OnFileClose);
        AddToolbarButton(toolbar, "Menu.Edit.Undo", OnEditUndo);
        AddToolbarButton(toolbar, "Menu.Edit.Redo", OnEditRedo);
        AddToolbarButton(toolbar, "Menu.Edit.Cut", OnEditCut);
        AddToolbarButton(toolbar, "Menu.Edit.Copy", OnEditCopy);
        AddToolbarButton(toolbar, "Menu.Edit.Paste", OnEditPaste);

        ToolbarVoiceAllButton = AddToolbarButton(toolbar, "Voice.All", OnVoiceSelectAll);
        ToolbarVoiceAllBorder = MakeVoiceButtonBorder("Voice.All", RenderConstants.OverlayVoiceColorAll);
        ToolbarVoiceAllButton.Content = ToolbarVoiceAllBorder;
        ToolbarVoiceBassButton = AddToolbarButton(toolbar, "Voice.Bass", OnVoiceSelect, "Bass");
        ToolbarVoiceBassBorder = MakeVoiceButtonBorder("Voice.Bass", RenderConstants.OverlayVoiceColorBass);
        ToolbarVoiceBassButton.Content = ToolbarVoiceBassBorder;
        ToolbarVoiceMelodyButton = AddToolbarButton(toolbar, "Voice.Melody", OnVoiceSelect, "Melody");
        ToolbarVoiceMelodyBorder = MakeVoiceButtonBorder("Voice.Melody", RenderConstants.OverlayVoiceColorMelody);
        ToolbarVoiceMelodyButton.Content = ToolbarVoiceMelodyBorder;
        ToolbarVoiceOtherButton = AddToolbarButton(toolbar, "Voice.Other", OnVoiceSelect, "Other");
        ToolbarVoiceOtherBorder = MakeVoiceButtonBorder("Voice.Other", RenderConstants.OverlayVoiceColorOther);
        ToolbarVoiceOtherButton.Content = ToolbarVoiceOtherBorder;

        AddToolbarButton(toolbar, "Menu.Playback.Toggle", OnPlaybackToggle);
        AddToolbarButton(toolbar, "Menu.View.Zoom.Out", OnZoomOut);
        AddToolbarButton(toolbar, "Menu.View.Zoom.FitWindowWidth", OnFitWindowWidth);
        AddToolbarButton(toolbar, "Menu.View.Zoom.FitPage", OnFitPage);
        AddToolbarButton(toolbar, "Menu.View.Zoom.In", OnZoomIn);
        AddToolbarButton(toolbar, "Menu.View.PrevPage", OnPrevPage);
        AddToolbarButton(toolbar, "Menu.View.NextPage", OnNextPage);
        LyricModeToggleButton = AddToolbarButton(toolbar, "Menu.File.LyricMode", OnToggleLyricMode);

        // ステータスバー
        var statusBar = new WrapPanel();
        DockPanel.SetDock(statusBar, Dock.Bottom);
        root.Children.Add(statusBar);
        DurationText = new TextBlock();
        statusBar.Children.Add(DurationText);
        StatusText = new TextBlock { Margin = new Thickness(24, 0, 0, 0) };
        statusBar.Children.Add(StatusText);

        // ドキュメント領域
        DocumentArea = new Grid();
        DocumentArea.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        DocumentArea.ColumnDefinitions.Add(new ColumnDefinition());
        DocumentArea.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.Children.Add(DocumentArea);

        // A side toolbar: the sections stack down, and so do their buttons.
        var effectPanel = new WrapPanel { Orientation = Orientation.Vertical };
        EffectToolbarScroll = new ScrollViewer { Content = effectPanel };
        DocumentArea.Children.Add(EffectToolbarScroll);

        ToolbarSectionDuration = new WrapPanel { Orientation = Orientation.Vertical };
        effectPanel.Children.Add(ToolbarSectionDuration);
        foreach (var duration in Enum.GetValues<DurationBase>())
        {
            AddToolbarButton(ToolbarSectionDuration, $"Menu.Note.Duration.{duration}", OnDurationSelect, duration.ToString());
        }
        ToolbarTupletButton = AddToolbarButton(ToolbarSectionDuration, "Menu.Note.Duration.Triplet", OnToolbarTupletClick, label: _toolbarTupletKinds[0].Label);
        AddToolbarButton(ToolbarSectionDuration, "Menu.Note.Duration.Dots", OnToggleDots);
        AddToolbarButton(ToolbarSectionDuration, "Menu.Note.Duration.DoubleDot", OnToggleDoubleDot);

        ToolbarSectionConnect = new WrapPanel { Orientation = Orientation.Vertical };
        effectPanel.Children.Add(ToolbarSectionConnect);
        AddToolbarButton(ToolbarSectionConnect, "Menu.Effect.Tie", OnToggleTie);
        AddToolbarButton(ToolbarSectionConnect, "Menu.Effect.Slur", OnToggleSlur);
        AddToolbarButton(ToolbarSectionConnect, "Menu.Effect.HammerPull", OnToggleHammerPull);
        AddToolbarButton(ToolbarSectionConnect, "Menu.Effect.Slide", OnSlideToolbarClick);
        AddToolbarButton(ToolbarSectionConnect, "Menu.Effect.Tap", OnTapToolbarClick);
        AddToolbarButton(ToolbarSectionConnect, "Menu.Effect.Bend", OnBendToolbarClick);
        AddToolbarButton(ToolbarSectionConnect, "Menu.Effect.Grace", OnGraceNote);

        ToolbarSectionNoteEffect = new WrapPanel { Orientation = Orientation.Vertical };
        effectPanel.Children.Add(ToolbarSectionNoteEffect);
        AddToolbarButton(ToolbarSectionNoteEffect, "Menu.Effect.Accent", OnToggleAccent);
        AddToolbarButton(ToolbarSectionNoteEffect, "Menu.Effect.Staccato", OnToggleStaccato);
        AddToolbarButton(ToolbarSectionNoteEffect, "Menu.Effect.NaturalHarmonic", OnNaturalHarmonic);
        AddToolbarButton(ToolbarSectionNoteEffect, "Menu.Effect.ArtificialHarmonic", OnArtificialHarmonic);
        AddToolbarButton(ToolbarSectionNoteEffect, "Menu.Effect.TapHarmonic", OnTapHarmonic);
        AddToolbarButton(ToolbarSectionNoteEffect, "Menu.Effect.Vibrato", OnToggleVibrato);
        AddToolbarButton(ToolbarSectionNoteEffect, "Menu.Effect.Ghost", OnToggleGhost);
        AddToolbarButton(ToolbarSectionNoteEffect, "Menu.Effect.Dead", OnToggleDead);
        AddToolbarButton(ToolbarSectionNoteEffect, "Menu.Effect.Trill", OnTrill);

        ToolbarSectionBeatEffect = new WrapPanel { Orientation = Orientation.Vertical };
        effectPanel.Children.Add(ToolbarSectionBeatEffect);
        AddToolbarButton(ToolbarSectionBeatEffect, "Menu.Effect.PalmMute", OnTogglePalmMute);
        ToolbarLetRingButton = AddToolbarButton(ToolbarSectionBeatEffect, "Menu.Effect.LetRing", OnToolbarLetRingClick);
        AddToolbarButton(ToolbarSectionBeatEffect, "Menu.Effect.Cejilla", OnEditBeatCejilla);
        AddToolbarButton(ToolbarSectionBeatEffect, "Menu.Effect.StrokeDown", OnToggleStrokeDown);
        AddToolbarButton(ToolbarSectionBeatEffect, "Menu.Effect.StrokeUp", OnToggleStrokeUp);
        AddToolbarButton(ToolbarSectionBeatEffect, "Menu.Effect.ArpeggioDown", OnToggleArpeggioDown);
        AddToolbarButton(ToolbarSectionBeatEffect, "Menu.Effect.ArpeggioUp", OnToggleArpeggioUp);
        AddToolbarButton(ToolbarSectionBeatEffect, "Menu.Effect.CuttingDown", OnToggleCuttingDown);
        AddToolbarButton(ToolbarSectionBeatEffect, "Menu.Effect.CuttingUp", OnToggleCuttingUp);
        ToolbarCrescendoButton = AddToolbarButton(ToolbarSectionBeatEffect, "Menu.Effect.Crescendo", OnSetCrescendo);
        ToolbarDecrescendoButton = AddToolbarButton(ToolbarSectionBeatEffect, "Menu.Effect.Decrescendo", OnSetDecrescendo);
        ToolbarDynamicsButton = AddToolbarButton(ToolbarSectionBeatEffect, "Toolbar.Dynamics.Tooltip", OnToolbarDynamicsClick);
        ToolbarDynamicsGlyph = new TextBlock();
        ToolbarDynamicsButton.Content = ToolbarDynamicsGlyph;
        ToolbarFermataButton = AddToolbarButton(ToolbarSectionBeatEffect, "Menu.Effect.Fermata", OnToolbarFermataClick);
        AddToolbarButton(ToolbarSectionBeatEffect, "Menu.Effect.GolpeFinger", OnGolpeFinger);
        AddToolbarButton(ToolbarSectionBeatEffect, "Menu.Effect.GolpeThumb", OnGolpeThumb);

        ToolbarSectionStem = new WrapPanel { Orientation = Orientation.Vertical };
        effectPanel.Children.Add(ToolbarSectionStem);
        StemUpButton = AddToolbarButton(ToolbarSectionStem, "Cmd.StemDirection.Up", OnSetStemUp);
        StemDownButton = AddToolbarButton(ToolbarSectionStem, "Cmd.StemDirection.Down", OnSetStemDown);

        var markerSection = new WrapPanel { Orientation = Orientation.Vertical };
        effectPanel.Children.Add(markerSection);
        AddToolbarButton(markerSection, "Menu.Insert.Marker.Rehearsal", OnMarkerRehearsal);
        AddToolbarButton(markerSection, "Menu.Insert.Marker.Section", OnMarkerSection);
        AddToolbarButton(markerSection, "Menu.Insert.Marker.RepeatStart", OnMarkerRepeatStart);
        AddToolbarButton(markerSection, "Menu.Insert.Marker.RepeatEnd", OnToolbarMarkerRepeatEnd);
        ToolbarMarkerVoltaButton = AddToolbarButton(markerSection, "Menu.Insert.Marker.Volta", OnToolbarMarkerVolta);
        ToolbarMarkerJumpButton = AddToolbarButton(markerSection, "Menu.Insert.Marker.Jump", OnToolbarMarkerJump);
        ToolbarMarkerToCodaButton = AddToolbarButton(markerSection, "Menu.Insert.Marker.ToCoda", OnToolbarMarkerToCoda);
        ToolbarSegnoButton = AddToolbarButton(markerSection, "Menu.Insert.Marker.SectionMark", OnToolbarMarkerSectionMark);
        ChordSymbolToolbarButton = AddToolbarButton(markerSection, "Menu.Insert.ChordSymbol", OnEditBeatChordSymbol);

        ToolbarSectionLeftFinger = new WrapPanel { Orientation = Orientation.Vertical };
        effectPanel.Children.Add(ToolbarSectionLeftFinger);
        AddToolbarButton(ToolbarSectionLeftFinger, "Cmd.LeftFinger.1", OnSetLeftFinger, "1", "1");
        AddToolbarButton(ToolbarSectionLeftFinger, "Cmd.LeftFinger.2", OnSetLeftFinger, "2", "2");
        AddToolbarButton(ToolbarSectionLeftFinger, "Cmd.LeftFinger.3", OnSetLeftFinger, "3", "3");
        AddToolbarButton(ToolbarSectionLeftFinger, "Cmd.LeftFinger.4", OnSetLeftFinger, "4", "4");
        AddToolbarButton(ToolbarSectionLeftFinger, "Cmd.LeftFinger.5", OnSetLeftFinger, "5", "T");
        AddToolbarButton(ToolbarSectionLeftFinger, "Cmd.LeftFinger.Clear", OnSetLeftFinger, "0");

        ToolbarSectionRightFinger = new WrapPanel { Orientation = Orientation.Vertical };
        effectPanel.Children.Add(ToolbarSectionRightFinger);
        AddToolbarButton(ToolbarSectionRightFinger, "Cmd.RightFinger.Thumb", OnSetRightFinger, "Thumb", "p");
        AddToolbarButton(ToolbarSectionRightFinger, "Cmd.RightFinger.Index", OnSetRightFinger, "Index", "i");
        AddToolbarButton(ToolbarSectionRightFinger, "Cmd.RightFinger.Middle", OnSetRightFinger, "Middle", "m");
        AddToolbarButton(ToolbarSectionRightFinger, "Cmd.RightFinger.Annular", OnSetRightFinger, "Annular", "a");
        AddToolbarButton(ToolbarSectionRightFinger, "Cmd.RightFinger.Clear", OnSetRightFinger, "None");

        // 楽譜表示
        ScoreHost = new Border();
        ScoreScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = ScoreHost,
        };
        Grid.SetColumn(ScoreScroll, 1);
        DocumentArea.Children.Add(ScoreScroll);

        EmptyHint = new TextBlock
        {
            Text = Strings.Get("Hint.Empty"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(EmptyHint, 1);
        DocumentArea.Children.Add(EmptyHint);

        Content = root;
    }

    /// <summary>
    /// Creates a menu item with the text of its Strings key and its Tag, attaches the optional
    /// click handler, and appends it to the parent. Items with no key (numbers, zoom presets) show
    /// the header given instead. The order of calls in InitializeComponent is the order items
    /// appear on screen, so reordering calls reorders the menu.
    /// </summary>
    private static MenuItem AddMenuItem(ItemsControl parent, string? key, RoutedEventHandler? click = null, string? tag = null, string? header = null)
    {
        // Without a key, the given header is used, for example "150%" for a zoom preset. A key
        // always wins over header. Items made without a tag get a null Tag.
        var item = new MenuItem { Header = key is null ? header : Strings.Get(key), Tag = tag };
        if (click != null)
        {
            // Parent items such as MenuEdit are created without a handler and only open their
            // submenu.
            item.Click += click;
        }
        // The parent is an ItemsControl, so the same call adds both top-level entries to the Menu
        // and children to a MenuItem.
        parent.Items.Add(item);
        return item;
    }

    /// <summary>
    /// Unlike AddMenuItem, a handler is required here, since every toolbar button does something
    /// when clicked. The key's text, without access-key underscores, is the ToolTip and, unless a
    /// short label is given, the Content. The button is returned so callers can keep it in a field
    /// or replace its Content; a replaced Content keeps the ToolTip.
    /// </summary>
    private static Button AddToolbarButton(Panel parent, string key, RoutedEventHandler click, string? tag = null, string? label = null)
    {
        // Underscores are removed from the text so that both the ToolTip and the Content show it
        // plainly, for example a text "_Save" becomes "Save".
        var text = Strings.Get(key).Replace("_", string.Empty);
        // The label overrides only the Content, so the ToolTip always shows the full text. For
        // example, left finger 5 shows "T" but its ToolTip is the text of Cmd.LeftFinger.5.
        var button = new Button { Content = label ?? text, ToolTip = text, Tag = tag };
        // Buttons that share a handler, such as the duration section, are told apart by their Tag,
        // just as menu items are.
        button.Click += click;
        parent.Children.Add(button);
        return button;
    }

    /// <summary>
    /// A voice button's content: its label inside a border in the voice's colour, which
    /// UpdateVoiceMenuChecks thickens for the current voice.
    /// </summary>
    private static Border MakeVoiceButtonBorder(string key, Color color) => new()
    {
        BorderBrush = new SolidColorBrush(color),
        CornerRadius = RenderConstants.ToolbarVoiceButtonCornerRadius,
        Padding = RenderConstants.ToolbarVoiceButtonContentPadding,
        Child = new TextBlock { Text = Strings.Get(key), FontSize = RenderConstants.ToolbarVoiceButtonLabelFontSize },
    };
}
