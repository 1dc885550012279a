using System;
namespace GuitarTabBuilder.App.Input {
    // App-level singleton holding the current key binding table. Starts from
    // the defaults, loads the saved table from disk in Initialize, and raises
    // Changed after every update so listeners can re-render.
    public static class KeyBindingService {
        public static KeyBindingTable Current { get; private set; } = KeyBindingDefaults.Build();
        public static event Action? Changed;
        public static void Initialize() {
            KeyBindingTable? loaded = KeyBindingsFile.TryLoad();
            // Copies into the existing table so references to Current stay valid. A null load
            // keeps the defaults, and Initialize neither saves nor raises Changed.
            if (loaded != null) Current.CopyFrom(loaded);
        }
        public static void SetBinding(CommandId id, KeyBinding binding) {
            Current.Set(id, binding);
            // Saving comes before Changed, so if Save throws, listeners are not notified.
            KeyBindingsFile.Save(Current);
            Changed?.Invoke();
        }
        public static void Replace(KeyBindingTable next) {
            Current.CopyFrom(next);
            KeyBindingsFile.Save(Current);
            Changed?.Invoke();
        }
        public static void ResetToDefaults() {
            Current.CopyFrom(KeyBindingDefaults.Build());
            KeyBindingsFile.Save(Current);
            Changed?.Invoke();
        }
    }
}
