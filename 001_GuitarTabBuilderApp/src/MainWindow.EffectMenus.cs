/*
 * Handlers for the effect, duration, marker and dynamics menus and toolbars of the main window.
 * They forward each click to the editor and copy the editor's current state back onto menu check
 * marks and enabled flags. Click handlers do nothing while _editor is null; otherwise they call
 * one editor setter, toggle or cycle method. The two dialog handlers open a modal dialog seeded
 * from the current beat and write back only when the user confirms. The Update methods read
 * measure, note and beat values and set IsChecked on each item, and they grey out editing when the
 * cursor shows all voices.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using GuitarTabBuilder.App.Documents;
using GuitarTabBuilder.App.Dialogs;
using GuitarTabBuilder.App.Playback;
using GuitarTabBuilder.App.Rendering;
using GuitarTabBuilder.Core.Models;
using Wpf.Ui.Controls;

namespace GuitarTabBuilder.App;

public partial class MainWindow
{
    // Effects / Duration toolbars and menu item click handlers.
    private void OnToggleStrokeDown(object sender, RoutedEventArgs e) => _editor?.ToggleStrokeDirection(StrokeDirection.Down);
    /// <summary>
    /// Each one-line handler uses a null-conditional call, so a click while _editor is null does
    /// nothing. Paired handlers differ only in the direction or kind they pass.
    /// </summary>
    private void OnToggleStrokeUp(object sender, RoutedEventArgs e) => _editor?.ToggleStrokeDirection(StrokeDirection.Up);
    private void OnToggleArpeggioDown(object sender, RoutedEventArgs e) => _editor?.ToggleArpeggioDirection(ArpeggioDirection.Down);
    private void OnToggleArpeggioUp(object sender, RoutedEventArgs e) => _editor?.ToggleArpeggioDirection(ArpeggioDirection.Up);
    private void OnToggleCuttingDown(object sender, RoutedEventArgs e) => _editor?.ToggleCuttingDirection(CuttingDirection.Down);
    private void OnToggleCuttingUp(object sender, RoutedEventArgs e) => _editor?.ToggleCuttingDirection(CuttingDirection.Up);
    /// <summary>
    /// Let ring, hairpin, fermata, golpe and stem items pass an explicit kind. Palm mute, fermata
    /// toggle, tap and slide items call argument-free toggle or cycle methods, so the editor picks
    /// the resulting value.
    /// </summary>
    private void OnSetLetRingNone(object sender, RoutedEventArgs e) => _editor?.SetLetRing(LetRingKind.None);
    private void OnSetLetRingWithinMeasure(object sender, RoutedEventArgs e) => _editor?.SetLetRing(LetRingKind.WithinMeasure);
    private void OnSetLetRingAcrossMeasures(object sender, RoutedEventArgs e) => _editor?.SetLetRing(LetRingKind.AcrossMeasures);
    private void OnTogglePalmMute(object sender, RoutedEventArgs e) => _editor?.TogglePalmMute();
    private void OnSetCrescendo(object sender, RoutedEventArgs e) => _editor?.SetHairpin(HairpinKind.Crescendo);
    private void OnSetDecrescendo(object sender, RoutedEventArgs e) => _editor?.SetHairpin(HairpinKind.Decrescendo);
    private void OnToggleFermata(object sender, RoutedEventArgs e) => _editor?.ToggleFermata();
    private void OnSetFermataNone(object sender, RoutedEventArgs e) => _editor?.SetFermata(FermataKind.None);
    private void OnSetFermataNormal(object sender, RoutedEventArgs e) => _editor?.SetFermata(FermataKind.Normal);
    private void OnSetFermataShort(object sender, RoutedEventArgs e) => _editor?.SetFermata(FermataKind.Short);
    private void OnSetFermataLong(object sender, RoutedEventArgs e) => _editor?.SetFermata(FermataKind.Long);
    private void OnSetFermataVeryLong(object sender, RoutedEventArgs e) => _editor?.SetFermata(FermataKind.VeryLong);
    private void OnGolpeFinger(object sender, RoutedEventArgs e) => _editor?.SetGolpe(GolpeKind.Finger);
    private void OnGolpeThumb(object sender, RoutedEventArgs e) => _editor?.SetGolpe(GolpeKind.Thumb);
    /// <summary>
    /// Cycle methods take no argument, so repeated clicks on the same item step through values the
    /// editor chooses, rather than setting one fixed value.
    /// </summary>
    private void OnCycleTap(object sender, RoutedEventArgs e) => _editor?.CycleTap();
    private void OnCycleSlideIn(object sender, RoutedEventArgs e) => _editor?.CycleSlideIn();
    private void OnCycleSlideOut(object sender, RoutedEventArgs e) => _editor?.CycleSlideOut();
    /// <summary>
    /// Trill is the one handler here that calls HandleTrill on this window instead of calling the
    /// editor directly.
    /// </summary>
    private void OnTrill(object sender, RoutedEventArgs e) => HandleTrill();
    /// <summary>
    /// Auto is stored as StemDirection.Auto.
    /// </summary>
    private void OnSetStemAuto(object sender, RoutedEventArgs e) => _editor?.SetStemDirection(StemDirection.Auto);
    /// <summary>
    /// These setters run whatever the current voice is. Only the stem menu's enabled flag, set in
    /// UpdateNoteEffectMenuChecks, restricts stem changes to voice Other.
    /// </summary>
    private void OnSetStemUp(object sender, RoutedEventArgs e) => _editor?.SetStemDirection(StemDirection.Up);
    private void OnSetStemDown(object sender, RoutedEventArgs e) => _editor?.SetStemDirection(StemDirection.Down);

    /// <summary>
    /// Opens a cejilla dialog prefilled with the current beat's text. Setting Owner ties the dialog
    /// to this window, so it stays above the window while it is open.
    /// </summary>
    private void OnEditBeatCejilla(object sender, RoutedEventArgs e)
    {
        if (_editor == null) return;
        var dlg = new BeatCejillaDialog(_editor.CurrentBeatCejillaText())
        {
            Owner = this,
        };
        // ShowDialog returns bool?, so comparing with != true treats both false and null as a
        // cancel and leaves the beat unchanged.
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        // The beat is written only after the dialog is confirmed, using whatever text the dialog
        // returns.
        _editor.SetCurrentBeatCejilla(dlg.GetCejillaText());
    }

    /// <summary>
    /// The chord symbol dialog gets four inputs from the editor: the current beat's chord symbol,
    /// the effective key signature at the cursor, the beat's bass note text and a chord estimation
    /// context.
    /// </summary>
    private void OnEditBeatChordSymbol(object sender, RoutedEventArgs e)
    {
        if (_editor == null) return;
        var dlg = new BeatChordSymbolDialog(
            _editor.CurrentBeatChordSymbol(),
            _editor.CurrentEffectiveKeySignature(),
            _editor.CurrentBeatBassNoteAscii(),
            _editor.CurrentBeatChordEstimationContext())
        {
            Owner = this,
        };
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        // Only the chord symbol comes back from the dialog. The key signature, bass note and
        // estimation context are passed in as context only.
        _editor.SetCurrentBeatChordSymbol(dlg.GetChordSymbol());
    }

    /// <summary>
    /// The finger number travels in the menu item's Tag as a string. For example, Tag "2" leads to
    /// SetLeftFinger(2). A sender that is not a FrameworkElement, a Tag that is not a string, or
    /// text that does not parse all make the click do nothing. No range check is made here.
    /// </summary>
    private void OnSetLeftFinger(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe
            && fe.Tag is string tag
            && int.TryParse(tag, out var fingerNumber))
        {
            _editor?.SetLeftFinger(fingerNumber);
        }
    }

    /// <summary>
    /// The Tag must parse as a Fingering enum value. This Enum.TryParse overload is case-sensitive,
    /// and it also accepts numeric strings, which map to the underlying integer even when no member
    /// is defined for it.
    /// </summary>
    private void OnSetRightFinger(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe
            && fe.Tag is string tag
            && Enum.TryParse<Fingering>(tag, out var fingering))
        {
            _editor?.SetRightHandFinger(fingering);
        }
    }

    /// <summary>
    /// The clear-all commands go straight to the editor and have no per-item argument.
    /// </summary>
    private void OnClearAllLeftFingers(object sender, RoutedEventArgs e) => _editor?.ClearAllLeftFingers();
    private void OnClearAllRightFingers(object sender, RoutedEventArgs e) => _editor?.ClearAllRightHandFingers();

    // Builds a "<text>" + SMuFL glyph(s) header; the glyphs go into a Bravura <Run> after the
    // regular text.
    private static System.Windows.Controls.TextBlock BuildSectionMarkHeader(string text, string smuflGlyph, int glyphRepeat)
    {
        // A fixed LineHeight with BlockLineHeight stacking makes the line exactly that tall.
        // Without it, the larger Bravura glyph run would set the row height and header heights
        // could differ between marks.
        var block = new System.Windows.Controls.TextBlock
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            LineHeight = RenderConstants.SectionMarkMenuLineHeight,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        };
        block.Inlines.Add(new Run(text + " "));
        // The glyph is repeated glyphRepeat times. For example, (Segno, 2) yields two segno glyphs
        // side by side for a double segno. A repeat of 0, which SectionMarkGlyph returns for
        // unmapped kinds, yields an empty run, so only the text and its trailing space show.
        var glyphRun = new Run(string.Concat(Enumerable.Repeat(smuflGlyph, glyphRepeat)))
        {
            // Only the glyph run gets the Bravura font and the menu glyph size. The text run keeps
            // the TextBlock's inherited font.
            FontFamily = FontResources.Bravura,
            FontSize = RenderConstants.SectionMarkMenuGlyphFontSize,
        };
        block.Inlines.Add(glyphRun);
        return block;
    }

    // Single source of truth for which SMuFL glyph each section mark uses.
    private static (string Glyph, int Repeat) SectionMarkGlyph(SectionMarkKind kind) => kind switch
    {
        SectionMarkKind.Segno => (Smufl.Segno, 1),
        SectionMarkKind.Coda => (Smufl.Coda, 1),
        SectionMarkKind.DoubleSegno => (Smufl.Segno, 2),
        SectionMarkKind.DoubleCoda => (Smufl.Coda, 2),
        _ => (string.Empty, 0),
    };

    private void InitializeSectionMarkMenuHeaders()
    {
        // Only the four glyph-bearing marks get a header here. The None item is left as declared,
        // and the order of these calls does not matter.
        ApplySectionMarkGlyph(MenuMarkerSectionMarkSegno, SectionMarkKind.Segno);
        ApplySectionMarkGlyph(MenuMarkerSectionMarkCoda, SectionMarkKind.Coda);
        ApplySectionMarkGlyph(MenuMarkerSectionMarkDoubleSegno, SectionMarkKind.DoubleSegno);
        ApplySectionMarkGlyph(MenuMarkerSectionMarkDoubleCoda, SectionMarkKind.DoubleCoda);
    }

    private void UpdateMarkerMenuChecks()
    {
        // With no editor, every marker check keeps its previous value.
        if (_editor == null) return;
        // All measure values are read before any IsChecked is assigned, so the assignments below
        // work on one consistent snapshot.
        var repeatStart = _editor.CurrentMeasureRepeatStart();
        var repeatEnd = _editor.CurrentMeasureRepeatEnd();
        var repeatEndPasses = _editor.CurrentMeasureRepeatEndPasses();
        var voltaNumbers = _editor.CurrentMeasureVoltaNumbers();
        var jump = _editor.CurrentMeasureJump();
        var sectionMark = _editor.CurrentMeasureSectionMark();

        MenuMarkerRepeatStart.IsChecked = repeatStart;
        // Off is checked only when there is no repeat end. Each X item needs both a repeat end and
        // a matching pass count, so a pass count outside 2 to 5 leaves all five end items
        // unchecked. For example, repeatEnd true with 6 passes gives Off false and X2 to X5 false.
        MenuMarkerRepeatEndOff.IsChecked = !repeatEnd;
        MenuMarkerRepeatEndX2.IsChecked = repeatEnd && repeatEndPasses == 2;
        MenuMarkerRepeatEndX3.IsChecked = repeatEnd && repeatEndPasses == 3;
        MenuMarkerRepeatEndX4.IsChecked = repeatEnd && repeatEndPasses == 4;
        MenuMarkerRepeatEndX5.IsChecked = repeatEnd && repeatEndPasses == 5;

        // Volta numbers are a collection, so several items can be checked at once. For example,
        // {1, 2} checks Volta1 and Volta2. None is checked only when the collection is empty, and
        // numbers above 5 have no item.
        MenuMarkerVoltaNone.IsChecked = voltaNumbers.Count == 0;
        MenuMarkerVolta1.IsChecked = voltaNumbers.Contains(1);
        MenuMarkerVolta2.IsChecked = voltaNumbers.Contains(2);
        MenuMarkerVolta3.IsChecked = voltaNumbers.Contains(3);
        MenuMarkerVolta4.IsChecked = voltaNumbers.Contains(4);
        MenuMarkerVolta5.IsChecked = voltaNumbers.Contains(5);

        // The jump directive is a single value, so at most one of these items is checked.
        MenuMarkerJumpNone.IsChecked = jump == JumpDirectiveKind.None;
        MenuMarkerJumpDaCapo.IsChecked = jump == JumpDirectiveKind.DaCapo;
        MenuMarkerJumpDaCapoAlFine.IsChecked = jump == JumpDirectiveKind.DaCapoAlFine;
        MenuMarkerJumpDaCapoAlCoda.IsChecked = jump == JumpDirectiveKind.DaCapoAlCoda;
        MenuMarkerJumpDaCapoAlDoubleCoda.IsChecked = jump == JumpDirectiveKind.DaCapoAlDoubleCoda;
        MenuMarkerJumpDalSegno.IsChecked = jump == JumpDirectiveKind.DalSegno;
        MenuMarkerJumpDalSegnoAlFine.IsChecked = jump == JumpDirectiveKind.DalSegnoAlFine;
        MenuMarkerJumpDalSegnoAlCoda.IsChecked = jump == JumpDirectiveKind.DalSegnoAlCoda;
        MenuMarkerJumpDalSegnoAlDoubleCoda.IsChecked = jump == JumpDirectiveKind.DalSegnoAlDoubleCoda;
        MenuMarkerJumpDalDoubleSegno.IsChecked = jump == JumpDirectiveKind.DalDoubleSegno;
        MenuMarkerJumpDalDoubleSegnoAlFine.IsChecked = jump == JumpDirectiveKind.DalDoubleSegnoAlFine;
        MenuMarkerJumpDalDoubleSegnoAlCoda.IsChecked = jump == JumpDirectiveKind.DalDoubleSegnoAlCoda;
        MenuMarkerJumpDalDoubleSegnoAlDoubleCoda.IsChecked = jump == JumpDirectiveKind.DalDoubleSegnoAlDoubleCoda;
        MenuMarkerJumpFine.IsChecked = jump == JumpDirectiveKind.Fine;

        var toCodaDirective = _editor.CurrentMeasureToCodaDirective();
        MenuMarkerToCodaNone.IsChecked = toCodaDirective == ToCodaDirectiveKind.None;
        MenuMarkerToCodaToCoda.IsChecked = toCodaDirective.HasFlag(ToCodaDirectiveKind.ToCoda);
        MenuMarkerToCodaToDoubleCoda.IsChecked = toCodaDirective.HasFlag(ToCodaDirectiveKind.ToDoubleCoda);

        // Section mark is single-valued, like the jump, so at most one item is checked.
        MenuMarkerSectionMarkNone.IsChecked = sectionMark == SectionMarkKind.None;
        MenuMarkerSectionMarkSegno.IsChecked = sectionMark == SectionMarkKind.Segno;
        MenuMarkerSectionMarkCoda.IsChecked = sectionMark == SectionMarkKind.Coda;
        MenuMarkerSectionMarkDoubleCoda.IsChecked = sectionMark == SectionMarkKind.DoubleCoda;
        MenuMarkerSectionMarkDoubleSegno.IsChecked = sectionMark == SectionMarkKind.DoubleSegno;
    }

    private void UpdateEffectToolbarAvailability()
    {
        // This method depends on _document rather than _editor. When _document is null it returns
        // and leaves every toolbar section in its current state.
        if (_document == null) return;
        var showAll = _document.Cursor.ShowAllVoices;
        // Whole sections: duration, connect, note effect, beat effect, finger. Stem is enabled
        // only for voice 2.
        ToolbarSectionDuration.IsEnabled = !showAll;
        ToolbarSectionConnect.IsEnabled = !showAll;
        ToolbarSectionNoteEffect.IsEnabled = !showAll;
        ToolbarSectionBeatEffect.IsEnabled = !showAll;
        // The stem section needs two conditions: all-voices view off and the cursor on voice
        // Other.
        ToolbarSectionStem.IsEnabled = !showAll && _document.Cursor.CurrentVoice == Voice.Other;
        ToolbarSectionLeftFinger.IsEnabled = !showAll;
        ToolbarSectionRightFinger.IsEnabled = !showAll;
    }

    private void UpdateNoteEffectMenuChecks()
    {
        // Without an editor there is no note to read, so every note-effect item is disabled
        // instead of being left with stale checks.
        if (_editor == null)
        {
            DisableAllNoteEffectMenus();
            return;
        }

        // ShowAllVoices disables note/beat property editing; grey out the menus and return
        // early without reading the cursor's current note.
        if (_document?.Cursor.ShowAllVoices ?? false)
        {
            DisableAllNoteEffectMenus();
            return;
        }

        // Restore global enable state.
        EnableAllNoteEffectMenus();
        // EnableAllNoteEffectMenus must run before the lines below. MenuEffectSlur and
        // MenuEffectStem get their enabled flags set again afterwards, so those specific values
        // win over the blanket enable. Reversing the order would re-enable them unconditionally.
        var (tie, hammerOn, pullOff) = _editor.CurrentNoteEffectFlags();
        MenuEffectTie.IsChecked = tie;
        // The hammer/pull item stands for both flags, so it shows checked when either hammerOn or
        // pullOff is set on the note.
        MenuEffectHammerPull.IsChecked = hammerOn | pullOff;
        MenuEffectSlur.IsChecked = _editor.SelectionSlurActive();
        // Unlike the other items, slur has its enable state set from CanToggleSlur on every
        // refresh, and its check comes from the selection rather than from a single note.
        MenuEffectSlur.IsEnabled = _editor.CanToggleSlur();
        var (accent, staccato, harmonic) = _editor.CurrentNoteArticulationFlags();
        MenuEffectAccent.IsChecked = accent;
        MenuEffectStaccato.IsChecked = staccato;
        // Harmonic is single-valued. When the note's HarmonicType is none of these three, all
        // three items are unchecked.
        MenuEffectNaturalHarmonic.IsChecked = harmonic == HarmonicType.Natural;
        MenuEffectArtificialHarmonic.IsChecked = harmonic == HarmonicType.Artificial;
        MenuEffectTapHarmonic.IsChecked = harmonic == HarmonicType.Tap;
        MenuEffectDead.IsChecked = _editor.CurrentNoteDead();
        MenuEffectGhost.IsChecked = _editor.CurrentNoteGhost();
        var (vibrato, slideType) = _editor.CurrentNoteVibratoSlideFlags();
        MenuEffectVibrato.IsChecked = vibrato;
        MenuEffectSlideNone.IsChecked = slideType == SlideType.None;
        // IsShiftKind and IsLegatoKind group SlideType values, so more than one stored slide kind
        // can show as the same checked item.
        MenuEffectSlideShift.IsChecked = slideType.IsShiftKind();
        MenuEffectSlideLegato.IsChecked = slideType.IsLegatoKind();
        // Slide-in / slide-out are independent directional preambles — combinable, not mutually
        // exclusive. A note can carry one, the other, both, or neither, so check each axis on
        // its own rather than projecting them onto a shared radio.
        var inDir = _editor.CurrentNoteSlideIn();
        var outDir = _editor.CurrentNoteSlideOut();
        MenuEffectSlideInNone.IsChecked = inDir == SlideInType.None;
        MenuEffectSlideInFromBelow.IsChecked = inDir == SlideInType.FromBelow;
        MenuEffectSlideInFromAbove.IsChecked = inDir == SlideInType.FromAbove;
        MenuEffectSlideOutNone.IsChecked = outDir == SlideOutType.None;
        MenuEffectSlideOutDownwards.IsChecked = outDir == SlideOutType.Downwards;
        MenuEffectSlideOutUpwards.IsChecked = outDir == SlideOutType.Upwards;
        var tapKind = _editor.CurrentNoteTap();
        MenuEffectTapNone.IsChecked = tapKind == TapKind.None;
        MenuEffectTapRightHand.IsChecked = tapKind == TapKind.RightHand;
        MenuEffectTapLeftHand.IsChecked = tapKind == TapKind.LeftHand;
        var stroke = _editor.CurrentBeatStroke();
        MenuEffectStrokeNone.IsChecked = stroke == StrokeDirection.None;
        MenuEffectStrokeDown.IsChecked = stroke == StrokeDirection.Down;
        MenuEffectStrokeUp.IsChecked = stroke == StrokeDirection.Up;
        var arp = _editor.CurrentBeatArpeggio();
        MenuEffectArpeggioNone.IsChecked = arp == ArpeggioDirection.None;
        MenuEffectArpeggioDown.IsChecked = arp == ArpeggioDirection.Down;
        MenuEffectArpeggioUp.IsChecked = arp == ArpeggioDirection.Up;
        var cutting = _editor.CurrentBeatCutting();
        MenuEffectCuttingNone.IsChecked = cutting == CuttingDirection.None;
        MenuEffectCuttingDown.IsChecked = cutting == CuttingDirection.Down;
        MenuEffectCuttingUp.IsChecked = cutting == CuttingDirection.Up;
        var bend = _editor.CurrentNoteBend();
        // The bend is turned into a "peak,shape" key for UpdateBendMenuItemChecks to match
        // against. No bend maps to "0,UpHold". Otherwise the key is PeakQuarter followed by the
        // shape that InferShape returns, for example "4," plus that shape's name.
        var bendKey = bend is null ? "0,UpHold" : $"{bend.PeakQuarter},{bend.InferShape()}";
        UpdateBendMenuItemChecks(MenuEffectBend, bendKey);
        var letRing = _editor.CurrentBeatLetRing();
        MenuEffectLetRingNone.IsChecked = letRing == LetRingKind.None;
        MenuEffectLetRingWithinMeasure.IsChecked = letRing == LetRingKind.WithinMeasure;
        MenuEffectLetRingAcrossMeasures.IsChecked = letRing == LetRingKind.AcrossMeasures;
        MenuEffectPalmMute.IsChecked = _editor.CurrentBeatPalmMute();
        var fermata = _editor.CurrentBeatFermata();
        MenuEffectFermataNone.IsChecked = fermata == FermataKind.None;
        MenuEffectFermataNormal.IsChecked = fermata == FermataKind.Normal;
        MenuEffectFermataShort.IsChecked = fermata == FermataKind.Short;
        MenuEffectFermataLong.IsChecked = fermata == FermataKind.Long;
        MenuEffectFermataVeryLong.IsChecked = fermata == FermataKind.VeryLong;
        var golpe = _editor.CurrentBeatGolpe();
        MenuEffectGolpeFinger.IsChecked = golpe == GolpeKind.Finger;
        MenuEffectGolpeThumb.IsChecked = golpe == GolpeKind.Thumb;
        var hairpin = _editor.CurrentBeatHairpinStart();
        MenuEffectCrescendo.IsChecked = hairpin == HairpinKind.Crescendo;
        MenuEffectDecrescendo.IsChecked = hairpin == HairpinKind.Decrescendo;
        var dynamics = _editor.CurrentBeatDynamics();
        // Dynamics is nullable. Null checks the Clear item, and any listed kind checks exactly its
        // own item.
        MenuDynamicsClear.IsChecked = dynamics == null;
        MenuDynamicsPp.IsChecked = dynamics == DynamicsKind.Pp;
        MenuDynamicsP.IsChecked = dynamics == DynamicsKind.P;
        MenuDynamicsMp.IsChecked = dynamics == DynamicsKind.Mp;
        MenuDynamicsMf.IsChecked = dynamics == DynamicsKind.Mf;
        MenuDynamicsF.IsChecked = dynamics == DynamicsKind.F;
        MenuDynamicsFf.IsChecked = dynamics == DynamicsKind.Ff;
        // Toolbar split button shows the SMuFL glyph that matches the current selection.
        UpdateToolbarDynamicsGlyph();
        // Stem is voice-2 only.
        MenuEffectStem.IsEnabled = _document?.Cursor.CurrentVoice == Voice.Other;
        // Stem checks are updated even when the stem menu is disabled, so they still match the
        // beat outside voice 2. When _document is null, the voice comparison above yields false
        // and the stem menu is disabled.
        var stem = _editor.CurrentBeatStemDirection();
        MenuEffectStemAuto.IsChecked = stem == StemDirection.Auto;
        MenuEffectStemUp.IsChecked = stem == StemDirection.Up;
        MenuEffectStemDown.IsChecked = stem == StemDirection.Down;
    }

    /// <summary>
    /// Only IsEnabled flags are set here; checks are left alone. The stem menu is not touched,
    /// because UpdateNoteEffectMenuChecks sets it from the current voice right after this runs.
    /// </summary>
    private void EnableAllNoteEffectMenus()
    {
        // Restore the per-axis enable state.
        MenuEffectLeftFinger.IsEnabled = true;
        MenuEffectRightFinger.IsEnabled = true;
        MenuEffectTie.IsEnabled = true;
        MenuEffectHammerPull.IsEnabled = true;
        MenuEffectSlur.IsEnabled = true;
        MenuEffectAccent.IsEnabled = true;
        MenuEffectStaccato.IsEnabled = true;
        MenuEffectNaturalHarmonic.IsEnabled = true;
        MenuEffectArtificialHarmonic.IsEnabled = true;
        MenuEffectTapHarmonic.IsEnabled = true;
        MenuEffectVibrato.IsEnabled = true;
        MenuEffectSlideNone.IsEnabled = true;
        MenuEffectSlideShift.IsEnabled = true;
        MenuEffectSlideLegato.IsEnabled = true;
        MenuEffectSlideIn.IsEnabled = true;
        MenuEffectSlideInNone.IsEnabled = true;
        MenuEffectSlideInFromBelow.IsEnabled = true;
        MenuEffectSlideInFromAbove.IsEnabled = true;
        MenuEffectSlideOut.IsEnabled = true;
        MenuEffectSlideOutNone.IsEnabled = true;
        MenuEffectSlideOutDownwards.IsEnabled = true;
        MenuEffectSlideOutUpwards.IsEnabled = true;
        MenuEffectTapNone.IsEnabled = true;
        MenuEffectTapRightHand.IsEnabled = true;
        MenuEffectTapLeftHand.IsEnabled = true;
        MenuEffectTrill.IsEnabled = true;
        MenuEffectBend.IsEnabled = true;
        MenuEffectGrace.IsEnabled = true;
        MenuEffectStrokeNone.IsEnabled = true;
        MenuEffectStrokeDown.IsEnabled = true;
        MenuEffectStrokeUp.IsEnabled = true;
        MenuEffectArpeggioNone.IsEnabled = true;
        MenuEffectArpeggioDown.IsEnabled = true;
        MenuEffectArpeggioUp.IsEnabled = true;
        MenuEffectCuttingNone.IsEnabled = true;
        MenuEffectCuttingDown.IsEnabled = true;
        MenuEffectCuttingUp.IsEnabled = true;
        // Parent submenus are enabled along with their child items. Enabling a parent alone would
        // not restore a child whose own IsEnabled had been set to false.
        MenuEffectStroke.IsEnabled = true;
        MenuEffectArpeggio.IsEnabled = true;
        MenuEffectCutting.IsEnabled = true;
        MenuEffectSlideGroup.IsEnabled = true;
        MenuEffectGolpe.IsEnabled = true;
        MenuEffectLetRing.IsEnabled = true;
        MenuEffectPalmMute.IsEnabled = true;
        MenuEffectFermata.IsEnabled = true;
        MenuEffectGolpeFinger.IsEnabled = true;
        MenuEffectGolpeThumb.IsEnabled = true;
        MenuEffectTap.IsEnabled = true;
        MenuEffectDead.IsEnabled = true;
        MenuEffectGhost.IsEnabled = true;
        // The cejilla item, the chord symbol menu item and the chord symbol toolbar button are
        // enabled here too. This keeps the toolbar button in step with the menu whenever
        // note-effect editing is enabled again.
        MenuEffectCejilla.IsEnabled = true;
        MenuInsertChordSymbol.IsEnabled = true;
        ChordSymbolToolbarButton.IsEnabled = true;
        MenuEffectCrescendo.IsEnabled = true;
        MenuEffectDecrescendo.IsEnabled = true;
    }
}
