// Stand-in for the WPF-UI package (Wpf.Ui): only the members the App uses.
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

/// <summary>The App's main window base: a plain Window here.</summary>
public class FluentWindow : Window
{
}

/// <summary>The strip above the menu; the window's own caption stays in use here.</summary>
public class TitleBar : Control
{
}

/// <summary>A button that opens <see cref="NavigateUri"/> with the shell when clicked.</summary>
public class HyperlinkButton : Button
{
    public string? NavigateUri { get; set; }

    protected override void OnClick()
    {
        base.OnClick();
        if (!string.IsNullOrEmpty(NavigateUri))
            Process.Start(new ProcessStartInfo(NavigateUri) { UseShellExecute = true });
    }
}

public enum WindowBackdropType
{
    Mica,
}
