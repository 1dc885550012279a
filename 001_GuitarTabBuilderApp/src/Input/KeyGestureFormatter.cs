/*
 * Turns a binding into display text. It appends one prefix per set modifier flag in the fixed
 * order Ctrl, Alt, Shift, Win, then adds the key's own text, so Ctrl|Shift and Shift|Ctrl format
 * alike.
 */
using System.Text;
using System.Windows.Input;

namespace GuitarTabBuilder.App.Input;

/// <summary>Display text of a gesture, such as "Ctrl+Shift+N".</summary>
public static class KeyGestureFormatter
{
    public static string Format(KeyBinding binding)
    {
        var sb = new StringBuilder();
        if (binding.Modifiers.HasFlag(ModifierKeys.Control)) sb.Append("Ctrl+");
        if (binding.Modifiers.HasFlag(ModifierKeys.Alt)) sb.Append("Alt+");
        if (binding.Modifiers.HasFlag(ModifierKeys.Shift)) sb.Append("Shift+");
        if (binding.Modifiers.HasFlag(ModifierKeys.Windows)) sb.Append("Win+");
        sb.Append(KeyText(binding.Key));
        return sb.ToString();
    }

    private static string KeyText(Key key) => key switch
    {
        >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0))).ToString(),
        >= Key.NumPad0 and <= Key.NumPad9 => "Num" + (key - Key.NumPad0),
        Key.OemPlus => "+",
        Key.OemMinus => "-",
        Key.OemPeriod => ".",
        Key.OemComma => ",",
        Key.OemQuestion => "/",
        Key.Multiply => "*",
        Key.Return => "Enter",
        Key.Escape => "Esc",
        Key.Back => "Backspace",
        Key.Delete => "Del",
        Key.PageUp => "PgUp",
        Key.PageDown => "PgDn",
        _ => key.ToString(),
    };
}
