using System.Collections.Generic;
using System.Windows.Input;

namespace GuitarTabBuilder.App.Input;

/// <summary>
/// The shortcut of each command. Bindings are stored normalized, and no gesture belongs to two
/// commands.
/// </summary>
public sealed class KeyBindingTable
{
    private readonly Dictionary<CommandId, KeyBinding> _bindings = [];

    /// <summary>The command's binding, or <see cref="KeyBinding.None"/> when it has none.</summary>
    public KeyBinding Get(CommandId id) => _bindings.TryGetValue(id, out var b) ? b : KeyBinding.None;

    /// <summary>
    /// Binds the gesture to the command; <see cref="KeyBinding.None"/> clears it. A gesture that
    /// another command holds throws <see cref="DuplicateKeyBindingException"/> and changes nothing.
    /// </summary>
    public void Set(CommandId id, KeyBinding binding)
    {
        binding = binding.Normalize();
        if (!binding.IsAssigned)
        {
            _bindings.Remove(id);
            return;
        }
        foreach (var (other, existing) in _bindings)
        {
            if (other != id && existing == binding) throw new DuplicateKeyBindingException(other, binding);
        }
        _bindings[id] = binding;
    }

    /// <summary>Replaces every binding with those of <paramref name="other"/>, in place.</summary>
    public void CopyFrom(KeyBindingTable other)
    {
        if (ReferenceEquals(other, this)) return;
        _bindings.Clear();
        foreach (var (id, binding) in other._bindings) _bindings[id] = binding;
    }

    /// <summary>
    /// The command bound to the pressed key and modifiers, limited to one scope when
    /// <paramref name="scopeFilter"/> is given; null when none is.
    /// </summary>
    public CommandId? Lookup(Key key, ModifierKeys modifiers, CommandScope? scopeFilter)
    {
        var pressed = new KeyBinding(key, modifiers).Normalize();
        if (!pressed.IsAssigned) return null;
        foreach (var (id, binding) in _bindings)
        {
            if (binding == pressed && (scopeFilter is null || CommandRegistry.Get(id).Scope == scopeFilter))
                return id;
        }
        return null;
    }

    /// <summary>The menu's InputGestureText: the formatted gesture, or empty when unbound.</summary>
    public string GestureTextFor(CommandId id)
    {
        var binding = Get(id);
        return binding.IsAssigned ? KeyGestureFormatter.Format(binding) : "";
    }
}
