using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using GuitarTabBuilder.App.AppState;
using GuitarTabBuilder.App.Dialogs;
using GuitarTabBuilder.App.Documents;
using GuitarTabBuilder.App.Editing;
using GuitarTabBuilder.App.Export;
using GuitarTabBuilder.App.Playback;
using GuitarTabBuilder.App.Rendering;
using GuitarTabBuilder.App.Input;
using GuitarTabBuilder.App.Localization;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Playback;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace GuitarTabBuilder.App;
public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    const string IconChevronLeft  = "\uE76B";
    const string IconChevronRight = "\uE76C";
    const string IconHidden       = "\uE711";
    const string ReadMeUrl        = "https://tabbuilder-docs.example/software/GuitarTabBuilder_ReadMe.html";
    ScoreDocument? _document;
    NoteEditor? _editor;
    readonly ScoreView _scoreView = new();
    readonly Grid _scoreOverlayHost = new();
    readonly System.Windows.Controls.TextBox _lyricEditTextBox = new()
    {
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        VerticalAlignment   = System.Windows.VerticalAlignment.Top,
        Visibility          = System.Windows.Visibility.Collapsed,
        FontFamily          = FontResources.TextFont,
        FontSize            = 12.0,
        Padding             = new System.Windows.Thickness(RenderConstants.LyricEditTextBoxPaddingHorizontal, 0, RenderConstants.LyricEditTextBoxPaddingHorizontal, 0),
        BorderThickness     = new System.Windows.Thickness(RenderConstants.LyricEditTextBoxBorderThickness),
        Background          = System.Windows.Media.Brushes.Transparent,
        SelectionBrush      = System.Windows.Media.Brushes.Transparent,
    };
    double _zoom = 1.0;
    bool _dragging;
    (int mIdx, int slotIdx, int sIdx) _dragAnchor;
    System.Windows.Point  _dragStartPoint;

    // Transient status message (used to report URL copy success and the like
    // in the status bar with lower priority than tip hints). While a
    // transient message is on screen, the status bar reflects it; once it
    // expires, the hint is restored.
    string?          _transientStatusText;
    DispatcherTimer? _transientStatusTimer;

    // Spring animation towards scroll target.
    double _scrollAnimTargetY;
    DispatcherTimer? _scrollAnimTimer;

    // Simple playback.
    PlaybackEngine? _playback;
    MidiSequence?  _currentSequence;
    Voice?         _playbackOriginalVoice;
    /// <summary>
    /// Set while playing all voices, where the edited voice follows playback and
    /// _playbackOriginalVoice holds the one to return to.
    /// </summary>
    bool           _playbackVoiceFollowMode;  // true while playing all voices (All)

    // When programmatically resetting CursorPath just to keep highlight,
    // suppress the transform on CursorChanged in OnPlaybackStateChanged.
    bool _suppressCursorChangedRender;

    // Playback playhead overlay and tracking.
    readonly PlaybackOverlay _playheadOverlay = new();
    PlaybackPositionMap? _positionMap;
    bool _playheadTracking;
    readonly Stopwatch _playheadClock = new();
    double _displayTimeMs;
    double _lastFrameClockMs;

    // Currently applied display modes (OFF for lyric; on the document side).
    AppState.AppTheme _currentTheme;
    AppState.EffectToolbarPosition _currentEffectToolbarPosition;
    SoundFontKind _currentSoundFont;

    // Whether fit to width immediately after application startup should be executed
    // in the OnScoreScrollSizeChanged (ActualWidth is not determined at this time).
    bool _initialFitPending = true;

    // When ON, automatically re-fits to window scroll area on resize.
    // Turned OFF on manual zoom in/out.
    bool _fitWindowMode = true;

    // Exclusive file lock.
    System.Threading.Mutex? _fileLock;

    SettingsDialog? _activeSettingsDialog;

    VelocitySettingsDialog? _activeVelocitySettingsDialog;

    DispatcherTimer? _velocityRestartTimer;

    /// <summary>
    /// -1 means no measure's lyric is being edited.
    /// </summary>
    int _lyricEditMeasureIdx = -1;

    public MainWindow()
    {
        InitializeComponent();
        ConfigureToolbarSegnoButton();
        PopulateBendMenuItems(MenuEffectBend);

        // Order sets z-order: the score at the bottom, the lyric text box above it, and the
        // playhead overlay on top of both.
        _scoreOverlayHost.Children.Add(_scoreView);
        _scoreOverlayHost.Children.Add(_lyricEditTextBox);
        _scoreOverlayHost.Children.Add(_playheadOverlay);
        ScoreHost.Child = _scoreOverlayHost;

        // Lyric edit text box events.
        _lyricEditTextBox.PreviewKeyDown              += OnLyricEditKeyDown;
        _lyricEditTextBox.LostFocus                   += OnLyricEditLostFocus;
        _lyricEditTextBox.GotKeyboardFocus            += OnLyricEditGotKeyboardFocus;
        _lyricEditTextBox.PreviewMouseDoubleClick     += OnLyricEditPreviewMouseDoubleClick;
        // Block text box auto-scroll, App manages scroll by ScrollViewer.
        _lyricEditTextBox.RequestBringIntoView         += (_, ev) => ev.Handled = true;

        _scoreView.MouseLeftButtonDown   += OnScoreMouseDown;
        _scoreView.MouseMove             += OnScoreMouseMove;
        _scoreView.MouseLeftButtonUp     += OnScoreMouseUp;
        _scoreView.MouseRightButtonDown  += OnScoreRightMouseDown;

        ApplyZoom();
        Strings.LanguageChanged += OnLanguageChanged;
        UpdateLanguageMenuChecks();
        // Set shortcut key text in menu (display only, no InputGestures because they would conflict with App-level handling).
        WireMenuGestures();
        // Menu gesture text is rewired whenever key bindings change so the menu keeps showing the
        // current shortcuts.
        KeyBindingService.Changed += WireMenuGestures;
        ApplyDocument(null);

        // Restore window geometry (Left/Top/Width/Height/IsMaximized).
        // Partially offscreen coordinates (e.g., disconnected from monitor) are left to OS default behavior.
        var geom = WindowStateStore.Load();
        if (geom is not null)
        {
            // Manual startup location is needed or WPF would ignore the restored Left and Top.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left   = geom.Left;
            Top    = geom.Top;
            Width  = geom.Width;
            Height = geom.Height;
            // Maximizing after setting the bounds keeps them as the restore size for when the user
            // un-maximizes.
            if (geom.IsMaximized) WindowState = WindowState.Maximized;
        }

        // Automatically re-fits to window width when window is resized (only when Fit mode is ON).
        // At application startup (ActualWidth == 0), skip. SizeChanged also
        // fires when Maximized is applied later, so re-running at that timing will reflect correct width.
        ScoreScroll.SizeChanged += OnScoreScrollSizeChanged;

        // Save the current window state and display mode on close.
        Closing += (_, _) =>
        {
            SaveCurrentWindowState();
            // Saves the modes currently applied, not the ones read at startup, so a fallback such
            // as the sound font substitution above is what gets persisted.
            AppPreferencesStore.Save(new AppPreferences(_currentTheme, _currentSoundFont, _currentEffectToolbarPosition));
        };

        // Restore display mode from previous session.
        var prefs = AppPreferencesStore.Load();
        ApplyTheme(prefs.Theme);
        var restoredSoundFont = prefs.SoundFont;
        // A saved JN sound font choice is only honoured if its file is still found; otherwise
        // playback falls back to FluidR3 and the user is told once the window has loaded.
        if (restoredSoundFont == SoundFontKind.AcousticGuitarsJN
            && SoundFontAssets.FindJnSoundFontPath() == null)
        {
            restoredSoundFont = SoundFontKind.FluidR3;
            // Deferred to Loaded because the status bar is not yet shown while the constructor
            // runs.
            Loaded += (_, _) => ShowTransientStatus(Strings.Get("Playback.SoundFont.JnMissing"));
        }
        ApplySoundFont(restoredSoundFont);
        ApplyEffectToolbarPosition(prefs.EffectToolbarPosition);
    }

    void ConfigureToolbarSegnoButton()
    {
        var geometry = TextHelpers
            .Make(Smufl.Segno, FontResources.Bravura, RenderConstants.ToolbarSegnoGlyphFontSize, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip)
            .BuildGeometry(new Point(0, 0));
        // Glyph geometry can be unavailable, for example if the font lacks it; the button then
        // keeps its XAML content.
        if (geometry is null) return;

        var bounds = geometry.Bounds;
        if (bounds.IsEmpty) return;

        var translated = geometry.Clone();
        // Shifting by the bounds origin removes the font's side bearing and baseline offset so the
        // glyph centres within the button.
        translated.Transform = new TranslateTransform(-bounds.X, -bounds.Y);

        var glyph = new System.Windows.Shapes.Path
        {
            Data = translated,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment   = System.Windows.VerticalAlignment.Center,
        };
        // Fill follows the enclosing Button's Foreground so the glyph tracks theme and
        // hover/disabled colours like text content would.
        glyph.SetBinding(Shape.FillProperty, new System.Windows.Data.Binding("Foreground")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(System.Windows.Controls.Button),
            },
        });
        ToolbarSegnoButton.Content = glyph;
    }

    void OnScoreScrollSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // SizeChanged can fire before layout has given the scroll viewer a width; fitting against
        // zero would compute a useless zoom.
        if (ScoreScroll.ActualWidth <= 0) return;
        // Fit to width the first time after launch (ensures correct fit matching Maximized width).
        if (_initialFitPending)
        {
            // Cleared before fitting so that the fit's own layout pass, which may raise
            // SizeChanged again, does not re-enter the first-launch branch.
            _initialFitPending = false;
            Diagnostics.Log.Write(
                $"InitialFit: ScoreScroll.ActualWidth={ScoreScroll.ActualWidth:F1} pageWidth={PageMetrics.PageWidth:F1}");
            FitToWindowWidth();
            return;
        }
        // Thereafter, only while Fit(Window) mode is ON.
        if (_fitWindowMode) FitToWindowWidth();
    }

    void SaveCurrentWindowState()
    {
        // When maximized, Left/Top/Width/Height describe the maximized frame, so RestoreBounds is
        // saved instead; this lets the next session restore the normal size and then maximize on
        // top of it.
        var geom = WindowState == WindowState.Maximized
            ? new WindowGeometry(RestoreBounds.Left, RestoreBounds.Top,
                                 RestoreBounds.Width, RestoreBounds.Height, IsMaximized: true)
            : new WindowGeometry(Left, Top, Width, Height, IsMaximized: false);
        WindowStateStore.Save(geom);
    }

    /// <summary>Generate a mutex name per file path from a hash of the full path.</summary>
    static string ComputeFileLockMutexName(string filePath)
    {
        // Full path plus lower-casing makes relative and differently-cased spellings of one file
        // map to the same mutex name, so two windows on the same file contend for one lock.
        string abs = System.IO.Path.GetFullPath(filePath).ToLowerInvariant();
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(abs));
        // Only the first 16 hash bytes are used, giving 32 hex characters; the "Global\" prefix
        // puts the mutex in the machine-wide namespace rather than the per-session one.
        return "Global\\GuitarTabBuilder_" + Convert.ToHexString(hash, 0, 16);
    }

    /// <summary>Takes the file's mutex; null when another instance already holds the file.</summary>
    System.Threading.Mutex? TryCreateFileLock(string path)
    {
        var mutex = new System.Threading.Mutex(true, ComputeFileLockMutexName(path), out bool createdNew);
        if (createdNew) return mutex;
        mutex.Dispose();
        return null;
    }

    /// <summary>Releases and frees the lock of the open file, if any.</summary>
    void ReleaseFileLock()
    {
        if (_fileLock is null) return;
        _fileLock.ReleaseMutex();
        _fileLock.Dispose();
        _fileLock = null;
    }
}
