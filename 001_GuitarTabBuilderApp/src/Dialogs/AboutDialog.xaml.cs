using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GuitarTabBuilder.App.Localization;

namespace GuitarTabBuilder.App.Dialogs;

public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        // The named elements are created here, so they must exist before the next two lines assign
        // to them.
        InitializeComponent();
        VersionText.Text = BuildVersionDisplay();
        AppIconImage.Source = LoadHighResIcon();
    }

    private static string BuildVersionDisplay()
    {
        // Source the version from AssemblyInformationalVersion. Fall back
        // to AssemblyVersion and then to a default.
        var asm = Assembly.GetExecutingAssembly();
        string? raw = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        string core;
        if (!string.IsNullOrWhiteSpace(raw))
        {
            // Strip the build-metadata suffix (e.g. "+<gitsha>"), keep just the numeric portion.
            int plus = raw.IndexOf('+');
            // "1.4.2+abc123" becomes "1.4.2". With no '+', the whole string is kept.
            core = plus >= 0 ? raw.Substring(0, plus) : raw;
        }
        else
        {
            var v = asm.GetName().Version;
            core = v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
        return Strings.Get("Dialog.About.VersionPrefix") + " " + core;
    }

    /// <summary>
    /// Picks the frame whose pixel width is closest to (and at least) the logical
    /// display size × DPI scale. Falls back to the largest available frame.
    /// </summary>
    private BitmapFrame? LoadHighResIcon()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        // The 64 matches the Image's Width and Height in the XAML. For example, a scale of 1.5
        // gives a target of 96 px. The larger axis scale is used so the icon is never upscaled.
        int targetPx = (int)System.Math.Ceiling(64.0 * System.Math.Max(dpi.DpiScaleX, dpi.DpiScaleY));

        using var stream = Application.GetResourceStream(new System.Uri("pack://application:,,,/GuitarTabBuilder.ico"))!.Stream;
        // OnLoad decodes the frames now, so they stay usable after the using statement disposes
        // the stream.
        var decoder = new IconBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        BitmapFrame? best = null;
        foreach (var frame in decoder.Frames)
        {
            // This keeps the smallest frame that still meets the target width.
            if (frame.PixelWidth >= targetPx
                && (best == null || frame.PixelWidth < best.PixelWidth))
                best = frame;
        }
        // Nothing big enough — ship the largest one we have.
        if (best == null)
        {
            // This pass runs only when every frame is narrower than the target. It returns null
            // only if the icon has no frames.
            foreach (var frame in decoder.Frames)
                if (best == null || frame.PixelWidth > best.PixelWidth)
                    best = frame;
        }
        return best;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
