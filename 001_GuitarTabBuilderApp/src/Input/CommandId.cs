namespace GuitarTabBuilder.App.Input;

/// <summary>
/// Identifiers for every keyboard-triggered command surfaced by the application.
/// </summary>
public enum CommandId
{
    /// <summary>Create a new document.</summary>
    FileNew = 0,

    /// <summary>Open the Open dialog.</summary>
    FileOpen,

    /// <summary>Write the current document to its bound file.</summary>
    FileSave,

    /// <summary>Open the Save As dialog and rebind to a new file.</summary>
    FileSaveAs,

    /// <summary>Close the current document.</summary>
    FileClose,

    /// <summary>Open the Export PDF dialog.</summary>
    FilePdfExport,

    /// <summary>Open the Score Properties dialog.</summary>
    FileScoreProperties,

    /// <summary>Open the Settings dialog.</summary>
    FileSettings,

    /// <summary>Open the Export Current Style Sheet dialog.</summary>
    FileStylesheetExport,

    /// <summary>Open the Import Style Sheet dialog.</summary>
    FileStylesheetImport,

    /// <summary>Open the Lyric Edit dialog for the selected note.</summary>
    FileLyricMode,

    /// <summary>Open the keyboard-shortcut reference dialog.</summary>
    FileKeyboardShortcuts,

    /// <summary>Request application exit via the <c>MainWindow</c> close handler.</summary>
    FileExit,

    /// <summary>Undo the most recent edit.</summary>
    EditUndo,

    /// <summary>Redo the most recently undone edit.</summary>
    EditRedo,

    /// <summary>Cut the current selection.</summary>
    EditCut,

    /// <summary>Copy the current selection.</summary>
    EditCopy,

    /// <summary>Paste at the cursor position.</summary>
    EditPaste,

    /// <summary>Paste by inserting at the cursor position.</summary>
    EditPasteInsert,

    /// <summary>Zoom in one step around the current center.</summary>
    ViewZoomIn,

    /// <summary>Zoom out one step around the current center.</summary>
    ViewZoomOut,

    /// <summary>Reset zoom so the entire page width fits the viewport.</summary>
    ViewFitWindowWidth,

    /// <summary>Reset zoom so the whole page fits the viewport.</summary>
    ViewFitPage,

    /// <summary>Jump to the next page in continuous-scroll mode.</summary>
    ViewNextPage,

    /// <summary>Jump to the previous page in continuous-scroll mode.</summary>
    ViewPrevPage,

    /// <summary>Insert a blank beat at the cursor.</summary>
    InsertBlankBeat,

    /// <summary>Toggle the current beat between rest and tone.</summary>
    InsertToggleRest,

    /// <summary>Append a measure immediately after the cursor's beat.</summary>
    InsertMeasureAfter,

    /// <summary>Append a measure immediately before the cursor's beat.</summary>
    InsertMeasureBefore,

    /// <summary>Delete the measure at the cursor.</summary>
    InsertMeasureDelete,

    /// <summary>Open the <c>Rehearsal Sign</c> marker dialog.</summary>
    InsertMarkerRehearsal,

    /// <summary>Open the <c>Section Name</c> marker dialog.</summary>
    InsertMarkerSection,

    /// <summary>Open the <c>Repeat Sign Start</c> marker dialog.</summary>
    InsertMarkerRepeatStart,

    /// <summary>Open the <c>Repeat Sign End</c> marker dialog.</summary>
    InsertMarkerRepeatEnd,

    /// <summary>Open the <c>Volta / Ending</c> (repeat encloser) marker dialog.</summary>
    InsertMarkerVolta,

    /// <summary>Open the <c>Jump Direction</c> marker dialog.</summary>
    InsertMarkerJump,

    /// <summary>Open the <c>To Coda</c> marker dialog.</summary>
    InsertMarkerToCoda,

    /// <summary>Open the <c>Section Mark</c> marker dialog.</summary>
    InsertMarkerSectionMark,

    /// <summary>Apply whole-note duration to the current beat.</summary>
    NoteDurationWhole,

    /// <summary>Apply half-note duration to the current beat.</summary>
    NoteDurationHalf,

    /// <summary>Apply quarter-note duration to the current beat.</summary>
    NoteDurationQuarter,

    /// <summary>Apply eighth-note duration to the current beat.</summary>
    NoteDurationEighth,

    /// <summary>Apply sixteenth-note duration to the current beat.</summary>
    NoteDurationSixteenth,

    /// <summary>Apply 32nd-note duration to the current beat.</summary>
    NoteDuration32nd,

    /// <summary>Apply 64th-note duration to the current beat.</summary>
    NoteDuration64th,

    /// <summary>Shorten the current beat by one duration step.</summary>
    NoteDurationShorter,

    /// <summary>Lengthen the current beat by one duration step.</summary>
    NoteDurationLonger,

    /// <summary>Toggle triplet tuplet on the current beat.</summary>
    NoteToggleTriplet,

    /// <summary>Toggle quintuplet tuplet on the current beat.</summary>
    NoteToggleQuintuplet,

    /// <summary>Toggle sextuplet tuplet on the current beat.</summary>
    NoteToggleSextuplet,

    /// <summary>Toggle septuplet tuplet on the current beat.</summary>
    NoteToggleSeptuplet,

    /// <summary>Toggle a single augmentation dot.</summary>
    NoteToggleDots,

    /// <summary>Toggle a double augmentation dot.</summary>
    NoteToggleDoubleDot,

    /// <summary>Select the next voice.</summary>
    NoteVoiceCycleNext,

    /// <summary>Select the previous voice.</summary>
    NoteVoiceCyclePrev,

    /// <summary>Assign left-hand finger 1 to the current note.</summary>
    NoteLeftFinger1,

    /// <summary>Assign left-hand finger 2 to the current note.</summary>
    NoteLeftFinger2,

    /// <summary>Assign left-hand finger 3 to the current note.</summary>
    NoteLeftFinger3,

    /// <summary>Assign left-hand finger 4 to the current note.</summary>
    NoteLeftFinger4,

    /// <summary>Assign left-hand finger 5 to the current note.</summary>
    NoteLeftFinger5,

    /// <summary>Clear the left-hand finger on the current note.</summary>
    NoteLeftFingerClear,

    /// <summary>Clear all left-hand fingers.</summary>
    NoteLeftFingerClearAll,

    /// <summary>Assign right-hand finger thumb to the current note.</summary>
    NoteRightFingerThumb,

    /// <summary>Assign right-hand finger index to the current note.</summary>
    NoteRightFingerIndex,

    /// <summary>Assign right-hand finger middle to the current note.</summary>
    NoteRightFingerMiddle,

    /// <summary>Assign right-hand finger annular to the current note.</summary>
    NoteRightFingerAnnular,

    /// <summary>Clear the right-hand finger on the current note.</summary>
    NoteRightFingerClear,

    /// <summary>Clear all right-hand fingers.</summary>
    NoteRightFingerClearAll,

    /// <summary>Toggle the Tie effect on the selected notes.</summary>
    EffectTie,

    /// <summary>Toggle the Hammer/Pull effect.</summary>
    EffectHammerPull,

    /// <summary>Toggle the Slur effect.</summary>
    EffectSlur,

    /// <summary>Toggle the Accent effect.</summary>
    EffectAccent,

    /// <summary>Toggle the Staccato effect.</summary>
    EffectStaccato,

    /// <summary>Toggle the Dead effect.</summary>
    EffectDead,

    /// <summary>Toggle the Ghost effect.</summary>
    EffectGhost,

    /// <summary>Toggle the Natural Harmonic effect.</summary>
    EffectNaturalHarmonic,

    /// <summary>Toggle the Artificial Harmonic effect.</summary>
    EffectArtificialHarmonic,

    /// <summary>Toggle the Tap Harmonic effect.</summary>
    EffectTapHarmonic,

    /// <summary>Toggle the Vibrato effect.</summary>
    EffectVibrato,

    /// <summary>Toggle the Slide effect.</summary>
    EffectSlide,

    /// <summary>Toggle the Slide Legato effect.</summary>
    EffectSlideLegato,

    /// <summary>Toggle the Slide In effect.</summary>
    EffectSlideIn,

    /// <summary>Toggle the Slide Out effect.</summary>
    EffectSlideOut,

    /// <summary>Toggle the Trill effect.</summary>
    EffectTrill,

    /// <summary>Toggle the Grace effect.</summary>
    EffectGrace,

    /// <summary>Toggle the down-stroke effect.</summary>
    EffectStrokeDown,

    /// <summary>Toggle the up-stroke effect.</summary>
    EffectStrokeUp,

    /// <summary>Toggle the down arpeggio effect.</summary>
    EffectArpeggioDown,

    /// <summary>Toggle the up arpeggio effect.</summary>
    EffectArpeggioUp,

    /// <summary>Toggle the down-cutting effect.</summary>
    EffectCuttingDown,

    /// <summary>Toggle the up-cutting effect.</summary>
    EffectCuttingUp,

    /// <summary>Set stem direction to <c>Auto</c> on the currently-selected voice.</summary>
    EffectStemAuto,

    /// <summary>Set stem direction to <c>Up</c> on the currently-selected voice.</summary>
    EffectStemUp,

    /// <summary>Set stem direction to <c>Down</c> on the currently-selected voice.</summary>
    EffectStemDown,

    /// <summary>Toggle the Let Ring decoration on the selected notes.</summary>
    EffectLetRing,

    /// <summary>Toggle the Palm Mute decoration on the selected notes.</summary>
    EffectPalmMute,

    /// <summary>Toggle the Fermata symbol on the current beat.</summary>
    EffectFermata,

    /// <summary>Toggle the Golpe Finger effect.</summary>
    EffectGolpeFinger,

    /// <summary>Toggle the Golpe Thumb effect.</summary>
    EffectGolpeThumb,

    /// <summary>Toggle the Tap effect.</summary>
    EffectTap,

    /// <summary>Toggle the Cejilla (barre) marking.</summary>
    EffectCejilla,

    /// <summary>Toggle the Crescendo marking.</summary>
    EffectCrescendo,

    /// <summary>Toggle the Decrescendo marking.</summary>
    EffectDecrescendo,

    /// <summary>Open the chord-name dialog for the current beat.</summary>
    InsertChordSymbol,

    /// <summary>Move the cursor to the next string upward.</summary>
    CursorUp,

    /// <summary>Move the cursor to the next string downward.</summary>
    CursorDown,

    /// <summary>Move the cursor to the previous beat.</summary>
    CursorLeft,

    /// <summary>Move the cursor to the next beat.</summary>
    CursorRight,

    /// <summary>Delete the current beat's fret (backspace semantics).</summary>
    CursorBackspace,

    /// <summary>Delete the current beat's fret (delete semantics).</summary>
    CursorDelete,

    /// <summary>Scroll the viewport one line toward the top of the page.</summary>
    ScrollUp,

    /// <summary>Scroll the viewport one line toward the bottom of the page.</summary>
    ScrollDown,

    /// <summary>Jump the viewport to the top of the score.</summary>
    ScrollHome,

    /// <summary>Jump the viewport to the bottom of the score.</summary>
    ScrollEnd,

    /// <summary>Toggle playback start / stop.</summary>
    PlaybackToggle,
}
