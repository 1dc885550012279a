namespace GuitarTabBuilder.App.Input;

/// <summary>
/// Scope tag attached to a <see cref="CommandId"/> that determines when the command fires.
/// </summary>
public enum CommandScope
{
    /// <summary>The command fires regardless of where keyboard focus sits.</summary>
    Global = 0,

    /// <summary>The command fires only while editing.</summary>
    Editing,
}
