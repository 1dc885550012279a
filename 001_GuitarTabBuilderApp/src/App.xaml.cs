/*
 * Starts the WPF application and opens a score passed on the command line. It sets up logging and
 * adds handlers that log unhandled dispatcher and AppDomain exceptions. It applies the shell
 * identity and initializes key bindings, then shows the main window. Finally it queues the first
 * matching score file to load once the window is ready.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using GuitarTabBuilder.App.Diagnostics;
using GuitarTabBuilder.App.Input;
using GuitarTabBuilder.App.Shell;

namespace GuitarTabBuilder.App;

public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        Log.Init();
        Log.Write("App.OnStartup args=[" + string.Join(" ", e.Args) + "]");
        DispatcherUnhandledException += (_, args) => Log.Error("DispatcherUnhandledException", args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex) Log.Error("AppDomain.UnhandledException", ex);
        };

        base.OnStartup(e);
        ShellIntegration.ApplyAppUserModelId();
        KeyBindingService.Initialize();

        var window = new MainWindow();
        window.Show();

        var file = FindInitialFile(e.Args);
        if (file is not null)
        {
            // 창이 표시된 뒤 로드한다.
            var path = file;
            // Loaded priority makes the load run only after the shown window has finished its
            // layout pass.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => window.LoadScoreFromPath(path, false)));
        }
    }

    /// <summary>
    /// Returns the first argument that has a .gtb extension, in any letter case, and names an
    /// existing file; blank arguments are skipped. For example, for "a.txt B.GTB", where B.GTB
    /// exists, it returns "B.GTB". If no argument matches, it returns null.
    /// </summary>
    private static string? FindInitialFile(string[] args)
    {
        foreach (var arg in args)
        {
            if (string.IsNullOrWhiteSpace(arg)) continue;
            if (!string.Equals(Path.GetExtension(arg), ".gtb", StringComparison.OrdinalIgnoreCase)) continue;
            if (File.Exists(arg)) return arg;
        }
        return null;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Write($"App.OnExit code={e.ApplicationExitCode}");
        base.OnExit(e);
    }
}
