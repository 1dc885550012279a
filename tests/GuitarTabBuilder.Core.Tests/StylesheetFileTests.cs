/*
 * Round-trips stylesheets through files, both a chosen path and the per-user default, and compares
 * them by their JSON form.
 */
using System.Text.Json;
using GuitarTabBuilder.Core.Style;

namespace GuitarTabBuilder.Core.Tests;

public class StylesheetFileTests
{
    /// <summary>
    /// Comparing JSON checks every serialized value without needing value equality on Stylesheet.
    /// </summary>
    private static string Json(Stylesheet s) => JsonSerializer.Serialize(s);

    private static Stylesheet Changed()
    {
        // Each call builds a new instance, so the expected and loaded values never share an
        // object.
        var s = new Stylesheet { StaffSpaceMm = 1.75, MeasuresPerSystem = 5, VerticalJustify = false };
        s.FontSizes.AboveStaff.ChordName.Family = "Arial";
        s.FontSizes.Tab.GraceFretScale = 0.5;
        return s;
    }

    [Fact]
    public void Save_then_Load_gives_the_same_values()
    {
        using var dir = new Build.TempDir();
        var path = dir.File("mine" + StylesheetFile.Extension);
        StylesheetFile.Save(Changed(), path);

        Assert.Equal(Json(Changed()), Json(StylesheetFile.Load(path)));
    }

    [Fact]
    public void User_default_is_built_in_until_one_is_saved()
    {
        // LocalApplicationData follows XDG_DATA_HOME on Linux, so the real profile is never touched.
        var saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        using var dir = new Build.TempDir();
        // Points the data home at the temp directory before the first load, so the built-in
        // default is returned until the save below.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir.Path);
        try
        {
            Assert.Equal(Json(new Stylesheet()), Json(StylesheetFile.LoadUserDefaultOrBuiltIn()));
            StylesheetFile.SaveAsUserDefault(Changed());
            Assert.Equal(Json(Changed()), Json(StylesheetFile.LoadUserDefaultOrBuiltIn()));
        }
        finally
        {
            // Restores the earlier value; if there was none, setting null removes the variable
            // again.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
        }
    }
}
