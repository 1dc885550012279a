/*
 * Checks CommandRegistry against every CommandId value: each id resolves to info carrying the same
 * Id, its label and group keys have text in Strings, and its scope follows the id's name prefix.
 */
using GuitarTabBuilder.App.Input;
using GuitarTabBuilder.App.Localization;

namespace GuitarTabBuilder.App.Tests;

public class CommandRegistryTests
{
    [Fact]
    public void Every_command_is_registered_once_with_a_label_and_a_group_that_have_text()
    {
        var ids = Enum.GetValues<CommandId>();

        foreach (var id in ids)
        {
            var info = CommandRegistry.Get(id);
            Assert.Equal(id, info.Id);
            // Strings.Get returns the key in brackets when no text exists, so inequality proves a
            // translation is present.
            Assert.NotEqual($"[{info.DisplayKey}]", Strings.Get(info.DisplayKey));
            Assert.NotEqual($"[{info.CategoryKey}]", Strings.Get(info.CategoryKey));
        }
        // Equal counts rule out an id listed twice or an extra entry.
        Assert.Equal(ids.Length, CommandRegistry.All().Count());
        Assert.Equal(6, CommandRegistry.ByCategory("Cmd.Cursor").Count());
    }

    [Fact]
    public void Commands_that_act_on_the_editor_are_editing_scoped_and_the_rest_global()
    {
        // MainWindow.TryExecuteCommand returns early for Editing commands without an editor and
        // calls _editor! for these groups, so none of them may be Global.
        foreach (var info in CommandRegistry.All())
        {
            string name = info.Id.ToString();
            bool edits = new[] { "Note", "Effect", "Insert", "Cursor" }.Any(name.StartsWith);
            Assert.True((edits ? CommandScope.Editing : CommandScope.Global) == info.Scope, name);
        }
    }
}
