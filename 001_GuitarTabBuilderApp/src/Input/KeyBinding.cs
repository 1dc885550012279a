using System.Windows.Input;

namespace GuitarTabBuilder.App.Input
{
    public readonly record struct KeyBinding(Key Key, ModifierKeys Modifiers)
    {
        public static readonly KeyBinding None = new(Key.None, ModifierKeys.None);
        
        /// <summary>
        /// Modifiers are ignored here, so a modifier-only binding counts as unassigned.
        /// </summary>
        public bool IsAssigned => Key != Key.None;

        public KeyBinding Normalize()
        {
            // Numpad operator keys collapse to their main keyboard counterparts
            // so the binding fires from either key.
            return new KeyBinding(NormalizeKey(Key), Modifiers);
        }

        /// <summary>
        /// Only these four numpad keys are remapped; any other key, Key.None included, passes
        /// through unchanged.
        /// </summary>
        public static Key NormalizeKey(Key key) => key switch
        {
            Key.Add      => Key.OemPlus,
            Key.Subtract => Key.OemMinus,
            Key.Decimal  => Key.OemPeriod,
            Key.Divide   => Key.OemQuestion,
            _ => key
        };
    }
}
