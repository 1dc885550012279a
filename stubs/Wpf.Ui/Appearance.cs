// Stand-in for the WPF-UI package (Wpf.Ui): only the members the App uses.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Light,
    Dark,
}

public static class ApplicationThemeManager
{
    /// <summary>
    /// Colours every open window of the application light or dark. The backdrop and accent have no
    /// counterpart in plain WPF and are ignored.
    /// </summary>
    public static void Apply(ApplicationTheme theme, WindowBackdropType backdrop, bool updateAccent)
    {
        bool dark = theme == ApplicationTheme.Dark;
        var background = new SolidColorBrush(dark ? Color.FromRgb(0x20, 0x20, 0x20) : Color.FromRgb(0xF3, 0xF3, 0xF3));
        var foreground = dark ? Brushes.White : Brushes.Black;
        foreach (Window window in Application.Current.Windows)
        {
            window.Background = background;
            window.Foreground = foreground;
        }
    }
}
