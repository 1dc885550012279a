using System.Windows;
using Wpf.Ui.Controls;
using Border = System.Windows.Controls.Border;
using Button = System.Windows.Controls.Button;
using Dock = System.Windows.Controls.Dock;
using DockPanel = System.Windows.Controls.DockPanel;
using Grid = System.Windows.Controls.Grid;
using ItemsControl = System.Windows.Controls.ItemsControl;
using Menu = System.Windows.Controls.Menu;
using MenuItem = System.Windows.Controls.MenuItem;
using Panel = System.Windows.Controls.Panel;
using RowDefinition = System.Windows.Controls.RowDefinition;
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
    /// <summary>
    /// Every field below is assigned only in InitializeComponent, which builds the whole layout in
    /// code. Nothing here sets a menu Header or button text, so these fields are the only way to
    /// reach the controls afterwards.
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
    /// Only the Zoom parent is kept in a field. The six preset items added under it are not, and
    /// all of them share OnZoomPreset.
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
    private MenuItem MenuEditVoice;
    /// <summary>
    /// Bass, melody and other all route to OnVoiceSelect. Only the "all" item goes to
    /// OnVoiceSelectAll.
    /// </summary>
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
    /// The four children that fix 4, 3, 2 or 1 measures per system are created without fields. Only
    /// this parent item is reachable.
    /// </summary>
    private MenuItem MenuViewFixMeasuresPerSystem;
    private MenuItem MenuViewResetAllSystemLayout;
    /// <summary>
    /// Both language items have their own handler, while the two theme items below share
    /// OnSelectTheme.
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
    /// All six dynamics levels go to OnSetDynamics. Clearing has its own handler, OnClearDynamics.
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
    /// Off and x2 through x5 all go to OnMarkerRepeatEnd, so that handler must map each item to its
    /// repeat count.
    /// </summary>
    private MenuItem MenuMarkerRepeatEndOff;
    private MenuItem MenuMarkerRepeatEndX2;
    private MenuItem MenuMarkerRepeatEndX3;
    private MenuItem MenuMarkerRepeatEndX4;
    private MenuItem MenuMarkerRepeatEndX5;
    private MenuItem MenuMarkerVolta;
    /// <summary>
    /// None and volta 1 through 5 share OnMarkerVolta.
    /// </summary>
    private MenuItem MenuMarkerVoltaNone;
    private MenuItem MenuMarkerVolta1;
    private MenuItem MenuMarkerVolta2;
    private MenuItem MenuMarkerVolta3;
    private MenuItem MenuMarkerVolta4;
    private MenuItem MenuMarkerVolta5;
    private MenuItem MenuMarkerJump;
    /// <summary>
    /// Every jump item, Fine included, shares OnMarkerJump.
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
    private MenuItem MenuInsertChordSymbol;

    // 音符
    private MenuItem MenuNote;
    private MenuItem MenuEditDuration;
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
    /// Fingers 1 to 5 and single clear all share OnSetLeftFinger. Clearing all is separate, via
    /// OnClearAllLeftFingers.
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
    /// P, I, M, A and single clear share OnSetRightFinger. Clearing all is separate.
    /// </summary>
    private MenuItem MenuRightFingerP;
    private MenuItem MenuRightFingerI;
    private MenuItem MenuRightFingerM;
    private MenuItem MenuRightFingerA;
    private MenuItem MenuRightFingerClear;
    private MenuItem MenuRightFingerClearAll;

    // 奏法
    private MenuItem MenuEffect;
    private MenuItem MenuEffectTie;
    private MenuItem MenuEffectHammerPull;
    private MenuItem MenuEffectSlur;
    private MenuItem MenuEffectAccent;
    private MenuItem MenuEffectStaccato;
    private MenuItem MenuEffectNaturalHarmonic;
    private MenuItem MenuEffectArtificialHarmonic;
    private MenuItem MenuEffectTapHarmonic;
    private MenuItem MenuEffectTap;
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
    /// <summary>
    /// Bend is created as a parent with no handler, and nothing is added under it here.
    /// </summary>
    private MenuItem MenuEffectBend;
    private MenuItem MenuEffectGrace;
    private MenuItem MenuEffectStroke;
    private MenuItem MenuEffectStrokeNone;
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
    private MenuItem MenuEffectStemAuto;
    private MenuItem MenuEffectStemUp;
    private MenuItem MenuEffectStemDown;
    private MenuItem MenuEffectLetRing;
    private MenuItem MenuEffectLetRingNone;
    private MenuItem MenuEffectLetRingWithinMeasure;
    private MenuItem MenuEffectLetRingAcrossMeasures;
    private MenuItem MenuEffectPalmMute;
    private MenuItem MenuEffectFermata;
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
    /// The two sound font items share OnSelectSoundFont.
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
    /// This icon is the Content of EffectToolbarToggleButton. It is kept separately so the icon can
    /// change without rebuilding the button.
    /// </summary>
    private TextBlock EffectToolbarToggleIcon;
    private Button ToolbarFileCloseButton;
    private Button ToolbarVoiceAllButton;
    /// <summary>
    /// Each voice button's Content is the Border kept in the field just below the button. These
    /// Borders are held separately from their buttons for that reason.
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
    private TextBlock StatusText;

    // ドキュメント領域
    private Grid DocumentArea;
    /// <summary>
    /// This is row 0 of DocumentArea, sized Auto. The score scroll and EmptyHint share row 1, which
    /// takes the remaining height.
    /// </summary>
    private ScrollViewer EffectToolbarScroll;
    /// <summary>
    /// Holds seven duration buttons that share OnDurationSelect, followed by tuplet, dot and
    /// double-dot buttons.
    /// </summary>
    private WrapPanel ToolbarSectionDuration;
    private Button ToolbarTupletButton;
    private WrapPanel ToolbarSectionConnect;
    private WrapPanel ToolbarSectionNoteEffect;
    private WrapPanel ToolbarSectionBeatEffect;
    private Button ToolbarLetRingButton;
    private Button ToolbarCrescendoButton;
    private Button ToolbarDecrescendoButton;
    private Button ToolbarDynamicsButton;
    /// <summary>
    /// This glyph is the Content of ToolbarDynamicsButton.
    /// </summary>
    private TextBlock ToolbarDynamicsGlyph;
    private Button ToolbarFermataButton;
    private WrapPanel ToolbarSectionStem;
    private Button StemUpButton;
    private Button StemDownButton;
    private Button ToolbarSegnoButton;
    private Button ChordSymbolToolbarButton;
    /// <summary>
    /// Holds six buttons sharing OnSetLeftFinger, matching the five fingers plus clear in the menu.
    /// </summary>
    private WrapPanel ToolbarSectionLeftFinger;
    /// <summary>
    /// Holds five buttons sharing OnSetRightFinger, matching P, I, M, A plus clear in the menu.
    /// </summary>
    private WrapPanel ToolbarSectionRightFinger;
    /// <summary>
    /// Scrolls horizontally only when needed. Vertical scrolling keeps the ScrollViewer default.
    /// </summary>
    private ScrollViewer ScoreScroll;
    private Border ScoreHost;
    /// <summary>
    /// Added after ScoreScroll in the same row, so it is drawn on top of the score area.
    /// </summary>
    private TextBlock EmptyHint;

    /// <summary>
    /// 画面レイアウトを構築し、各コントロールにイベントを接続する
    /// </summary>
    private void InitializeComponent()
    {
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

        var fileMenu = AddMenuItem(menu);
        MenuFileNew = AddMenuItem(fileMenu, OnFileNew);
        MenuFileOpen = AddMenuItem(fileMenu, OnFileOpen);
        MenuFileGpImport = AddMenuItem(fileMenu, OnFileGpImport);
        MenuFileMusicXmlImport = AddMenuItem(fileMenu, OnFileMusicXmlImport);
        MenuFileSave = AddMenuItem(fileMenu, OnFileSave);
        MenuFileSaveAs = AddMenuItem(fileMenu, OnFileSaveAs);
        MenuFileClose = AddMenuItem(fileMenu, OnFileClose);
        MenuFilePdfExport = AddMenuItem(fileMenu, OnFilePdfExport);
        MenuScoreProperties = AddMenuItem(fileMenu, OnScoreProperties);
        MenuSettings = AddMenuItem(fileMenu, OnOpenSettings);
        MenuStylesheetImport = AddMenuItem(fileMenu, OnStylesheetImport);
        MenuStylesheetExport = AddMenuItem(fileMenu, OnStylesheetExport);
        MenuKeyboardShortcuts = AddMenuItem(fileMenu, OnOpenKeyboardShortcuts);
        MenuFileAssociation = AddMenuItem(fileMenu, OnOpenFileAssociation);
        MenuFileExit = AddMenuItem(fileMenu, OnFileExit);

        MenuEdit = AddMenuItem(menu);
        MenuEditUndo = AddMenuItem(MenuEdit, OnEditUndo);
        MenuEditRedo = AddMenuItem(MenuEdit, OnEditRedo);
        MenuEditCut = AddMenuItem(MenuEdit, OnEditCut);
        MenuEditCopy = AddMenuItem(MenuEdit, OnEditCopy);
        MenuEditPaste = AddMenuItem(MenuEdit, OnEditPaste);
        MenuEditPasteInsert = AddMenuItem(MenuEdit, OnEditPasteInsert);

        MenuView = AddMenuItem(menu);
        MenuView.SubmenuOpened += OnViewMenuOpened;
        MenuViewZoom = AddMenuItem(MenuView);
        MenuZoomIn = AddMenuItem(MenuViewZoom, OnZoomIn);
        MenuZoomOut = AddMenuItem(MenuViewZoom, OnZoomOut);
        MenuFitWindowWidth = AddMenuItem(MenuViewZoom, OnFitWindowWidth);
        MenuZoomFitPage = AddMenuItem(MenuViewZoom, OnFitPage);
        for (int i = 0; i < 6; i++)
        {
            AddMenuItem(MenuViewZoom, OnZoomPreset);
        }
        MenuViewNextPage = AddMenuItem(MenuView, OnNextPage);
        MenuViewPrevPage = AddMenuItem(MenuView, OnPrevPage);
        MenuViewHeaderShow = AddMenuItem(MenuView);
        MenuShowTitle = AddMenuItem(MenuViewHeaderShow, OnToggleShowTitle);
        MenuShowTempo = AddMenuItem(MenuViewHeaderShow, OnToggleShowTempo);
        MenuShowTuning = AddMenuItem(MenuViewHeaderShow, OnToggleShowTuning);
        MenuShowCapo = AddMenuItem(MenuViewHeaderShow, OnToggleShowCapo);
        MenuShowKey = AddMenuItem(MenuViewHeaderShow, OnToggleShowKey);
        MenuEditVoice = AddMenuItem(MenuView);
        MenuVoiceBass = AddMenuItem(MenuEditVoice, OnVoiceSelect);
        MenuVoiceMelody = AddMenuItem(MenuEditVoice, OnVoiceSelect);
        MenuVoiceOther = AddMenuItem(MenuEditVoice, OnVoiceSelect);
        MenuVoiceAll = AddMenuItem(MenuEditVoice, OnVoiceSelectAll);
        MenuLyricMode = AddMenuItem(MenuView, OnToggleLyricMode);
        MenuViewHideRests = AddMenuItem(MenuView);
        MenuHideOtherRests = AddMenuItem(MenuViewHideRests, OnToggleHideOtherRests);
        MenuHideBassRests = AddMenuItem(MenuViewHideRests, OnToggleHideBassRests);
        MenuHideMelodyRests = AddMenuItem(MenuViewHideRests, OnToggleHideMelodyRests);
        MenuClearIndividualRestHidden = AddMenuItem(MenuViewHideRests, OnClearIndividualRestHidden);
        MenuViewShowDynamics = AddMenuItem(MenuView, OnToggleShowDynamics);
        MenuViewFixMeasuresPerSystem = AddMenuItem(MenuView);
        AddMenuItem(MenuViewFixMeasuresPerSystem, OnFixMeasuresPerSystemAll4);
        AddMenuItem(MenuViewFixMeasuresPerSystem, OnFixMeasuresPerSystemAll3);
        AddMenuItem(MenuViewFixMeasuresPerSystem, OnFixMeasuresPerSystemAll2);
        AddMenuItem(MenuViewFixMeasuresPerSystem, OnFixMeasuresPerSystemAll1);
        MenuViewResetAllSystemLayout = AddMenuItem(MenuView, OnResetAllSystemLayout);
        var languageMenu = AddMenuItem(MenuView);
        MenuLangJa = AddMenuItem(languageMenu, OnLanguageJapanese);
        MenuLangEn = AddMenuItem(languageMenu, OnLanguageEnglish);
        var themeMenu = AddMenuItem(MenuView);
        MenuThemeLight = AddMenuItem(themeMenu, OnSelectTheme);
        MenuThemeDark = AddMenuItem(themeMenu, OnSelectTheme);

        MenuInsert = AddMenuItem(menu);
        MenuEditInsertBlankBeat = AddMenuItem(MenuInsert, OnEditInsertBlankBeat);
        MenuToggleRest = AddMenuItem(MenuInsert, OnToggleRest);
        MenuInsertDynamics = AddMenuItem(MenuInsert);
        MenuDynamicsClear = AddMenuItem(MenuInsertDynamics, OnClearDynamics);
        MenuDynamicsPp = AddMenuItem(MenuInsertDynamics, OnSetDynamics);
        MenuDynamicsP = AddMenuItem(MenuInsertDynamics, OnSetDynamics);
        MenuDynamicsMp = AddMenuItem(MenuInsertDynamics, OnSetDynamics);
        MenuDynamicsMf = AddMenuItem(MenuInsertDynamics, OnSetDynamics);
        MenuDynamicsF = AddMenuItem(MenuInsertDynamics, OnSetDynamics);
        MenuDynamicsFf = AddMenuItem(MenuInsertDynamics, OnSetDynamics);
        MenuEditMeasure = AddMenuItem(MenuInsert);
        MenuMeasureInsertAfter = AddMenuItem(MenuEditMeasure, OnMeasureInsertAfter);
        MenuMeasureInsertBefore = AddMenuItem(MenuEditMeasure, OnMeasureInsertBefore);
        MenuMeasureDelete = AddMenuItem(MenuEditMeasure, OnMeasureDelete);
        MenuMeasureTempoChange = AddMenuItem(MenuEditMeasure, OnMeasureTempoChange);
        MenuMeasureTimeSigChange = AddMenuItem(MenuEditMeasure, OnMeasureTimeSigChange);
        MenuMeasureKeySigChange = AddMenuItem(MenuEditMeasure, OnMeasureKeySigChange);
        MenuMeasureSwingFeelChange = AddMenuItem(MenuEditMeasure);
        MenuMeasureSwingFeelChangeNone = AddMenuItem(MenuMeasureSwingFeelChange, OnMeasureSwingFeelChange);
        MenuMeasureSwingFeelChangeStraight = AddMenuItem(MenuMeasureSwingFeelChange, OnMeasureSwingFeelChange);
        MenuMeasureSwingFeelChangeTriplet = AddMenuItem(MenuMeasureSwingFeelChange, OnMeasureSwingFeelChange);
        MenuMeasureSwingFeelChangeDotted = AddMenuItem(MenuMeasureSwingFeelChange, OnMeasureSwingFeelChange);
        MenuMeasureSwingFeelChange16Triplet = AddMenuItem(MenuMeasureSwingFeelChange, OnMeasureSwingFeelChange);
        MenuMeasureSwingFeelChange16Dotted = AddMenuItem(MenuMeasureSwingFeelChange, OnMeasureSwingFeelChange);
        MenuMeasureGrowSystem = AddMenuItem(MenuEditMeasure, OnMeasureGrowSystem);
        MenuMeasureShrinkSystem = AddMenuItem(MenuEditMeasure, OnMeasureShrinkSystem);
        MenuMeasureResetSystem = AddMenuItem(MenuEditMeasure, OnMeasureResetSystem);
        MenuMarkerRehearsal = AddMenuItem(MenuInsert, OnMarkerRehearsal);
        MenuMarkerSection = AddMenuItem(MenuInsert, OnMarkerSection);
        MenuMarkerRepeatStart = AddMenuItem(MenuInsert, OnMarkerRepeatStart);
        MenuMarkerRepeatEnd = AddMenuItem(MenuInsert);
        MenuMarkerRepeatEndOff = AddMenuItem(MenuMarkerRepeatEnd, OnMarkerRepeatEnd);
        MenuMarkerRepeatEndX2 = AddMenuItem(MenuMarkerRepeatEnd, OnMarkerRepeatEnd);
        MenuMarkerRepeatEndX3 = AddMenuItem(MenuMarkerRepeatEnd, OnMarkerRepeatEnd);
        MenuMarkerRepeatEndX4 = AddMenuItem(MenuMarkerRepeatEnd, OnMarkerRepeatEnd);
        MenuMarkerRepeatEndX5 = AddMenuItem(MenuMarkerRepeatEnd, OnMarkerRepeatEnd);
        MenuMarkerVolta = AddMenuItem(MenuInsert);
        MenuMarkerVoltaNone = AddMenuItem(MenuMarkerVolta, OnMarkerVolta);
        MenuMarkerVolta1 = AddMenuItem(MenuMarkerVolta, OnMarkerVolta);
        MenuMarkerVolta2 = AddMenuItem(MenuMarkerVolta, OnMarkerVolta);
        MenuMarkerVolta3 = AddMenuItem(MenuMarkerVolta, OnMarkerVolta);
        MenuMarkerVolta4 = AddMenuItem(MenuMarkerVolta, OnMarkerVolta);
        MenuMarkerVolta5 = AddMenuItem(MenuMarkerVolta, OnMarkerVolta);
        MenuMarkerJump = AddMenuItem(MenuInsert);
        MenuMarkerJumpNone = AddMenuItem(MenuMarkerJump, OnMarkerJump);
        MenuMarkerJumpDaCapo = AddMenuItem(MenuMarkerJump, OnMarkerJump);
        MenuMarkerJumpDaCapoAlFine = AddMenuItem(MenuMarkerJump, OnMarkerJump);
        MenuMarkerJumpDaCapoAlCoda = AddMenuItem(MenuMarkerJump, OnMarkerJump);
        MenuMarkerJumpDaCapoAlDoubleCoda = AddMenuItem(MenuMarkerJump, OnMarkerJump);
        MenuMarkerJumpDalSegno = AddMenuItem(MenuMarkerJump, OnMarkerJump);
        MenuMarkerJumpDalSegnoAlFine = AddMenuItem(MenuMarkerJump, OnMarkerJump);
        MenuMarkerJumpDalSegnoAlCoda = AddMenuItem(MenuMarkerJump, OnMarkerJump);
        MenuMarkerJumpDalSegnoAlDoubleCoda = AddMenuItem(MenuMarkerJump, OnMarkerJump);
        MenuMarkerJumpDalDoubleSegno = AddMenuItem(MenuMarkerJump, OnMarkerJump);
        MenuMarkerJumpDalDoubleSegnoAlFine = AddMenuItem(MenuMarkerJump, OnMarkerJump);
        MenuMarkerJumpDalDoubleSegnoAlCoda = AddMenuItem(MenuMarkerJump, OnMarkerJump);
        MenuMarkerJumpDalDoubleSegnoAlDoubleCoda = AddMenuItem(MenuMarkerJump, OnMarkerJump);
        MenuMarkerJumpFine = AddMenuItem(MenuMarkerJump, OnMarkerJump);
        MenuMarkerToCoda = AddMenuItem(MenuInsert);
        MenuMarkerToCodaNone = AddMenuItem(MenuMarkerToCoda, OnMarkerToCoda);
        MenuMarkerToCodaToCoda = AddMenuItem(MenuMarkerToCoda, OnMarkerToCoda);
        MenuMarkerToCodaToDoubleCoda = AddMenuItem(MenuMarkerToCoda, OnMarkerToCoda);
        MenuMarkerSectionMark = AddMenuItem(MenuInsert);
        MenuMarkerSectionMarkNone = AddMenuItem(MenuMarkerSectionMark, OnMarkerSectionMark);
        MenuMarkerSectionMarkSegno = AddMenuItem(MenuMarkerSectionMark, OnMarkerSectionMark);
        MenuMarkerSectionMarkCoda = AddMenuItem(MenuMarkerSectionMark, OnMarkerSectionMark);
        MenuMarkerSectionMarkDoubleSegno = AddMenuItem(MenuMarkerSectionMark, OnMarkerSectionMark);
        MenuMarkerSectionMarkDoubleCoda = AddMenuItem(MenuMarkerSectionMark, OnMarkerSectionMark);
        MenuInsertChordSymbol = AddMenuItem(MenuInsert, OnEditBeatChordSymbol);

        MenuNote = AddMenuItem(menu);
        MenuEditDuration = AddMenuItem(MenuNote);
        MenuDurWhole = AddMenuItem(MenuEditDuration, OnDurationSelect);
        MenuDurHalf = AddMenuItem(MenuEditDuration, OnDurationSelect);
        MenuDurQuarter = AddMenuItem(MenuEditDuration, OnDurationSelect);
        MenuDurEighth = AddMenuItem(MenuEditDuration, OnDurationSelect);
        MenuDurSixteenth = AddMenuItem(MenuEditDuration, OnDurationSelect);
        MenuDur32nd = AddMenuItem(MenuEditDuration, OnDurationSelect);
        MenuDur64th = AddMenuItem(MenuEditDuration, OnDurationSelect);
        MenuDurShorter = AddMenuItem(MenuEditDuration, OnDurationShorter);
        MenuDurLonger = AddMenuItem(MenuEditDuration, OnDurationLonger);
        MenuTriplet = AddMenuItem(MenuNote, OnToggleTriplet);
        MenuQuintuplet = AddMenuItem(MenuNote, OnToggleQuintuplet);
        MenuSextuplet = AddMenuItem(MenuNote, OnToggleSextuplet);
        MenuSeptuplet = AddMenuItem(MenuNote, OnToggleSeptuplet);
        MenuDots = AddMenuItem(MenuNote, OnToggleDots);
        MenuDoubleDot = AddMenuItem(MenuNote, OnToggleDoubleDot);
        MenuEffectLeftFinger = AddMenuItem(MenuNote);
        MenuLeftFinger1 = AddMenuItem(MenuEffectLeftFinger, OnSetLeftFinger);
        MenuLeftFinger2 = AddMenuItem(MenuEffectLeftFinger, OnSetLeftFinger);
        MenuLeftFinger3 = AddMenuItem(MenuEffectLeftFinger, OnSetLeftFinger);
        MenuLeftFinger4 = AddMenuItem(MenuEffectLeftFinger, OnSetLeftFinger);
        MenuLeftFinger5 = AddMenuItem(MenuEffectLeftFinger, OnSetLeftFinger);
        MenuLeftFingerClear = AddMenuItem(MenuEffectLeftFinger, OnSetLeftFinger);
        MenuLeftFingerClearAll = AddMenuItem(MenuEffectLeftFinger, OnClearAllLeftFingers);
        MenuEffectRightFinger = AddMenuItem(MenuNote);
        MenuRightFingerP = AddMenuItem(MenuEffectRightFinger, OnSetRightFinger);
        MenuRightFingerI = AddMenuItem(MenuEffectRightFinger, OnSetRightFinger);
        MenuRightFingerM = AddMenuItem(MenuEffectRightFinger, OnSetRightFinger);
        MenuRightFingerA = AddMenuItem(MenuEffectRightFinger, OnSetRightFinger);
        MenuRightFingerClear = AddMenuItem(MenuEffectRightFinger, OnSetRightFinger);
        MenuRightFingerClearAll = AddMenuItem(MenuEffectRightFinger, OnClearAllRightFingers);

        MenuEffect = AddMenuItem(menu);
        MenuEffectTie = AddMenuItem(MenuEffect, OnToggleTie);
        MenuEffectHammerPull = AddMenuItem(MenuEffect, OnToggleHammerPull);
        MenuEffectSlur = AddMenuItem(MenuEffect, OnToggleSlur);
        MenuEffectAccent = AddMenuItem(MenuEffect, OnToggleAccent);
        MenuEffectStaccato = AddMenuItem(MenuEffect, OnToggleStaccato);
        MenuEffectNaturalHarmonic = AddMenuItem(MenuEffect, OnNaturalHarmonic);
        MenuEffectArtificialHarmonic = AddMenuItem(MenuEffect, OnArtificialHarmonic);
        MenuEffectTapHarmonic = AddMenuItem(MenuEffect, OnTapHarmonic);
        MenuEffectTap = AddMenuItem(MenuEffect);
        MenuEffectTapNone = AddMenuItem(MenuEffectTap, OnSetTapNone);
        MenuEffectTapRightHand = AddMenuItem(MenuEffectTap, OnSetTapRightHand);
        MenuEffectTapLeftHand = AddMenuItem(MenuEffectTap, OnSetTapLeftHand);
        MenuEffectDead = AddMenuItem(MenuEffect, OnToggleDead);
        MenuEffectGhost = AddMenuItem(MenuEffect, OnToggleGhost);
        MenuEffectVibrato = AddMenuItem(MenuEffect, OnToggleVibrato);
        MenuEffectSlideGroup = AddMenuItem(MenuEffect);
        MenuEffectSlideNone = AddMenuItem(MenuEffectSlideGroup, OnSetSlideNone);
        MenuEffectSlideShift = AddMenuItem(MenuEffectSlideGroup, OnToggleSlide);
        MenuEffectSlideLegato = AddMenuItem(MenuEffectSlideGroup, OnToggleLegatoSlide);
        MenuEffectSlideIn = AddMenuItem(MenuEffect);
        MenuEffectSlideInNone = AddMenuItem(MenuEffectSlideIn, OnSetSlideInNone);
        MenuEffectSlideInFromBelow = AddMenuItem(MenuEffectSlideIn, OnSetSlideInFromBelow);
        MenuEffectSlideInFromAbove = AddMenuItem(MenuEffectSlideIn, OnSetSlideInFromAbove);
        MenuEffectSlideOut = AddMenuItem(MenuEffect);
        MenuEffectSlideOutNone = AddMenuItem(MenuEffectSlideOut, OnSetSlideOutNone);
        MenuEffectSlideOutDownwards = AddMenuItem(MenuEffectSlideOut, OnSetSlideOutDownwards);
        MenuEffectSlideOutUpwards = AddMenuItem(MenuEffectSlideOut, OnSetSlideOutUpwards);
        MenuEffectTrill = AddMenuItem(MenuEffect, OnTrill);
        MenuEffectBend = AddMenuItem(MenuEffect);
        MenuEffectGrace = AddMenuItem(MenuEffect, OnGraceNote);
        MenuEffectStroke = AddMenuItem(MenuEffect);
        MenuEffectStrokeNone = AddMenuItem(MenuEffectStroke, OnSetStrokeNone);
        MenuEffectStrokeDown = AddMenuItem(MenuEffectStroke, OnToggleStrokeDown);
        MenuEffectStrokeUp = AddMenuItem(MenuEffectStroke, OnToggleStrokeUp);
        MenuEffectArpeggio = AddMenuItem(MenuEffect);
        MenuEffectArpeggioNone = AddMenuItem(MenuEffectArpeggio, OnSetArpeggioNone);
        MenuEffectArpeggioDown = AddMenuItem(MenuEffectArpeggio, OnToggleArpeggioDown);
        MenuEffectArpeggioUp = AddMenuItem(MenuEffectArpeggio, OnToggleArpeggioUp);
        MenuEffectCutting = AddMenuItem(MenuEffect);
        MenuEffectCuttingNone = AddMenuItem(MenuEffectCutting, OnSetCuttingNone);
        MenuEffectCuttingDown = AddMenuItem(MenuEffectCutting, OnToggleCuttingDown);
        MenuEffectCuttingUp = AddMenuItem(MenuEffectCutting, OnToggleCuttingUp);
        MenuEffectStem = AddMenuItem(MenuEffect);
        MenuEffectStemAuto = AddMenuItem(MenuEffectStem, OnSetStemAuto);
        MenuEffectStemUp = AddMenuItem(MenuEffectStem, OnSetStemUp);
        MenuEffectStemDown = AddMenuItem(MenuEffectStem, OnSetStemDown);
        MenuEffectLetRing = AddMenuItem(MenuEffect);
        MenuEffectLetRingNone = AddMenuItem(MenuEffectLetRing, OnSetLetRingNone);
        MenuEffectLetRingWithinMeasure = AddMenuItem(MenuEffectLetRing, OnSetLetRingWithinMeasure);
        MenuEffectLetRingAcrossMeasures = AddMenuItem(MenuEffectLetRing, OnSetLetRingAcrossMeasures);
        MenuEffectPalmMute = AddMenuItem(MenuEffect, OnTogglePalmMute);
        MenuEffectFermata = AddMenuItem(MenuEffect);
        MenuEffectFermataNone = AddMenuItem(MenuEffectFermata, OnSetFermataNone);
        MenuEffectFermataNormal = AddMenuItem(MenuEffectFermata, OnSetFermataNormal);
        MenuEffectFermataShort = AddMenuItem(MenuEffectFermata, OnSetFermataShort);
        MenuEffectFermataLong = AddMenuItem(MenuEffectFermata, OnSetFermataLong);
        MenuEffectFermataVeryLong = AddMenuItem(MenuEffectFermata, OnSetFermataVeryLong);
        MenuEffectGolpe = AddMenuItem(MenuEffect);
        MenuEffectGolpeFinger = AddMenuItem(MenuEffectGolpe, OnGolpeFinger);
        MenuEffectGolpeThumb = AddMenuItem(MenuEffectGolpe, OnGolpeThumb);
        MenuEffectCejilla = AddMenuItem(MenuEffect, OnEditBeatCejilla);
        MenuEffectCrescendo = AddMenuItem(MenuEffect, OnSetCrescendo);
        MenuEffectDecrescendo = AddMenuItem(MenuEffect, OnSetDecrescendo);

        var playbackMenu = AddMenuItem(menu);
        MenuPlaybackToggle = AddMenuItem(playbackMenu, OnPlaybackToggle);
        var soundFontMenu = AddMenuItem(playbackMenu);
        MenuSoundFontFluidR3 = AddMenuItem(soundFontMenu, OnSelectSoundFont);
        MenuSoundFontJN = AddMenuItem(soundFontMenu, OnSelectSoundFont);
        MenuPlaybackVelocity = AddMenuItem(playbackMenu, OnOpenVelocitySettings);

        var helpMenu = AddMenuItem(menu);
        MenuHelpReadMe = AddMenuItem(helpMenu, OnHelpReadMe);
        MenuHelpAbout = AddMenuItem(helpMenu, OnHelpAbout);
        MenuHelpOpenAppDataFolder = AddMenuItem(helpMenu, OnHelpOpenAppDataFolder);

        // メインツールバー
        var toolbar = new WrapPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);

        EffectToolbarToggleButton = AddToolbarButton(toolbar, OnToggleEffectToolbarPosition);
        EffectToolbarToggleIcon = new TextBlock();
        EffectToolbarToggleButton.Content = EffectToolbarToggleIcon;

        AddToolbarButton(toolbar, OnFileNew);
        AddToolbarButton(toolbar, OnFileOpen);
        AddToolbarButton(toolbar, OnFileSave);
        ToolbarFileCloseButton = AddToolbarButton(toolbar, OnFileClose);
        AddToolbarButton(toolbar, OnEditUndo);
        AddToolbarButton(toolbar, OnEditRedo);
        AddToolbarButton(toolbar, OnEditCut);
        AddToolbarButton(toolbar, OnEditCopy);
        AddToolbarButton(toolbar, OnEditPaste);

        ToolbarVoiceAllButton = AddToolbarButton(toolbar, OnVoiceSelectAll);
        ToolbarVoiceAllBorder = new Border();
        ToolbarVoiceAllButton.Content = ToolbarVoiceAllBorder;
        ToolbarVoiceBassButton = AddToolbarButton(toolbar, OnVoiceSelect);
        ToolbarVoiceBassBorder = new Border();
        ToolbarVoiceBassButton.Content = ToolbarVoiceBassBorder;
        ToolbarVoiceMelodyButton = AddToolbarButton(toolbar, OnVoiceSelect);
        ToolbarVoiceMelodyBorder = new Border();
        ToolbarVoiceMelodyButton.Content = ToolbarVoiceMelodyBorder;
        ToolbarVoiceOtherButton = AddToolbarButton(toolbar, OnVoiceSelect);
        ToolbarVoiceOtherBorder = new Border();
        ToolbarVoiceOtherButton.Content = ToolbarVoiceOtherBorder;

        AddToolbarButton(toolbar, OnPlaybackToggle);
        AddToolbarButton(toolbar, OnZoomOut);
        AddToolbarButton(toolbar, OnFitWindowWidth);
        AddToolbarButton(toolbar, OnFitPage);
        AddToolbarButton(toolbar, OnZoomIn);
        AddToolbarButton(toolbar, OnPrevPage);
        AddToolbarButton(toolbar, OnNextPage);
        LyricModeToggleButton = AddToolbarButton(toolbar, OnToggleLyricMode);

        // ステータスバー
        var statusBar = new WrapPanel();
        DockPanel.SetDock(statusBar, Dock.Bottom);
        root.Children.Add(statusBar);
        DurationText = new TextBlock();
        statusBar.Children.Add(DurationText);
        StatusText = new TextBlock();
        statusBar.Children.Add(StatusText);

        // ドキュメント領域
        DocumentArea = new Grid();
        DocumentArea.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        DocumentArea.RowDefinitions.Add(new RowDefinition());
        root.Children.Add(DocumentArea);

        var effectPanel = new WrapPanel();
        EffectToolbarScroll = new ScrollViewer { Content = effectPanel };
        Grid.SetRow(EffectToolbarScroll, 0);
        DocumentArea.Children.Add(EffectToolbarScroll);

        ToolbarSectionDuration = new WrapPanel();
        effectPanel.Children.Add(ToolbarSectionDuration);
        for (int i = 0; i < 7; i++)
        {
            AddToolbarButton(ToolbarSectionDuration, OnDurationSelect);
        }
        ToolbarTupletButton = AddToolbarButton(ToolbarSectionDuration, OnToolbarTupletClick);
        AddToolbarButton(ToolbarSectionDuration, OnToggleDots);
        AddToolbarButton(ToolbarSectionDuration, OnToggleDoubleDot);

        ToolbarSectionConnect = new WrapPanel();
        effectPanel.Children.Add(ToolbarSectionConnect);
        AddToolbarButton(ToolbarSectionConnect, OnToggleTie);
        AddToolbarButton(ToolbarSectionConnect, OnToggleSlur);
        AddToolbarButton(ToolbarSectionConnect, OnToggleHammerPull);
        AddToolbarButton(ToolbarSectionConnect, OnSlideToolbarClick);
        AddToolbarButton(ToolbarSectionConnect, OnCycleTap);
        AddToolbarButton(ToolbarSectionConnect, OnBendToolbarClick);
        AddToolbarButton(ToolbarSectionConnect, OnGraceNote);

        ToolbarSectionNoteEffect = new WrapPanel();
        effectPanel.Children.Add(ToolbarSectionNoteEffect);
        AddToolbarButton(ToolbarSectionNoteEffect, OnToggleAccent);
        AddToolbarButton(ToolbarSectionNoteEffect, OnToggleStaccato);
        AddToolbarButton(ToolbarSectionNoteEffect, OnNaturalHarmonic);
        AddToolbarButton(ToolbarSectionNoteEffect, OnArtificialHarmonic);
        AddToolbarButton(ToolbarSectionNoteEffect, OnTapHarmonic);
        AddToolbarButton(ToolbarSectionNoteEffect, OnToggleVibrato);
        AddToolbarButton(ToolbarSectionNoteEffect, OnToggleGhost);
        AddToolbarButton(ToolbarSectionNoteEffect, OnToggleDead);
        AddToolbarButton(ToolbarSectionNoteEffect, OnTrill);

        ToolbarSectionBeatEffect = new WrapPanel();
        effectPanel.Children.Add(ToolbarSectionBeatEffect);
        AddToolbarButton(ToolbarSectionBeatEffect, OnTogglePalmMute);
        ToolbarLetRingButton = AddToolbarButton(ToolbarSectionBeatEffect, OnToolbarLetRingClick);
        AddToolbarButton(ToolbarSectionBeatEffect, OnEditBeatCejilla);
        AddToolbarButton(ToolbarSectionBeatEffect, OnToggleStrokeDown);
        AddToolbarButton(ToolbarSectionBeatEffect, OnToggleStrokeUp);
        AddToolbarButton(ToolbarSectionBeatEffect, OnToggleArpeggioDown);
        AddToolbarButton(ToolbarSectionBeatEffect, OnToggleArpeggioUp);
        AddToolbarButton(ToolbarSectionBeatEffect, OnToggleCuttingDown);
        AddToolbarButton(ToolbarSectionBeatEffect, OnToggleCuttingUp);
        ToolbarCrescendoButton = AddToolbarButton(ToolbarSectionBeatEffect, OnSetCrescendo);
        ToolbarDecrescendoButton = AddToolbarButton(ToolbarSectionBeatEffect, OnSetDecrescendo);
        ToolbarDynamicsButton = AddToolbarButton(ToolbarSectionBeatEffect, OnToolbarDynamicsClick);
        ToolbarDynamicsGlyph = new TextBlock();
        ToolbarDynamicsButton.Content = ToolbarDynamicsGlyph;
        ToolbarFermataButton = AddToolbarButton(ToolbarSectionBeatEffect, OnToolbarFermataClick);
        AddToolbarButton(ToolbarSectionBeatEffect, OnGolpeFinger);
        AddToolbarButton(ToolbarSectionBeatEffect, OnGolpeThumb);

        ToolbarSectionStem = new WrapPanel();
        effectPanel.Children.Add(ToolbarSectionStem);
        StemUpButton = AddToolbarButton(ToolbarSectionStem, OnSetStemUp);
        StemDownButton = AddToolbarButton(ToolbarSectionStem, OnSetStemDown);

        var markerSection = new WrapPanel();
        effectPanel.Children.Add(markerSection);
        AddToolbarButton(markerSection, OnMarkerRehearsal);
        AddToolbarButton(markerSection, OnMarkerSection);
        AddToolbarButton(markerSection, OnMarkerRepeatStart);
        AddToolbarButton(markerSection, OnToolbarMarkerRepeatEnd);
        AddToolbarButton(markerSection, OnToolbarMarkerVolta);
        AddToolbarButton(markerSection, OnToolbarMarkerJump);
        AddToolbarButton(markerSection, OnToolbarMarkerToCoda);
        ToolbarSegnoButton = AddToolbarButton(markerSection, OnToolbarMarkerSectionMark);
        ChordSymbolToolbarButton = AddToolbarButton(markerSection, OnEditBeatChordSymbol);

        ToolbarSectionLeftFinger = new WrapPanel();
        effectPanel.Children.Add(ToolbarSectionLeftFinger);
        for (int i = 0; i < 6; i++)
        {
            AddToolbarButton(ToolbarSectionLeftFinger, OnSetLeftFinger);
        }

        ToolbarSectionRightFinger = new WrapPanel();
        effectPanel.Children.Add(ToolbarSectionRightFinger);
        for (int i = 0; i < 5; i++)
        {
            AddToolbarButton(ToolbarSectionRightFinger, OnSetRightFinger);
        }

        // 楽譜表示
        ScoreHost = new Border();
        ScoreScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = ScoreHost,
        };
        Grid.SetRow(ScoreScroll, 1);
        DocumentArea.Children.Add(ScoreScroll);

        EmptyHint = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetRow(EmptyHint, 1);
        DocumentArea.Children.Add(EmptyHint);

        Content = root;
    }

    /// <summary>
    /// Creates a menu item, attaches the optional click handler, and appends it to the parent. The
    /// order of calls in InitializeComponent is the order items appear on screen, so reordering
    /// calls reorders the menu.
    /// </summary>
    private static MenuItem AddMenuItem(ItemsControl parent, RoutedEventHandler? click = null)
    {
        var item = new MenuItem();
        // A null handler marks a submenu parent such as the dynamics, volta or fermata groups.
        // Those items only open their children and take no click of their own.
        if (click != null)
        {
            // Many items share one handler: OnVoiceSelect, OnSetDynamics, OnMarkerJump,
            // OnDurationSelect, OnSetLeftFinger, OnSelectTheme and others. Each such handler can
            // only tell items apart through the sender, so the sender must stay the item itself.
            item.Click += click;
        }
        // Items is used rather than Children because a Menu and a MenuItem are both ItemsControls.
        // This lets the same helper build the top bar and every nested level.
        parent.Items.Add(item);
        return item;
    }

    /// <summary>
    /// Unlike AddMenuItem, a handler is required here, since every toolbar button does something
    /// when clicked. The button is returned so callers can keep it in a field or replace its
    /// Content.
    /// </summary>
    private static Button AddToolbarButton(Panel parent, RoutedEventHandler click)
    {
        var button = new Button();
        // The handler is attached before the button is added to the panel. The button is therefore
        // never in the tree without a click handler.
        button.Click += click;
        parent.Children.Add(button);
        return button;
    }
}
