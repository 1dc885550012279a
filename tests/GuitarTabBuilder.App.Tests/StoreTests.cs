/*
 * Saves and reloads the app's per-user files: preferences, window geometry and the debug log, all
 * in the GuitarTabBuilder folder under the test data home. Each load falls back to defaults or to
 * none when the file is missing, unreadable or rejected.
 */
using GuitarTabBuilder.App.AppState;
using GuitarTabBuilder.App.Diagnostics;
using GuitarTabBuilder.Core.Playback;

namespace GuitarTabBuilder.App.Tests;

/// <summary>Files under LocalApplicationData, which the tests point at a temp dir (see <see cref="Edit"/>).</summary>
public class StoreTests
{
    /// <summary>
    /// Builds the path where a store keeps the named file, so a test can corrupt or delete it
    /// directly.
    /// </summary>
    private static string AppFile(string name) => Path.Combine(Edit.DataHome, "GuitarTabBuilder", name);

    [Fact]
    public void Preferences_are_saved_then_loaded_and_a_bad_file_gives_the_defaults()
    {
        var prefs = new AppPreferences(AppTheme.Dark, SoundFontKind.AcousticGuitarsJN, EffectToolbarPosition.Hidden);

        AppPreferencesStore.Save(prefs);
        Assert.Equal(prefs, AppPreferencesStore.Load());

        var path = AppFile("app-preferences.json");
        // Both malformed JSON and a JSON null give the defaults instead of throwing.
        foreach (var text in new[] { "{ not json", "null" })
        {
            File.WriteAllText(path, text);
            Assert.Equal(AppPreferences.Default, AppPreferencesStore.Load());
        }
        // A missing file gives the defaults as well.
        File.Delete(path);
        Assert.Equal(AppPreferences.Default, AppPreferencesStore.Load());
    }

    [Fact]
    public void Window_geometry_is_saved_then_loaded_and_a_too_small_or_bad_file_gives_none()
    {
        var geometry = new WindowGeometry(10, 20, 800, 600, IsMaximized: true);

        WindowStateStore.Save(geometry);
        Assert.Equal(geometry, WindowStateStore.Load());

        // A width of 150 or a height of 199 is rejected as too small, so Load returns null and
        // does not restore a window that small.
        WindowStateStore.Save(geometry with { Width = 150 });
        Assert.Null(WindowStateStore.Load());
        WindowStateStore.Save(geometry with { Height = 199 });
        Assert.Null(WindowStateStore.Load());
        // A JSON array is the wrong shape for a geometry, so it also gives null.
        File.WriteAllText(AppFile("window-state.json"), "[1,2]");
        Assert.Null(WindowStateStore.Load());
    }

    [Fact]
    public void The_log_appends_to_its_file_in_the_app_folder()
    {
        var marker = Guid.NewGuid().ToString();

        Log.Write(marker);

        Assert.Equal(AppFile("debug.log"), Log.FilePath);
        Assert.Contains(marker, File.ReadAllText(Log.FilePath));
    }
}
