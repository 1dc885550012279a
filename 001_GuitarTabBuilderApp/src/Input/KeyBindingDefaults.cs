/*
 * Builds a fresh shortcut table by passing each gesture through KeyBindingTable.Set. Set
 * normalizes the gesture and throws DuplicateKeyBindingException when another command already
 * holds the same result. Build therefore fails as a whole if two lines here normalize to one
 * gesture, so a new shortcut must differ in key or modifiers from every other line. One key may
 * serve several commands through different modifiers, as T does bare, with Shift and with Alt.
 */
using System.Windows.Input;

namespace GuitarTabBuilder.App.Input;

/// <summary>
/// The shortcuts a new installation starts with, and what "reset to defaults" restores. Plain
/// digits stay unbound: the window uses them for fret entry. Commands not listed start unbound.
/// </summary>
public static class KeyBindingDefaults
{
    public static KeyBindingTable Build()
    {
        // A new table is made on each call, so a caller that edits the result never changes what a
        // later call returns.
        var t = new KeyBindingTable();
        // Modifiers default to none, so Add(id, key) binds the bare key.
        void Add(CommandId id, Key key, ModifierKeys mods = ModifierKeys.None) => t.Set(id, new KeyBinding(key, mods));
        const ModifierKeys Ctrl = ModifierKeys.Control, Shift = ModifierKeys.Shift, Alt = ModifierKeys.Alt;

        // File
        Add(CommandId.FileNew, Key.N, Ctrl);
        Add(CommandId.FileOpen, Key.O, Ctrl);
        Add(CommandId.FileSave, Key.S, Ctrl);
        // Ctrl | Shift combines flags into a distinct gesture, so Ctrl+Shift+S and Ctrl+S above
        // coexist without a duplicate error.
        Add(CommandId.FileSaveAs, Key.S, Ctrl | Shift);
        Add(CommandId.FileClose, Key.W, Ctrl);
        Add(CommandId.FilePdfExport, Key.P, Ctrl);
        Add(CommandId.FileLyricMode, Key.L, Ctrl);
        Add(CommandId.FileExit, Key.F4, Alt);

        // Edit
        Add(CommandId.EditUndo, Key.Z, Ctrl);
        Add(CommandId.EditRedo, Key.Y, Ctrl);
        Add(CommandId.EditCut, Key.X, Ctrl);
        Add(CommandId.EditCopy, Key.C, Ctrl);
        Add(CommandId.EditPaste, Key.V, Ctrl);
        Add(CommandId.EditPasteInsert, Key.V, Ctrl | Shift);

        // View
        Add(CommandId.ViewZoomIn, Key.OemPlus, Ctrl);
        Add(CommandId.ViewZoomOut, Key.OemMinus, Ctrl);
        Add(CommandId.ViewNextPage, Key.PageDown, Ctrl);
        Add(CommandId.ViewPrevPage, Key.PageUp, Ctrl);
        // The bare PageUp and PageDown scroll, while the same keys with Ctrl on the two lines
        // above turn pages.
        Add(CommandId.ScrollUp, Key.PageUp);
        Add(CommandId.ScrollDown, Key.PageDown);
        Add(CommandId.ScrollHome, Key.Home, Ctrl);
        Add(CommandId.ScrollEnd, Key.End, Ctrl);

        // Insert
        Add(CommandId.InsertBlankBeat, Key.Insert);
        Add(CommandId.InsertToggleRest, Key.R);
        Add(CommandId.InsertMeasureAfter, Key.Insert, Ctrl);
        Add(CommandId.InsertMeasureBefore, Key.Insert, Ctrl | Shift);
        Add(CommandId.InsertMeasureDelete, Key.Delete, Ctrl);
        Add(CommandId.InsertChordSymbol, Key.K);

        // Durations and tuplets
        Add(CommandId.NoteDurationWhole, Key.D1, Ctrl);
        Add(CommandId.NoteDurationHalf, Key.D2, Ctrl);
        Add(CommandId.NoteDurationQuarter, Key.D3, Ctrl);
        Add(CommandId.NoteDurationEighth, Key.D4, Ctrl);
        Add(CommandId.NoteDurationSixteenth, Key.D5, Ctrl);
        Add(CommandId.NoteDuration32nd, Key.D6, Ctrl);
        Add(CommandId.NoteDuration64th, Key.D7, Ctrl);
        // Bare minus and plus change the duration, while Ctrl with the same keys zooms the view.
        Add(CommandId.NoteDurationShorter, Key.OemMinus);
        Add(CommandId.NoteDurationLonger, Key.OemPlus);
        Add(CommandId.NoteToggleDots, Key.OemPeriod);
        Add(CommandId.NoteToggleDoubleDot, Key.OemPeriod, Shift);
        Add(CommandId.NoteToggleTriplet, Key.D3, Ctrl | Shift);
        Add(CommandId.NoteToggleQuintuplet, Key.D5, Ctrl | Shift);
        Add(CommandId.NoteToggleSextuplet, Key.D6, Ctrl | Shift);
        Add(CommandId.NoteToggleSeptuplet, Key.D7, Ctrl | Shift);

        // Voices: F10 steps on through Bass, Melody, Other and All voices.
        Add(CommandId.NoteVoiceCycleNext, Key.F10);
        Add(CommandId.NoteVoiceCyclePrev, Key.F10, Shift);

        // Fingering
        Add(CommandId.NoteLeftFinger1, Key.D1, Alt);
        Add(CommandId.NoteLeftFinger2, Key.D2, Alt);
        Add(CommandId.NoteLeftFinger3, Key.D3, Alt);
        Add(CommandId.NoteLeftFinger4, Key.D4, Alt);
        Add(CommandId.NoteLeftFinger5, Key.D5, Alt);
        Add(CommandId.NoteLeftFingerClear, Key.D0, Alt);
        // Alt+P and Alt+I open the Playback and Insert menus, so thumb and index take T and X.
        Add(CommandId.NoteRightFingerThumb, Key.T, Alt);
        Add(CommandId.NoteRightFingerIndex, Key.X, Alt);
        Add(CommandId.NoteRightFingerMiddle, Key.M, Alt);
        Add(CommandId.NoteRightFingerAnnular, Key.A, Alt);
        Add(CommandId.NoteRightFingerClear, Key.C, Alt);

        // Effects
        Add(CommandId.EffectTie, Key.L);
        Add(CommandId.EffectHammerPull, Key.H);
        Add(CommandId.EffectSlur, Key.U);
        Add(CommandId.EffectSlide, Key.S);
        Add(CommandId.EffectSlideLegato, Key.S, Shift);
        Add(CommandId.EffectAccent, Key.A);
        Add(CommandId.EffectStaccato, Key.D);
        Add(CommandId.EffectDead, Key.X);
        Add(CommandId.EffectGhost, Key.G);
        Add(CommandId.EffectNaturalHarmonic, Key.N);
        Add(CommandId.EffectVibrato, Key.V);
        Add(CommandId.EffectTrill, Key.T, Shift);
        // T alone is tap, Shift+T is trill and Alt+T is the right-hand thumb: three separate
        // gestures on one key.
        Add(CommandId.EffectTap, Key.T);
        Add(CommandId.EffectLetRing, Key.I);
        Add(CommandId.EffectPalmMute, Key.P);
        Add(CommandId.EffectFermata, Key.F);
        Add(CommandId.EffectGrace, Key.G, Shift);
        Add(CommandId.EffectStrokeDown, Key.B);
        Add(CommandId.EffectStrokeUp, Key.B, Shift);

        // Cursor and playback
        Add(CommandId.CursorUp, Key.Up);
        Add(CommandId.CursorDown, Key.Down);
        Add(CommandId.CursorLeft, Key.Left);
        Add(CommandId.CursorRight, Key.Right);
        Add(CommandId.CursorBackspace, Key.Back);
        // Bare Delete belongs to the cursor, while Ctrl+Delete deletes the measure.
        Add(CommandId.CursorDelete, Key.Delete);
        Add(CommandId.PlaybackToggle, Key.Space);
        return t;
    }
}
