/*
 * Each test opens a small score with Edit.Open, where Beat tuples are (string, fret), places the
 * cursor with At or sets a selection, calls one NoteEditor command and reads the stored marks back
 * through Fx, Note and Beats. Connecting effects such as tie, hammer-on, pull-off and slide are
 * stored on the earlier note of the pair when the cursor is on the later one. Several commands
 * toggle, so applying the value already present removes it.
 */
namespace GuitarTabBuilder.App.Tests;

/// <summary>Note and beat effects, applied to the note or beat at the cursor or in the selection.</summary>
public class EffectTests
{
    private const DurationBase Q = DurationBase.Quarter;

    /// <summary>Frets 5 7 5 5 on the first string, one quarter each.</summary>
    private static (ScoreDocument, NoteEditor) Line() =>
        Open(Measure(Beat(Q, (0, 5)), Beat(Q, (0, 7)), Beat(Q, (0, 5)), Beat(Q, (0, 5))));

    [Fact]
    public void Tie_joins_equal_frets_from_the_previous_note_and_creates_the_tied_note_when_missing()
    {
        var (doc, ed) = Open(Measure(Beat(Q, (0, 5)), Beat(Q, (0, 5)), Beat(Q, (0, 7))));
        // Beat 1 repeats fret 5, so the tie lands on beat 0, the note it continues from.
        doc.At(0, 1);
        ed.ToggleTie();
        Assert.True(doc.Fx(0, 0).Tie);
        ed.ToggleTie();
        Assert.False(doc.Fx(0, 0).Tie);

        doc.At(0, 2);
        // Fret 7 after fret 5 cannot tie, so nothing is marked.
        ed.ToggleTie();
        Assert.False(doc.Fx(0, 1).Tie);

        doc.At(0, 3);
        // Slot 3 is empty; the toggle creates a note there with the previous fret 7 and ties beat
        // 2 to it.
        ed.ToggleTie();
        Assert.True(doc.Fx(0, 2).Tie);
        Assert.Equal(7, doc.Note(0, 3).Fret);
    }

    [Fact]
    public void Hammer_pull_and_slides_connect_different_frets_one_kind_at_a_time()
    {
        var (doc, ed) = Line();
        doc.At(0, 1);
        // 5 to 7 rises, so the earlier note gets HammerOn; 7 to 5 falls and gets PullOff; 5 to 5
        // gets neither.
        ed.ToggleHammerPull();
        Assert.True(doc.Fx(0, 0).HammerOn);
        doc.At(0, 2);
        ed.ToggleHammerPull();
        Assert.True(doc.Fx(0, 1).PullOff);
        doc.At(0, 3);
        ed.ToggleHammerPull();
        Assert.False(doc.Fx(0, 2).HammerOn || doc.Fx(0, 2).PullOff);

        // A slide replaces the hammer-on on the same anchor.
        doc.At(0, 1);
        // Rising 5 to 7 gives ShiftUp, and the legato slide on the falling pair after it gives
        // LegatoDown.
        ed.ToggleShiftSlide();
        Assert.Equal((SlideType.ShiftUp, false), (doc.Fx(0, 0).Slide, doc.Fx(0, 0).HammerOn));
        doc.At(0, 2);
        ed.ToggleLegatoSlide();
        Assert.Equal((SlideType.LegatoDown, false), (doc.Fx(0, 1).Slide, doc.Fx(0, 1).PullOff));
        ed.SetSlideNone();
        Assert.Equal(SlideType.None, doc.Fx(0, 1).Slide);
    }

    [Fact]
    public void Slur_joins_the_ends_of_a_selection_within_one_measure()
    {
        var (doc, ed) = Open(Measure(Beat(Q, (0, 5))), Measure(Beat(Q, (0, 7)), Beat(Q, (0, 8)), Beat(Q, (1, 9))));
        doc.At(1, 0);
        // With no selection there are no ends to join, so nothing is set.
        ed.ToggleSlur();
        Assert.False(doc.Fx(1, 0).SlurStart);

        doc.Selection = SelectionRange.FromTwoPoints(0, 0, 1, 0);
        // This selection spans measures 0 and 1 and is refused.
        ed.ToggleSlur();
        Assert.False(doc.Fx(0, 0).SlurStart);

        // The last beat has no note on the cursor's string: its first note is the end.
        doc.Selection = SelectionRange.FromTwoPoints(1, 0, 1, 2);
        Assert.True(ed.CanToggleSlur());
        ed.ToggleSlur();
        Assert.True(doc.Fx(1, 0).SlurStart);
        Assert.True(doc.Note(1, 2, 1).Effects.SlurEnd);
        ed.ToggleSlur();
        Assert.False(doc.Fx(1, 0).SlurStart || doc.Note(1, 2, 1).Effects.SlurEnd);
    }

    [Fact]
    public void Slide_in_and_out_cycle_and_a_direct_choice_toggles()
    {
        var (doc, ed) = Line();
        var fx = doc.Fx(0, 0);

        // Cycling runs None, FromBelow, FromAbove and back to None; for slide-out, two steps from
        // None reach Upwards.
        ed.CycleSlideIn();
        Assert.Equal(SlideInType.FromBelow, fx.SlideIn);
        ed.CycleSlideIn();
        Assert.Equal(SlideInType.FromAbove, fx.SlideIn);
        ed.CycleSlideIn();
        Assert.Equal(SlideInType.None, fx.SlideIn);
        ed.CycleSlideOut();
        ed.CycleSlideOut();
        Assert.Equal(SlideOutType.Upwards, fx.SlideOut);
        // Choosing the value already set clears it, while a different value is set outright.
        ed.SetSlideOut(SlideOutType.Upwards);
        Assert.Equal(SlideOutType.None, fx.SlideOut);
        ed.SetSlideIn(SlideInType.FromAbove);
        Assert.Equal(SlideInType.FromAbove, fx.SlideIn);
    }

    [Fact]
    public void Articulations_toggle_on_the_cursor_note_and_dead_and_ghost_exclude_each_other()
    {
        var (doc, ed) = Line();
        var fx = doc.Fx(0, 0);

        ed.ToggleAccent();
        ed.ToggleStaccato();
        ed.ToggleVibrato();
        Assert.True(fx.Accent && fx.Staccato && fx.Vibrato);
        ed.ToggleGhost();
        Assert.True(fx.Ghost);
        // Dead replaces Ghost here, and Ghost replaces Dead on the next toggle.
        ed.ToggleDead();
        Assert.Equal((true, false), (fx.Dead, fx.Ghost));
        ed.ToggleGhost();
        Assert.Equal((false, true), (fx.Dead, fx.Ghost));

        // Tap cycles None, RightHand, LeftHand, None; SetTap with the current value clears it.
        ed.CycleTap();
        Assert.Equal(TapKind.RightHand, fx.Tap);
        ed.CycleTap();
        Assert.Equal(TapKind.LeftHand, fx.Tap);
        ed.CycleTap();
        Assert.Equal(TapKind.None, fx.Tap);
        ed.SetTap(TapKind.LeftHand);
        ed.SetTap(TapKind.LeftHand);
        Assert.Equal(TapKind.None, fx.Tap);

        // A selection applies the effect to every note of its beats, on any string.
        doc.Beats(0)[1].Notes.Add(new Note { StringIndex = 3, Fret = 2 });
        doc.Selection = SelectionRange.FromTwoPoints(0, 1, 0, 2);
        ed.ToggleAccent();
        Assert.True(doc.Fx(0, 1).Accent && doc.Fx(0, 1, 3).Accent && doc.Fx(0, 2).Accent);
        Assert.False(doc.Fx(0, 3).Accent);
    }

    [Fact]
    public void Ghost_vibrato_and_harmonics_follow_the_whole_tie_chain()
    {
        var (doc, ed) = Open(Measure(Beat(Q, (0, 12)), Beat(Q, (0, 12)), Beat(Q, (0, 3))));
        doc.Fx(0, 0).Tie = true;
        doc.At(0, 1);

        // The cursor sits on the tied-to note at beat 1, yet each change also lands on beat 0,
        // which ties into it; beat 2 is outside the chain.
        ed.ToggleGhost();
        ed.ToggleVibrato();
        // Fret 12 is a node, so the harmonic is set and the call returns false; a true return goes
        // with a refusal, as the fret-2 case below shows.
        Assert.False(ed.ToggleNaturalHarmonic());
        foreach (var fx in new[] { doc.Fx(0, 0), doc.Fx(0, 1) })
            Assert.Equal((true, true, HarmonicType.Natural), (fx.Ghost, fx.Vibrato, fx.Harmonic));
        Assert.False(doc.Fx(0, 2).Ghost);
    }

    [Fact]
    public void Bend_is_set_by_peak_and_shape_and_cleared()
    {
        var (doc, ed) = Line();

        // Shape UpRelease with peak 4 is stored as BendInfo(0, 4, 0), and CurrentNoteBend returns
        // the same value.
        ed.SetBend(4, BendShape.UpRelease);
        Assert.Equal(new BendInfo(0, 4, 0), doc.Fx(0, 0).Bend);
        Assert.Equal(new BendInfo(0, 4, 0), ed.CurrentNoteBend());
        ed.ClearBend();
        Assert.Null(doc.Fx(0, 0).Bend);
        ed.SetBend(2, BendShape.PreBendRelease);
        // A peak of 0 removes the bend set just before, whatever the shape.
        ed.SetBend(0, BendShape.UpHold);
        Assert.Null(doc.Fx(0, 0).Bend);
    }

    [Fact]
    public void Natural_harmonic_needs_a_node_fret_and_a_fret_change_drops_an_invalid_one()
    {
        var (doc, ed) = Open(Measure(Beat(Q, (0, 12)), Beat(Q, (0, 2))));

        Assert.False(ed.ToggleNaturalHarmonic());
        Assert.Equal(HarmonicType.Natural, doc.Fx(0, 0).Harmonic);
        // Typing 2 changes the fret away from 12, and 2 is no node, so the harmonic is dropped.
        ed.InputFretDigit(2);
        Assert.Equal(HarmonicType.None, doc.Fx(0, 0).Harmonic);

        doc.At(0, 1);
        // Fret 2 is no node: the call returns true and leaves no harmonic.
        Assert.True(ed.ToggleNaturalHarmonic());
        Assert.Equal(HarmonicType.None, doc.Fx(0, 1).Harmonic);
    }

    [Fact]
    public void Touch_harmonics_sit_a_node_above_the_pluck_and_replace_each_other()
    {
        var (doc, ed) = Open(Measure(Beat(Q, (0, 3))));
        var fx = doc.Fx(0, 0);

        // Touching 12 frets above the plucked fret 3 stores touch fret 15; the context reports the
        // pluck fret and the 12 offset.
        ed.ApplyArtificialHarmonic(12);
        Assert.Equal((HarmonicType.Artificial, 15), (fx.Harmonic, fx.HarmonicTouchFret));
        Assert.Equal((3, 12), ed.CurrentHarmonicTouchContext());
        // A tap harmonic 7 above replaces the artificial one, with touch fret 3 + 7 = 10.
        ed.ApplyTapHarmonic(7);
        Assert.Equal((HarmonicType.Tap, 10), (fx.Harmonic, fx.HarmonicTouchFret));
        // 6 frets above is no node: nothing happens.
        ed.ApplyArtificialHarmonic(6);
        Assert.Equal((HarmonicType.Tap, 10), (fx.Harmonic, fx.HarmonicTouchFret));
        // Clearing resets both the kind and the touch fret to 0.
        ed.ClearHarmonic();
        Assert.Equal((HarmonicType.None, 0), (fx.Harmonic, fx.HarmonicTouchFret));
    }

    [Fact]
    public void Grace_note_and_trill_are_applied_and_removed()
    {
        var (doc, ed) = Line();
        var fx = doc.Fx(0, 0);

        // Grace fret 3, on the beat, joined by hammer or pull; the context adds the main note's
        // fret 5 as its fourth value.
        ed.ApplyGraceNote(3, true, GraceTransition.HammerPull);
        Assert.Equal((3, true, GraceTransition.HammerPull, 5), ed.CurrentGraceContext());
        ed.RemoveGraceNote();
        Assert.Equal((null, false, GraceTransition.None), (fx.GraceFret, fx.GraceOnBeat, fx.GraceTransition));

        ed.ApplyTrill(7);
        // The trill context pairs the trill fret 7 with the main fret 5.
        Assert.Equal((7, 5), ed.CurrentTrillContext());
        ed.RemoveTrill();
        Assert.Null(fx.TrillFret);
    }

    [Fact]
    public void Fingerings_are_set_per_note_and_cleared_over_the_whole_track()
    {
        var second = Measure(Beat(Q, (0, 1)));
        // A bass-voice note in another measure checks that the clear-all commands reach beyond the
        // cursor's measure and voice.
        second.BassBeats = [Beat(Q, (5, 3))];
        var (doc, ed) = Open(Measure(Beat(Q, (0, 5))), second);

        ed.SetLeftFinger(2);
        ed.SetRightHandFinger(Fingering.Index);
        Assert.Equal((2, Fingering.Index), (doc.Fx(0, 0).LeftHandFinger, doc.Fx(0, 0).Fingering));
        // Only 1..5 are fingers; anything else clears.
        ed.SetLeftFinger(7);
        Assert.Equal(0, doc.Fx(0, 0).LeftHandFinger);

        doc.Fx(0, 0).LeftHandFinger = 1;
        doc.Beats(1, Voice.Bass)[0].Notes[0].Effects.LeftHandFinger = 4;
        doc.Beats(1, Voice.Bass)[0].Notes[0].Effects.Fingering = Fingering.Thumb;
        ed.ClearAllLeftFingers();
        ed.ClearAllRightHandFingers();
        Assert.Equal(0, doc.Fx(0, 0).LeftHandFinger);
        Assert.Equal((0, Fingering.None), (doc.Beats(1, Voice.Bass)[0].Notes[0].Effects.LeftHandFinger,
            doc.Beats(1, Voice.Bass)[0].Notes[0].Effects.Fingering));
        Assert.Equal(Fingering.None, doc.Fx(0, 0).Fingering);
    }

    [Fact]
    public void Stroke_arpeggio_and_cutting_mark_one_beat_at_the_cursor_time()
    {
        var m = Measure(Beat(Q, (0, 0), (1, 1)));
        m.BassBeats = [Beat(Q, (5, 0))];
        var (doc, ed) = Open(m);
        var melody = doc.Beats(0)[0];
        var bass = doc.Beats(0, Voice.Bass)[0];

        ed.ToggleStrokeDirection(StrokeDirection.Down);
        // Only the melody beat at the cursor is marked, not the bass beat sounding at the same
        // time.
        Assert.Equal((StrokeDirection.Down, StrokeDirection.None), (melody.Stroke, bass.Stroke));
        ed.ToggleStrokeDirection(StrokeDirection.Down);
        Assert.Equal(StrokeDirection.None, melody.Stroke);

        ed.ToggleArpeggioDirection(ArpeggioDirection.Up);
        Assert.Equal(ArpeggioDirection.Up, ed.CurrentBeatArpeggio());
        // Arpeggio and cutting exclude each other.
        ed.ToggleCuttingDirection(CuttingDirection.Down);
        Assert.Equal((ArpeggioDirection.None, CuttingDirection.Down), (melody.Arpeggio, melody.Cutting));
        // Passing None clears the cutting mark.
        ed.ToggleCuttingDirection(CuttingDirection.None);
        Assert.Equal(CuttingDirection.None, melody.Cutting);

        // Set on the Bass beat, the Melody toggle clears it.
        ed.SetCurrentVoice(Voice.Bass);
        ed.ToggleStrokeDirection(StrokeDirection.Up);
        ed.SetCurrentVoice(Voice.Melody);
        // The bass beat at this time already holds Up, so the melody toggle counts as on and
        // clears it; neither voice keeps a stroke.
        ed.ToggleStrokeDirection(StrokeDirection.Up);
        Assert.Equal((StrokeDirection.None, StrokeDirection.None), (melody.Stroke, bass.Stroke));
    }

    [Fact]
    public void Let_ring_palm_mute_golpe_and_fermata_mark_beats()
    {
        var m = Measure(Beat(Q, (0, 0)), Beat(Q, (0, 2)), Beat(Q, (0, 3)));
        // The bass half note starts with melody beat 0 and sounds under beat 1.
        m.BassBeats = [Beat(DurationBase.Half, (5, 0))];
        var (doc, ed) = Open(m);
        var (b0, b1, bass) = (doc.Beats(0)[0], doc.Beats(0)[1], doc.Beats(0, Voice.Bass)[0]);

        // Let ring and fermata reach every voice starting at the cursor time.
        ed.ToggleLetRing();
        Assert.Equal((LetRingKind.AcrossMeasures, LetRingKind.AcrossMeasures), (b0.LetRing, bass.LetRing));
        ed.ToggleLetRing();
        Assert.Equal(LetRingKind.None, bass.LetRing);
        ed.SetLetRing(LetRingKind.WithinMeasure);
        Assert.Equal(LetRingKind.WithinMeasure, ed.CurrentBeatLetRing());
        ed.ToggleFermata();
        Assert.Equal((FermataKind.Normal, FermataKind.Normal), (b0.Fermata, bass.Fermata));
        ed.ToggleFermata();
        Assert.Equal(FermataKind.None, b0.Fermata);
        ed.SetFermata(FermataKind.Long);
        Assert.Equal(FermataKind.Long, ed.CurrentBeatFermata());

        // Finger is replaced by Thumb, and Thumb chosen again removes it.
        ed.SetGolpe(GolpeKind.Finger);
        ed.SetGolpe(GolpeKind.Thumb);
        Assert.Equal(GolpeKind.Thumb, b0.Golpe);
        ed.SetGolpe(GolpeKind.Thumb);
        Assert.Equal(GolpeKind.None, b0.Golpe);

        // Palm mute on a mixed selection turns every beat on, then off.
        ed.TogglePalmMute();
        // The toggle just above marked only beat 0 at the cursor, so this selection is mixed.
        doc.Selection = SelectionRange.FromTwoPoints(0, 0, 0, 1);
        // A mixed selection is turned fully on first, and the next toggle turns it all off; the
        // bass beat is never touched.
        ed.TogglePalmMute();
        Assert.True(b0.PalmMute && b1.PalmMute);
        ed.TogglePalmMute();
        Assert.False(b0.PalmMute || b1.PalmMute);
        Assert.False(bass.PalmMute);
    }

    [Fact]
    public void Stem_direction_applies_to_the_other_voice_only()
    {
        var m = Measure(Beat(Q, (0, 0)));
        m.OtherBeats = [Beat(Q, (2, 2))];
        var (doc, ed) = Open(m);

        ed.SetStemDirection(StemDirection.Up);
        // In the melody voice the stem command does nothing: the stem stays Auto and no current
        // direction is reported.
        Assert.Equal(StemDirection.Auto, doc.Beats(0)[0].Stem);
        Assert.Null(ed.CurrentBeatStemDirection());
        ed.SetCurrentVoice(Voice.Other);
        ed.SetStemDirection(StemDirection.Down);
        Assert.Equal(StemDirection.Down, doc.Beats(0, Voice.Other)[0].Stem);
        Assert.Equal(StemDirection.Down, ed.CurrentBeatStemDirection());
    }

    [Fact]
    public void Dynamics_toggle_on_the_beat_and_carry_forward_and_hairpins_span_the_selection()
    {
        var (doc, ed) = Open(Measure(Beat(Q, (0, 0)), Beat(Q, (0, 2)), Beat(Q, (0, 3))), Measure(Beat(Q, (0, 1))));

        ed.SetDynamics(DynamicsKind.F);
        Assert.Equal(DynamicsKind.F, doc.Beats(0)[0].Dynamics);
        ed.SetDynamics(DynamicsKind.F);
        Assert.Null(doc.Beats(0)[0].Dynamics);
        ed.SetDynamics(DynamicsKind.P);
        // P set on beat 0 carries into measure 1 as the effective dynamic, though that beat has
        // none of its own.
        doc.At(1, 0);
        Assert.Equal(DynamicsKind.P, ed.EffectiveDynamicsAtCursor());
        Assert.Null(ed.CurrentBeatDynamics());
        doc.At(0, 0);
        ed.ClearDynamics();
        Assert.Null(doc.Beats(0)[0].Dynamics);

        doc.Selection = SelectionRange.FromTwoPoints(0, 0, 0, 2);
        // The start goes on the first selected beat and the end flag on the last.
        ed.SetHairpin(HairpinKind.Crescendo);
        Assert.Equal((HairpinKind.Crescendo, true), (doc.Beats(0)[0].HairpinStart, doc.Beats(0)[2].HairpinEnd));
        // A different kind replaces the hairpin; the same kind again removes both ends.
        ed.SetHairpin(HairpinKind.Decrescendo);
        Assert.Equal(HairpinKind.Decrescendo, ed.CurrentBeatHairpinStart());
        ed.SetHairpin(HairpinKind.Decrescendo);
        Assert.Equal((HairpinKind.None, false), (doc.Beats(0)[0].HairpinStart, doc.Beats(0)[2].HairpinEnd));
    }

    [Fact]
    public void Cejilla_marks_one_beat_or_spans_the_selection_and_reapplying_moves_it()
    {
        var (doc, ed) = Line();
        doc.At(0, 1);
        ed.SetCurrentBeatCejilla("C.5");
        // On a single beat the text and the end flag share the beat.
        Assert.Equal(("C.5", true), (doc.Beats(0)[1].CejillaText, doc.Beats(0)[1].CejillaEnd));
        Assert.Equal("C.5", ed.CurrentBeatCejillaText());

        doc.Selection = SelectionRange.FromTwoPoints(0, 0, 0, 2);
        // Over beats 0 to 2 the text goes on beat 0 and the end on beat 2, and the mark on beat 1
        // is removed.
        ed.SetCurrentBeatCejilla("C.2");
        Assert.Equal(["C.2", null, null, null], doc.Beats(0).Select(b => b.CejillaText));
        Assert.Equal([false, false, true, false], doc.Beats(0).Select(b => b.CejillaEnd));
        // Null clears every beat's text and end flag.
        ed.SetCurrentBeatCejilla(null);
        Assert.All(doc.Beats(0), b => Assert.Equal((null, false), (b.CejillaText, b.CejillaEnd)));
    }

    [Fact]
    public void Chord_symbol_dialog_gets_the_sounding_pitches_bass_key_and_previous_chord()
    {
        // A C chord, then G B D over a B held in the bass voice: G/B.
        var m = Measure(Beat(Q, (4, 3), (3, 2), (2, 0)), Beat(Q, (5, 3), (3, 0), (2, 0)));
        m.MelodyBeats[0].ChordSymbol = "C";
        m.BassBeats = [Beat(Q), Beat(Q, (4, 2))];
        var (doc, ed) = Open(m);
        doc.At(0, 1);

        var ctx = ed.CurrentBeatChordEstimationContext()!;
        // Pitch classes count from C = 0, so 2, 7 and 11 are D, G and B; the bass pitch class 11
        // comes from the B in the bass voice.
        Assert.Equal([2, 7, 11], ctx.PitchClasses.Distinct().Order());
        Assert.Equal(11, ctx.BassPitchClass);
        Assert.Equal(KeySignature.CMajor, ctx.Key);
        // The previous chord comes from beat 0's symbol.
        Assert.Equal("C", ctx.PreviousChordSymbol);
        Assert.Equal("G/B", ChordEstimator.Estimate(ctx)[0].BuildSymbol(ctx.Key));

        ed.SetCurrentBeatChordSymbol("G/B");
        Assert.Equal("G/B", ed.CurrentBeatChordSymbol());
        // An empty symbol is stored as null.
        ed.SetCurrentBeatChordSymbol("");
        Assert.Null(doc.Beats(0)[1].ChordSymbol);
        ed.SetCurrentVoice(Voice.Bass);
        // In the bass voice the same time holds fret 2 on string 4, read as B.
        Assert.Equal("B", ed.CurrentBeatBassNoteAscii());
    }
}
