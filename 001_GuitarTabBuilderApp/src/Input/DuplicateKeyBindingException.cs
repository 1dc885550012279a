using System;

namespace GuitarTabBuilder.App.Input;

/// <summary>
/// Thrown by <see cref="KeyBindingTable.Set"/> when the gesture already belongs to another command.
/// </summary>
public sealed class DuplicateKeyBindingException : Exception
{
    public CommandId ConflictingCommand { get; }

    public DuplicateKeyBindingException(CommandId conflictingCommand, KeyBinding binding)
        : base($"{binding.Modifiers}+{binding.Key} is already bound to {conflictingCommand}.")
    {
        ConflictingCommand = conflictingCommand;
    }
}
