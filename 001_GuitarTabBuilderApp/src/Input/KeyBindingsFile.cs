using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using GuitarTabBuilder.App.AppState;

namespace GuitarTabBuilder.App.Input;

/// <summary>
/// Saves the shortcut table as JSON beside window-state.json: every command with its gesture, an
/// unbound one as Key "None".
/// </summary>
public static class KeyBindingsFile
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        WindowStateConstants.AppFolderName,
        "key-bindings.json");

    /// <summary>The saved table, or null when the file is missing or cannot be read.</summary>
    public static KeyBindingTable? TryLoad()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var saved = JsonSerializer.Deserialize<Dictionary<CommandId, KeyBinding>>(File.ReadAllText(FilePath), JsonOptions);
            if (saved == null) return null;
            var table = new KeyBindingTable();
            foreach (var (id, binding) in saved) table.Set(id, binding);
            return table;
        }
        catch (Exception ex)
        {
            Diagnostics.Log.Error("KeyBindingsFile.TryLoad", ex);
            return null;
        }
    }

    public static void Save(KeyBindingTable table)
    {
        var all = new Dictionary<CommandId, KeyBinding>();
        foreach (var id in Enum.GetValues<CommandId>()) all[id] = table.Get(id);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(all, JsonOptions));
    }
}
