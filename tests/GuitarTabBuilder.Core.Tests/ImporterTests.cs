/*
 * Builds minimal Guitar Pro archives and MusicXML files in temp directories, imports them and
 * checks the resulting score. The GP helpers write a GPIF document into a zip entry, and the
 * MusicXML helpers wrap TAB-staff notes in a partwise score. The tests check how strings, frets,
 * tuning, durations, time signatures, pull-offs and jump words are mapped, and they check that
 * files of the wrong shape raise each importer's own exception.
 */
using System.IO.Compression;
using GuitarTabBuilder.Core.IO;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.Core.Tests;

public class ImporterTests
{
    /// <summary>
    /// Wraps inner XML in a GPIF Property element with the given name.
    /// </summary>
    private static string Prop(string name, string inner) => $"<Property name=\"{name}\">{inner}</Property>";

    /// <summary>
    /// One GPIF note with its string, fret and MIDI number as properties.
    /// </summary>
    private static string GpNote(int id, int gpString, int fret, int midi) =>
        $"<Note id=\"{id}\"><Properties>{Prop("String", $"<String>{gpString}</String>")}" +
        $"{Prop("Fret", $"<Fret>{fret}</Fret>")}{Prop("Midi", $"<Number>{midi}</Number>")}</Properties></Note>";

    /// <summary>
    /// The writer is declared after the archive, so it is disposed first and flushes the entry's
    /// text before the zip is closed.
    /// </summary>
    private static void WriteZip(string path, string entryName, string text)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using var w = new StreamWriter(zip.CreateEntry(entryName).Open());
        w.Write(text);
    }

    [Fact]
    public void Gp_import_reads_notes_tuning_and_time_signature()
    {
        // Drop D, listed low to high as GPIF does. GP string 0 is the low string.
        var gpif = "<GPIF><Tracks><Track id=\"0\"><Name>Gtr</Name><Staves><Staff><Properties>" +
            Prop("Tuning", "<Pitches>38 45 50 55 59 64</Pitches>") + "</Properties></Staff></Staves></Track></Tracks>" +
            "<MasterBars><MasterBar><Time>3/4</Time><Bars>0</Bars></MasterBar>" +
            "<MasterBar><Time>6/8</Time><Bars>0</Bars></MasterBar></MasterBars>" +
            "<Bars><Bar id=\"0\"><Voices>0 -1 -1 -1</Voices></Bar></Bars>" +
            "<Voices><Voice id=\"0\"><Beats>0 1</Beats></Voice></Voices>" +
            "<Beats><Beat id=\"0\"><Rhythm ref=\"0\"/><Notes>0 1</Notes></Beat>" +
            "<Beat id=\"1\"><Rhythm ref=\"1\"/><Notes>2</Notes></Beat></Beats>" +
            "<Notes>" + GpNote(0, 0, 3, 41) + GpNote(1, 5, 0, 64) + GpNote(2, 3, 2, 57) + "</Notes>" +
            "<Rhythms><Rhythm id=\"0\"><NoteValue>Half</NoteValue></Rhythm>" +
            "<Rhythm id=\"1\"><NoteValue>Quarter</NoteValue></Rhythm></Rhythms></GPIF>";
        using var dir = new Build.TempDir();
        var path = dir.File("song" + GpDirectImporter.Extension);
        WriteZip(path, "Content/score.gpif", gpif);

        // The importer reads the Content/score.gpif entry written above.
        var score = GpDirectImporter.Import(path);

        var track = Assert.Single(score.Tracks);
        // GPIF lists the tuning from low to high, and the score stores it from high to low, so
        // index 0 is the high E (64).
        Assert.Equal([64, 59, 55, 50, 45, 38], track.Tuning.StringPitches.Select(p => p.MidiNumber));
        Assert.Equal(new TimeSignature(3, 4), score.TimeSignature);
        // The first master bar sets the score's signature, and a different one later becomes a
        // change on that measure.
        Assert.Equal(new TimeSignature(6, 8), track.Measures[1].TimeSignatureChange);
        var beats = track.Measures[0].MelodyBeats;
        // GP string 0 (the low string) becomes index 5 and GP string 5 becomes index 0, so the
        // index is 5 minus the GP string; the third note, on GP string 3, lands on index 2.
        Assert.Equal([(5, 3), (0, 0)], beats[0].Notes.Select(n => (n.StringIndex, n.Fret)));
        Assert.Equal([(2, 2)], beats[1].Notes.Select(n => (n.StringIndex, n.Fret)));
        Assert.Equal(DurationBase.Half, beats[0].Duration.Base);
    }

    [Fact]
    public void Gp_import_rejects_a_zip_without_gpif_and_a_gpif_with_another_root()
    {
        using var dir = new Build.TempDir();
        // a.gp has no Content/score.gpif entry, and b.gp has one whose root element is Song and
        // not GPIF.
        WriteZip(dir.File("a.gp"), "Content/other.xml", "<GPIF/>");
        WriteZip(dir.File("b.gp"), "Content/score.gpif", "<Song/>");

        Assert.Throws<GpDirectImportException>(() => GpDirectImporter.Import(dir.File("a.gp")));
        Assert.Throws<GpDirectImportException>(() => GpDirectImporter.Import(dir.File("b.gp")));
    }

    /// <summary>
    /// Every note is voice 5 on staff 2 with a duration of 1. Only the type and the dot vary, so
    /// they are what set the expected lengths below.
    /// </summary>
    private static string TabNote(string step, int octave, string type, int str, int fret, bool chord = false, bool dot = false, string technical = "") =>
        $"<note>{(chord ? "<chord/>" : "")}<pitch><step>{step}</step><octave>{octave}</octave></pitch><duration>1</duration>" +
        $"<voice>5</voice><type>{type}</type>{(dot ? "<dot/>" : "")}<staff>2</staff>" +
        $"<notations><technical><string>{str}</string><fret>{fret}</fret>{technical}</technical></notations></note>";

    /// <summary>
    /// Wraps the given measures in a single part P1 of a partwise score and imports it from a temp
    /// file.
    /// </summary>
    private static Score ImportMusicXml(string measures)
    {
        using var dir = new Build.TempDir();
        var path = dir.File("song.musicxml");
        File.WriteAllText(path, "<score-partwise version=\"3.1\"><part id=\"P1\">" + measures + "</part></score-partwise>");
        return MusicXmlImporter.Import(path);
    }

    [Fact]
    public void MusicXml_import_reads_tab_staff_notes_and_durations()
    {
        // Staff 1 (standard notation) must be skipped; only the TAB staff (2) is read.
        var score = ImportMusicXml("<measure number=\"1\">" +
            "<attributes><divisions>2</divisions><time><beats>3</beats><beat-type>4</beat-type></time></attributes>" +
            "<note><pitch><step>C</step><octave>5</octave></pitch><duration>6</duration><type>half</type><staff>1</staff></note>" +
            TabNote("G", 3, "quarter", 3, 0, dot: true) + TabNote("B", 3, "quarter", 2, 0, chord: true, dot: true) +
            TabNote("D", 4, "eighth", 2, 3) + TabNote("A", 2, "quarter", 5, 0) +
            "</measure>");

        Assert.Equal(new TimeSignature(3, 4), score.TimeSignature);
        var beats = score.Tracks[0].Measures[0].MelodyBeats;
        // MusicXML string 3 becomes index 2, so the index is the string number minus 1, and the
        // note marked chord joins the beat before it.
        Assert.Equal([(2, 0), (1, 0)], beats[0].Notes.Select(n => (n.StringIndex, n.Fret)));
        Assert.Equal([(1, 3)], beats[1].Notes.Select(n => (n.StringIndex, n.Fret)));
        Assert.Equal([(4, 0)], beats[2].Notes.Select(n => (n.StringIndex, n.Fret)));
        // With divisions 2, a duration of 1 would be an eighth, yet the dotted quarter comes out
        // as 3/8. The lengths follow type and dot, and the skipped staff-1 half note adds no beat.
        Assert.Equal([new Rational(3, 8), new Rational(1, 8), new Rational(1, 4)], beats.Select(b => b.Duration.Length()));
    }

    [Fact]
    public void MusicXml_import_flags_a_pull_off_only_where_it_starts()
    {
        // 7 pull-off 5, then 8: the 5 ends the pull-off and the 8 is struck again.
        var score = ImportMusicXml("<measure number=\"1\"><attributes><divisions>1</divisions></attributes>" +
            TabNote("B", 3, "quarter", 1, 7, technical: "<pull-off type=\"start\">P</pull-off>") +
            TabNote("A", 3, "quarter", 1, 5, technical: "<pull-off type=\"stop\"/>") +
            TabNote("C", 4, "half", 1, 8) + "</measure>");

        // Only the note where the pull-off starts is flagged. The stop note and the next note are
        // struck normally.
        Assert.Equal([true, false, false], score.Tracks[0].Measures[0].MelodyBeats.Select(b => b.Notes[0].Effects.PullOff));
    }

    [Fact]
    public void MusicXml_import_reads_DC_al_Fine_words_as_a_jump_not_as_Fine()
    {
        var score = ImportMusicXml("<measure number=\"1\">" + TabNote("E", 4, "whole", 1, 0) +
            "<direction><direction-type><words>D.C. al Fine</words></direction-type></direction></measure>");

        // The words become the DaCapoAlFine jump, not a Fine on this measure.
        Assert.Equal(JumpDirectiveKind.DaCapoAlFine, score.Tracks[0].Measures[0].JumpDirective);
    }

    [Fact]
    public void MusicXml_import_rejects_a_file_that_is_not_score_partwise()
    {
        using var dir = new Build.TempDir();
        var path = dir.File("timewise.xml");
        File.WriteAllText(path, "<score-timewise version=\"3.1\"><measure number=\"1\"/></score-timewise>");

        // A timewise score is refused with the importer's own exception.
        Assert.Throws<MusicXmlImportException>(() => MusicXmlImporter.Import(path));
    }
}
