/*
 * Builds one lookup table, once, when the class is first used: every registered CommandId maps to
 * a CommandInfo record holding its scope (Global or Editing), the i18n key for its display name,
 * and the key of the settings-dialog group it belongs to. Get reads a single entry, while All and
 * ByCategory enumerate the table's values. After BuildInfo fills the table, nothing in this class
 * changes it. So a command added to CommandId but not added here has no metadata. It breaks Get
 * for that id and never shows up in All or ByCategory.
 */
using System.Collections.Generic;

namespace GuitarTabBuilder.App.Input;

/// <summary><see cref="CommandId"/> 별로 화면에 노출되는 메타데이터(메뉴 라벨 + 카테고리)와 유효 스코프를 한 곳에 모아둔다.</summary>
public static class CommandRegistry
{
    /// <summary>
    /// Record with value equality. Id repeats the dictionary key so that callers who walk All() or
    /// ByCategory() still know which command each entry describes.
    /// </summary>
    public sealed record CommandInfo(
        CommandId Id,
        CommandScope Scope,
        /// <summary>i18n 키 — Strings.Get로 풀면 표시명이 된다.</summary>
        string DisplayKey,
        /// <summary>설정 다이얼로그의 카테고리 그룹 키 (Menu.File, Menu.Edit, Menu.Insert, Menu.Note, Menu.Effect, Menu.View, Menu.Playback, Cmd.Cursor). 같은 그룹의 항목끼리 모아서 보여준다.</summary>
        string CategoryKey);

    /// <summary>
    /// A static readonly initializer, so BuildInfo runs once, on the type's first use. The
    /// Dictionary itself stays private, and callers only reach it through the three read methods
    /// below.
    /// </summary>
    private static readonly Dictionary<CommandId, CommandInfo> _info = BuildInfo();

    /// <summary>
    /// Uses the dictionary indexer, so an id that BuildInfo never registered throws
    /// KeyNotFoundException instead of returning null. Every CommandId passed here must have a
    /// matching Add line below.
    /// </summary>
    public static CommandInfo Get(CommandId id) => _info[id];

    /// <summary>
    /// Returns the dictionary's Values collection as a plain sequence. Dictionary does not promise
    /// any enumeration order, so the order of entries here is not a contract.
    /// </summary>
    public static IEnumerable<CommandInfo> All() => _info.Values;
    /// <summary>
    /// A lazy iterator: nothing is filtered until the result is enumerated, and each enumeration
    /// scans the table again. The match is an exact, case-sensitive string comparison on
    /// CategoryKey. An unknown or misspelled key yields an empty sequence rather than an error. For
    /// example, "Cmd.Cursor" yields the six cursor commands registered near the end of BuildInfo.
    /// </summary>
    public static IEnumerable<CommandInfo> ByCategory(string categoryKey)
    {
        // Linear pass over every entry, so the cost grows with the total number of registered
        // commands, not with the size of the group.
        foreach (var c in _info.Values)
            if (c.CategoryKey == categoryKey) yield return c;
    }

    /// <summary>
    /// Fills the table that backs _info. Grouping comes only from each entry's CategoryKey
    /// argument, never from the order of the Add calls or from the display key's prefix.
    /// </summary>
    private static Dictionary<CommandId, CommandInfo> BuildInfo()
    {
        var d = new Dictionary<CommandId, CommandInfo>();
        // Assigns through the indexer instead of Dictionary.Add. Registering the same id twice
        // therefore overwrites the earlier entry without any exception, and the last call wins.
        void Add(CommandId id, CommandScope scope, string displayKey, string categoryKey) =>
            d[id] = new CommandInfo(id, scope, displayKey, categoryKey);

        // The thirteen file commands are all Global, so their scope does not depend on being in
        // editing mode.
        Add(CommandId.FileNew, CommandScope.Global, "Menu.File.New", "Menu.File");
        Add(CommandId.FileOpen, CommandScope.Global, "Menu.File.Open",  "Menu.File");
        Add(CommandId.FileSave, CommandScope.Global, "Menu.File.Save",  "Menu.File");
        Add(CommandId.FileSaveAs, CommandScope.Global, "Menu.File.SaveAs","Menu.File");
        Add(CommandId.FileClose, CommandScope.Global, "Menu.File.Close", "Menu.File");
        Add(CommandId.FilePdfExport, CommandScope.Global, "Menu.File.PdfExport", "Menu.File");
        Add(CommandId.FileScoreProperties, CommandScope.Global, "Menu.File.ScoreProperties", "Menu.File");
        Add(CommandId.FileSettings, CommandScope.Global, "Menu.File.Settings", "Menu.File");
        Add(CommandId.FileStylesheetExport, CommandScope.Global, "Menu.File.StylesheetExport", "Menu.File");
        Add(CommandId.FileStylesheetImport, CommandScope.Global, "Menu.File.StylesheetImport", "Menu.File");
        Add(CommandId.FileLyricMode, CommandScope.Global, "Menu.File.LyricMode", "Menu.File");
        Add(CommandId.FileKeyboardShortcuts, CommandScope.Global, "Menu.File.KeyboardShortcuts", "Menu.File");
        Add(CommandId.FileExit, CommandScope.Global, "Menu.File.Exit", "Menu.File");

        // Undo, redo and clipboard commands are also registered as Global rather than Editing,
        // unlike the insert, note and effect commands below.
        Add(CommandId.EditUndo,   CommandScope.Global, "Menu.Edit.Undo",   "Menu.Edit");
        Add(CommandId.EditRedo,   CommandScope.Global, "Menu.Edit.Redo",   "Menu.Edit");
        Add(CommandId.EditCut,    CommandScope.Global, "Menu.Edit.Cut",    "Menu.Edit");
        Add(CommandId.EditCopy,   CommandScope.Global, "Menu.Edit.Copy",   "Menu.Edit");
        Add(CommandId.EditPaste,  CommandScope.Global, "Menu.Edit.Paste",  "Menu.Edit");
        Add(CommandId.EditPasteInsert,     CommandScope.Global, "Menu.Edit.PasteInsert", "Menu.Edit");

        // The display keys nest one level deeper under "Menu.View.Zoom", but the category stays
        // "Menu.View". A display key's prefix does not have to equal its CategoryKey.
        Add(CommandId.ViewZoomIn, CommandScope.Global, "Menu.View.Zoom.In",  "Menu.View");
        Add(CommandId.ViewZoomOut, CommandScope.Global, "Menu.View.Zoom.Out", "Menu.View");
        Add(CommandId.ViewFitWindowWidth, CommandScope.Global, "Menu.View.Zoom.FitWindowWidth", "Menu.View");
        Add(CommandId.ViewFitPage, CommandScope.Global, "Menu.View.Zoom.FitPage", "Menu.View");
        Add(CommandId.ViewNextPage, CommandScope.Global, "Menu.View.NextPage", "Menu.View");
        Add(CommandId.ViewPrevPage, CommandScope.Global, "Menu.View.PrevPage", "Menu.View");

        // 삽입은 편집 모드에서만 의미가 있다.
        Add(CommandId.InsertBlankBeat,CommandScope.Editing, "Menu.Insert.BlankBeat", "Menu.Insert");
        // Every Insert entry uses Editing scope, and so do the Note, Effect and cursor entries
        // below.
        Add(CommandId.InsertToggleRest, CommandScope.Editing, "Menu.Insert.ToggleRest", "Menu.Insert");
        Add(CommandId.InsertMeasureAfter, CommandScope.Editing, "Menu.Insert.Measure.InsertAfter", "Menu.Insert");
        Add(CommandId.InsertMeasureBefore, CommandScope.Editing, "Menu.Insert.Measure.InsertBefore", "Menu.Insert");
        Add(CommandId.InsertMeasureDelete, CommandScope.Editing, "Menu.Insert.Measure.Delete", "Menu.Insert");
        Add(CommandId.InsertMarkerRehearsal, CommandScope.Editing, "Menu.Insert.Marker.Rehearsal", "Menu.Insert");
        Add(CommandId.InsertMarkerSection, CommandScope.Editing, "Menu.Insert.Marker.Section", "Menu.Insert");
        Add(CommandId.InsertMarkerRepeatStart, CommandScope.Editing, "Menu.Insert.Marker.RepeatStart", "Menu.Insert");
        Add(CommandId.InsertMarkerRepeatEnd, CommandScope.Editing, "Menu.Insert.Marker.RepeatEnd", "Menu.Insert");
        Add(CommandId.InsertMarkerVolta, CommandScope.Editing, "Menu.Insert.Marker.Volta", "Menu.Insert");
        Add(CommandId.InsertMarkerJump, CommandScope.Editing, "Menu.Insert.Marker.Jump", "Menu.Insert");
        Add(CommandId.InsertMarkerToCoda, CommandScope.Editing, "Menu.Insert.Marker.ToCoda", "Menu.Insert");
        Add(CommandId.InsertMarkerSectionMark, CommandScope.Editing, "Menu.Insert.Marker.SectionMark", "Menu.Insert");
        // 음표 길이
        Add(CommandId.NoteDurationWhole, CommandScope.Editing, "Menu.Note.Duration.Whole", "Menu.Note");
        Add(CommandId.NoteDurationHalf, CommandScope.Editing, "Menu.Note.Duration.Half", "Menu.Note");
        Add(CommandId.NoteDurationQuarter, CommandScope.Editing, "Menu.Note.Duration.Quarter", "Menu.Note");
        Add(CommandId.NoteDurationEighth, CommandScope.Editing, "Menu.Note.Duration.Eighth", "Menu.Note");
        Add(CommandId.NoteDurationSixteenth, CommandScope.Editing, "Menu.Note.Duration.Sixteenth", "Menu.Note");
        // The key uses "ThirtySecond" where the enum member says 32nd. Display keys are free
        // strings and need not mirror enum names, but they must match entries the Strings.Get
        // lookup can resolve.
        Add(CommandId.NoteDuration32nd, CommandScope.Editing, "Menu.Note.Duration.ThirtySecond", "Menu.Note");
        Add(CommandId.NoteDuration64th, CommandScope.Editing, "Menu.Note.Duration.SixtyFourth", "Menu.Note");
        Add(CommandId.NoteDurationShorter, CommandScope.Editing, "Menu.Note.Duration.Shorter", "Menu.Note");
        Add(CommandId.NoteDurationLonger, CommandScope.Editing, "Menu.Note.Duration.Longer", "Menu.Note");
        Add(CommandId.NoteToggleTriplet, CommandScope.Editing, "Menu.Note.Duration.Triplet", "Menu.Note");
        Add(CommandId.NoteToggleQuintuplet, CommandScope.Editing, "Menu.Note.Duration.Quintuplet", "Menu.Note");
        Add(CommandId.NoteToggleSextuplet, CommandScope.Editing, "Menu.Note.Duration.Sextuplet", "Menu.Note");
        Add(CommandId.NoteToggleSeptuplet, CommandScope.Editing, "Menu.Note.Duration.Septuplet", "Menu.Note");
        Add(CommandId.NoteToggleDots, CommandScope.Editing, "Menu.Note.Duration.Dots", "Menu.Note");
        Add(CommandId.NoteToggleDoubleDot, CommandScope.Editing, "Menu.Note.Duration.DoubleDot", "Menu.Note");
        // These voice-cycling entries use a "Cmd." display key but the "Menu.Note" category, so
        // they are listed with the note-duration commands in the settings dialog.
        Add(CommandId.NoteVoiceCycleNext, CommandScope.Editing, "Cmd.Voice.CycleNext", "Menu.Note");
        Add(CommandId.NoteVoiceCyclePrev, CommandScope.Editing, "Cmd.Voice.CyclePrev", "Menu.Note");
        // LeftFinger / RightFinger.
        Add(CommandId.NoteLeftFinger1, CommandScope.Editing, "Cmd.LeftFinger.1", "Menu.Note");
        Add(CommandId.NoteLeftFinger2, CommandScope.Editing, "Cmd.LeftFinger.2", "Menu.Note");
        Add(CommandId.NoteLeftFinger3, CommandScope.Editing, "Cmd.LeftFinger.3", "Menu.Note");
        Add(CommandId.NoteLeftFinger4, CommandScope.Editing, "Cmd.LeftFinger.4", "Menu.Note");
        Add(CommandId.NoteLeftFinger5, CommandScope.Editing, "Cmd.LeftFinger.5", "Menu.Note");
        // Clear and ClearAll are separate CommandIds with separate display keys, so each can carry
        // its own binding and label.
        Add(CommandId.NoteLeftFingerClear, CommandScope.Editing, "Cmd.LeftFinger.Clear", "Menu.Note");
        Add(CommandId.NoteLeftFingerClearAll, CommandScope.Editing, "Cmd.LeftFinger.ClearAll", "Menu.Note");

        Add(CommandId.NoteRightFingerThumb, CommandScope.Editing, "Cmd.RightFinger.Thumb", "Menu.Note");
        Add(CommandId.NoteRightFingerIndex, CommandScope.Editing, "Cmd.RightFinger.Index", "Menu.Note");
        Add(CommandId.NoteRightFingerMiddle, CommandScope.Editing, "Cmd.RightFinger.Middle", "Menu.Note");
        Add(CommandId.NoteRightFingerAnnular, CommandScope.Editing, "Cmd.RightFinger.Annular", "Menu.Note");
        Add(CommandId.NoteRightFingerClear, CommandScope.Editing, "Cmd.RightFinger.Clear", "Menu.Note");
        Add(CommandId.NoteRightFingerClearAll, CommandScope.Editing, "Cmd.RightFinger.ClearAll", "Menu.Note");

        // 꾸밈음 토글 — 단일 그룹(Menu.Effect)에 묶는다.
        Add(CommandId.EffectTie, CommandScope.Editing, "Menu.Effect.Tie", "Menu.Effect");
        Add(CommandId.EffectHammerPull, CommandScope.Editing, "Menu.Effect.HammerPull", "Menu.Effect");
        Add(CommandId.EffectSlur, CommandScope.Editing, "Menu.Effect.Slur", "Menu.Effect");
        Add(CommandId.EffectAccent, CommandScope.Editing, "Menu.Effect.Accent", "Menu.Effect");
        Add(CommandId.EffectStaccato, CommandScope.Editing, "Menu.Effect.Staccato", "Menu.Effect");
        Add(CommandId.EffectNaturalHarmonic, CommandScope.Editing, "Menu.Effect.NaturalHarmonic", "Menu.Effect");
        Add(CommandId.EffectArtificialHarmonic, CommandScope.Editing, "Menu.Effect.ArtificialHarmonic", "Menu.Effect");
        Add(CommandId.EffectTapHarmonic, CommandScope.Editing, "Menu.Effect.TapHarmonic", "Menu.Effect");
        Add(CommandId.EffectVibrato, CommandScope.Editing, "Menu.Effect.Vibrato", "Menu.Effect");
        Add(CommandId.EffectSlide, CommandScope.Editing, "Menu.Effect.SlideShift", "Menu.Effect");
        Add(CommandId.EffectSlideLegato, CommandScope.Editing, "Menu.Effect.SlideLegato", "Menu.Effect");
        Add(CommandId.EffectSlideIn, CommandScope.Editing, "Menu.Effect.SlideIn", "Menu.Effect");
        Add(CommandId.EffectSlideOut, CommandScope.Editing, "Menu.Effect.SlideOut", "Menu.Effect");
        Add(CommandId.EffectTrill, CommandScope.Editing, "Menu.Effect.Trill", "Menu.Effect");
        Add(CommandId.EffectGrace, CommandScope.Editing, "Menu.Effect.Grace", "Menu.Effect");
        Add(CommandId.EffectStrokeDown, CommandScope.Editing, "Menu.Effect.StrokeDown", "Menu.Effect");
        Add(CommandId.EffectStrokeUp, CommandScope.Editing, "Menu.Effect.StrokeUp", "Menu.Effect");
        Add(CommandId.EffectArpeggioDown, CommandScope.Editing, "Menu.Effect.ArpeggioDown", "Menu.Effect");
        Add(CommandId.EffectArpeggioUp, CommandScope.Editing, "Menu.Effect.ArpeggioUp", "Menu.Effect");
        Add(CommandId.EffectCuttingDown, CommandScope.Editing, "Menu.Effect.CuttingDown", "Menu.Effect");
        Add(CommandId.EffectCuttingUp, CommandScope.Editing, "Menu.Effect.CuttingUp", "Menu.Effect");
        // The stem-direction commands take "Cmd.StemDirection" display keys but are grouped under
        // "Menu.Effect" with the other effect toggles.
        Add(CommandId.EffectStemAuto, CommandScope.Editing, "Cmd.StemDirection.Auto", "Menu.Effect");
        Add(CommandId.EffectStemUp, CommandScope.Editing, "Cmd.StemDirection.Up", "Menu.Effect");
        Add(CommandId.EffectStemDown, CommandScope.Editing, "Cmd.StemDirection.Down", "Menu.Effect");
        Add(CommandId.EffectLetRing, CommandScope.Editing, "Menu.Effect.LetRing", "Menu.Effect");
        Add(CommandId.EffectPalmMute, CommandScope.Editing, "Menu.Effect.PalmMute", "Menu.Effect");
        Add(CommandId.EffectFermata, CommandScope.Editing, "Menu.Effect.Fermata", "Menu.Effect");
        Add(CommandId.EffectGolpeFinger, CommandScope.Editing, "Menu.Effect.GolpeFinger", "Menu.Effect");
        Add(CommandId.EffectGolpeThumb, CommandScope.Editing, "Menu.Effect.GolpeThumb", "Menu.Effect");
        Add(CommandId.EffectTap, CommandScope.Editing, "Menu.Effect.Tap", "Menu.Effect");
        Add(CommandId.EffectDead, CommandScope.Editing, "Menu.Effect.Dead", "Menu.Effect");
        Add(CommandId.EffectGhost, CommandScope.Editing, "Menu.Effect.Ghost", "Menu.Effect");
        Add(CommandId.EffectCejilla, CommandScope.Editing, "Menu.Effect.Cejilla", "Menu.Effect");
        Add(CommandId.EffectCrescendo, CommandScope.Editing, "Menu.Effect.Crescendo", "Menu.Effect");
        Add(CommandId.EffectDecrescendo, CommandScope.Editing, "Menu.Effect.Decrescendo", "Menu.Effect");

        // Although it is added after the effect block, this entry's category is "Menu.Insert".
        // ByCategory("Menu.Insert") returns it together with the blank-beat, measure and marker
        // commands.
        Add(CommandId.InsertChordSymbol, CommandScope.Editing, "Menu.Insert.ChordSymbol", "Menu.Insert");

        // Cursor movement and deletion form their own "Cmd.Cursor" group and use Editing scope.
        Add(CommandId.CursorUp, CommandScope.Editing, "Cmd.Cursor.Up", "Cmd.Cursor");
        Add(CommandId.CursorDown, CommandScope.Editing, "Cmd.Cursor.Down", "Cmd.Cursor");
        Add(CommandId.CursorLeft, CommandScope.Editing, "Cmd.Cursor.Left", "Cmd.Cursor");
        Add(CommandId.CursorRight, CommandScope.Editing, "Cmd.Cursor.Right", "Cmd.Cursor");
        Add(CommandId.CursorBackspace, CommandScope.Editing, "Cmd.Cursor.Backspace", "Cmd.Cursor");
        Add(CommandId.CursorDelete, CommandScope.Editing, "Cmd.Cursor.Delete", "Cmd.Cursor");

        // Scrolling is Global while cursor movement is Editing. These four entries join
        // "Menu.View" alongside the zoom and page commands, despite their "Cmd.View" display keys.
        Add(CommandId.ScrollUp, CommandScope.Global, "Cmd.View.ScrollUp", "Menu.View");
        Add(CommandId.ScrollDown, CommandScope.Global, "Cmd.View.ScrollDown", "Menu.View");
        Add(CommandId.ScrollHome, CommandScope.Global, "Cmd.View.ScrollHome", "Menu.View");
        Add(CommandId.ScrollEnd, CommandScope.Global, "Cmd.View.ScrollEnd", "Menu.View");

        // This is the only entry with the "Menu.Playback" category, so ByCategory("Menu.Playback")
        // yields exactly one item.
        Add(CommandId.PlaybackToggle, CommandScope.Global, "Menu.Playback.Toggle", "Menu.Playback");

        // The filled dictionary becomes _info, and no code in this class writes to it after this
        // point.
        return d;
    }
}
