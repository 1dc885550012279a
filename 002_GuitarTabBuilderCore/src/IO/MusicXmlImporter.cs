/*
 * Reads a MusicXML score-partwise file into a Score with a single guitar track, taking only staff
 * 2 notes that carry string and fret. Import loads the XML and Convert checks the root, the part,
 * the measures and that tab data exists, then maps the title and creators to credits and a running
 * header. Each measure goes through ParseMeasure, which fills voice lanes, key, time, tempo,
 * section and jump marks and cejilla text. One ParseContext is shared across all measures. It
 * carries divisions, the first key, time and tempo, per-voice pitch sums and pending grace data.
 * After every measure is read, lanes are swapped by average pitch and score-wide sanitize passes
 * run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.Core.IO;

/// <summary>
/// MusicXML score-partwise をインポートして Score にマッピングする。
/// staff 2 の音符のうちタブ譜情報 (technical/string + fret) を持つものを取り込む。
/// </summary>
public static class MusicXmlImporter
{
    /// <summary>
    /// Standard file-dialog filter of description and pattern pairs, with a MusicXML entry and an
    /// all-files entry.
    /// </summary>
    public const string DialogFilter =
        "MusicXML files (*.xml;*.musicxml)|*.xml;*.musicxml|All files (*.*)|*.*";

    /// <summary>
    /// Loads the file and hands the document to Convert. Structural problems raise
    /// MusicXmlImportException, while file and XML parse errors come straight from XmlReader.
    /// </summary>
    public static Score Import(string path)
    {
        // Ignore lets files with a DOCTYPE load without processing the DTD. The reader default,
        // Prohibit, would throw on them.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore, // Guitar Pro 等が生成する DOCTYPE を無視
            IgnoreComments = true,
            IgnoreProcessingInstructions = false,
            IgnoreWhitespace = true,
        };
        // The reader is disposed when the method returns, after XDocument.Load has read it fully.
        using var reader = XmlReader.Create(path, settings);
        var doc = XDocument.Load(reader);
        return Convert(doc);
    }

    /// <summary>
    /// The order of steps matters here: voice roles can only be assigned once every measure's
    /// pitches are collected, and the sanitize passes run on the finished track.
    /// </summary>
    private static Score Convert(XDocument doc)
    {
        // Only the local name is compared, so a namespaced score-partwise root is accepted too.
        var root = doc.Root ?? throw new MusicXmlImportException("ルート要素がありません");
        if (root.Name.LocalName != "score-partwise")
        {
            throw new MusicXmlImportException("score-partwise 形式のみ対応 (timewise は未対応)");
        }

        var score = new Score();

        // メタデータ
        score.Title = root.Element("work")?.Element("work-title")?.Value.Trim() ?? "";
        var ident = root.Element("identification");
        if (ident != null)
        {
            // Every creator with non-empty text becomes a visible credit, duplicates included.
            // Arranger and transcriber share one label, as do lyricist and poet, and any other
            // type gets an empty label.
            foreach (var creator in ident.Elements("creator"))
            {
                var type = (string?)creator.Attribute("type") ?? "";
                var value = creator.Value.Trim();
                if (string.IsNullOrEmpty(value)) continue;
                var label = type switch
                {
                    "composer" => "Music by",
                    "arranger" => "Arranged by",
                    "transcriber" => "Arranged by",
                    "lyricist" => "Lyrics by",
                    "poet" => "Lyrics by",
                    _ => "",
                };
                score.Credits.Add(new CreditLine
                {
                    Label = label,
                    Name = value,
                    Visible = true,
                });
            }
        }
        // Takes the first non-empty creator in the order composer, arranger, transcriber. For
        // example, a file with only a transcriber uses that name; without an identification
        // element the value is null.
        var primaryComposer = ident != null ? FindCreator(ident, "composer", "arranger", "transcriber") : null;
        score.RunningHeader = Score.BuildRunningHeaderDefault(score.Title, primaryComposer);

        // Only the first part element is read, so any later parts are ignored.
        var part = root.Element("part") ?? throw new MusicXmlImportException("part 要素がありません");
        var mxlMeasures = part.Elements("measure").ToList();
        if (mxlMeasures.Count == 0)
        {
            throw new MusicXmlImportException("measure 要素がありません");
        }

        // タブ譜 (technical/string + fret) の存在チェック
        var hasTab = part.Descendants("technical")
            .Any(t => t.Element("string") != null && t.Element("fret") != null);
        // The check covers the whole part and does not look at staff, so one technical element
        // with string and fret anywhere is enough to pass.
        if (!hasTab)
        {
            throw new MusicXmlImportException(
                "タブ譜情報 (string / fret) が見つかりません。\n" +
                "Guitar Pro 等でタブ譜を含めて MusicXML を書き出してください。");
        }

        // Tuning and capo are fixed, because nothing in the file is read for them.
        var track = new Track { Name = "Guitar", Tuning = TuningPresets.Standard, CapoFret = 0 };
        score.Tracks.Add(track);

        // A single context for all measures lets divisions, the first-seen signatures and a
        // pending grace note carry across measure boundaries.
        var ctx = new ParseContext();
        foreach (var mxl in mxlMeasures)
        {
            var m = ParseMeasure(mxl, ctx);
            track.Measures.Add(m);
        }

        // If no key, time or metronome was found, the Score keeps its own default for that value.
        if (ctx.FirstKey is { } k) score.KeySignature = k;
        if (ctx.FirstTime is { } ts) score.TimeSignature = ts;
        if (ctx.FirstTempo is { } t) score.Tempo = t;

        AssignVoiceRoles(track, ctx);

        // To Coda 指示のある小節からは Coda 記号を外す
        foreach (var m in track.Measures)
        {
            // A measure that has both a To Coda instruction and a Coda symbol keeps only the jump
            // instruction.
            if (m.ToCodaDirective.HasFlag(ToCodaDirectiveKind.ToCoda) && m.SectionMark == SectionMarkKind.Coda)
            {
                m.SectionMark = SectionMarkKind.None;
            }
        }

        // These passes need the complete score, because ties, slides and forward connections span
        // measures.
        score.SanitizeOrphanForwardConnections();
        score.SanitizeTieChainEffects();
        score.NormalizeSlideDirections();

        return score;
    }

    private static Measure ParseMeasure(XElement mxlMeasure, ParseContext ctx)
    {
        var m = new Measure();

        // Taken before this measure's attributes are read, so a measure counts as "first" until
        // some measure has set a key. If the opening measures have no key, metronomes in them can
        // still set the initial tempo.
        var isFirstMeasure = !ctx.FirstKey.HasValue;

        var attr = mxlMeasure.Element("attributes");
        if (attr != null)
        {
            // Only a positive value replaces the stored divisions, and the value persists into
            // later measures until it is changed.
            var divs = (int?)attr.Element("divisions");
            if (divs is { } d && d > 0)
            {
                ctx.Divisions = d;
            }

            var keyElem = attr.Element("key");
            if (keyElem != null)
            {
                // A missing fifths element means 0, and a missing mode means major. Any mode other
                // than "minor" (case-insensitive) is treated as major.
                var fifths = (int?)keyElem.Element("fifths") ?? 0;
                var modeStr = (string?)keyElem.Element("mode") ?? "major";
                var mode = modeStr.ToLowerInvariant() == "minor" ? KeyMode.Minor : KeyMode.Major;
                var newKey = new KeySignature(fifths, mode);
                // The first key becomes the score key. Every later key element is recorded as a
                // change on its measure, even when it repeats the current key.
                if (!ctx.FirstKey.HasValue)
                {
                    ctx.FirstKey = newKey;
                }
                else
                {
                    m.KeySignatureChange = newKey;
                }
            }

            var timeElem = attr.Element("time");
            if (timeElem != null)
            {
                // A missing beats or beat-type element defaults to 4, so an empty time element
                // yields 4/4.
                var beats = (int?)timeElem.Element("beats") ?? 4;
                var beatType = (int?)timeElem.Element("beat-type") ?? 4;
                var newTs = new TimeSignature(beats, beatType);
                if (!ctx.FirstTime.HasValue)
                {
                    ctx.FirstTime = newTs;
                }
                else
                {
                    m.TimeSignatureChange = newTs;
                }
            }
        }

        // notes
        ParseNotesIntoMeasure(mxlMeasure, m, ctx);

        // direction (リハ番号 / Segno / Coda / テンポ / ジャンプ記号) を処理
        foreach (var dir in mxlMeasure.Elements())
        {
            // Directions are handled after the notes so that tempo changes can attach to beats
            // that already exist. Their position inside the measure is not tracked.
            if (dir.Name.LocalName == "direction")
            {
                ProcessDirection(dir, m, ctx, isFirstMeasure);
            }
        }

        // <words> のセーハ指示を解釈
        InterpretMeasureWords(
                mxlMeasure.Descendants("words")
                        .Select(w => w.Value.Trim())
                        .Where(s => s.Length > 0)
                        .ToList(),
                m);

        // The words scan above uses Descendants, so direction words are seen both here and by
        // InterpretJumpWords.
        return m;
    }

    /// <summary>
    /// The target is the first beat of the Melody lane, or else Bass, or else Other. A measure with
    /// no beats loses the tempo change silently. Lanes are still in voice-number order at this
    /// point, because AssignVoiceRoles runs only after all measures are parsed.
    /// </summary>
    private static void ApplyMeasureStartTempoChange(Measure measure, double bpm)
    {
        // 小節先頭拍 (旋律優先) にテンポ変化を付ける
        var targetList = measure.MelodyBeats.Count > 0
            ? measure.MelodyBeats
            : measure.BassBeats.Count > 0
                ? measure.BassBeats
                : measure.OtherBeats;
        if (targetList.Count == 0) return;
        targetList[0].TempoChange = bpm;
    }

    private static void ProcessDirection(
            XElement direction, Measure measure, ParseContext ctx, bool isFirstMeasure)
    {
        // テンポ変化 / リハ番号 / Segno / Coda / Metronome を拾う
        foreach (var dt in direction.Elements("direction-type"))
        {
            foreach (var child in dt.Elements())
            {
                switch (child.Name.LocalName)
                {
                    case "rehearsal":
                    {
                        // A rehearsal element with empty or whitespace-only text adds no marker.
                        var letter = child.Value.Trim();
                        if (letter.Length > 0)
                        {
                            measure.Markers.Add(new MeasureMarker
                            {
                                Kind = MeasureMarkerKind.RehearsalLetter,
                                Text = letter,
                            });
                        }
                        break;
                    }
                    case "segno":
                        // SectionMark holds one value, so a later segno or coda in the same
                        // measure replaces an earlier one.
                        measure.SectionMark = SectionMarkKind.Segno;
                        break;
                    case "coda":
                        measure.SectionMark = SectionMarkKind.Coda;
                        break;
                    case "metronome":
                    {
                        var perMin = (double?)child.Element("per-minute");
                        if (perMin is { } bpm)
                        {
                            // Only the first metronome seen while the first-measure flag holds
                            // becomes the score tempo. Every later one becomes a beat tempo
                            // change. For example, a first measure with 120 and then 90 gives
                            // Tempo 120 and a TempoChange of 90 on its first beat.
                            if (isFirstMeasure && !ctx.FirstTempo.HasValue)
                            {
                                ctx.FirstTempo = bpm;
                            }
                            else
                            {
                                ApplyMeasureStartTempoChange(measure, bpm);
                            }
                        }
                        break;
                    }
                    case "words":
                    {
                        InterpretJumpWords(child.Value, measure);
                        break;
                    }
                }
            }
        }

        // sound の tocoda/dacapo/dalsegno/fine 属性
        foreach (var sound in direction.Elements("sound"))
        {
            // Any tocoda attribute counts, whatever its value, and the flag is combined with
            // earlier flags by OR.
            if ((string?)sound.Attribute("tocoda") is not null)
            {
                measure.ToCodaDirective |= ToCodaDirectiveKind.ToCoda;
            }

            // Sound attributes set a jump only when no jump exists yet from earlier words or
            // directions. Within one sound element a later check wins, so fine overrides dalsegno,
            // which overrides dacapo. Dacapo and fine need the value "yes", while dalsegno only
            // needs the attribute to be present.
            if (measure.JumpDirective == JumpDirectiveKind.None)
            {
                if (string.Equals((string?)sound.Attribute("dacapo"), "yes", StringComparison.OrdinalIgnoreCase))
                {
                    measure.JumpDirective = JumpDirectiveKind.DaCapo;
                }
                if ((string?)sound.Attribute("dalsegno") is not null)
                {
                    // Becomes al Coda when a To Coda flag was already set on this measure, by
                    // words or by a tocoda attribute handled earlier.
                    measure.JumpDirective = measure.ToCodaDirective.HasFlag(ToCodaDirectiveKind.ToCoda)
                            ? JumpDirectiveKind.DalSegnoAlCoda
                            : JumpDirectiveKind.DalSegno;
                }
                if (string.Equals((string?)sound.Attribute("fine"), "yes", StringComparison.OrdinalIgnoreCase))
                {
                    measure.JumpDirective = JumpDirectiveKind.Fine;
                }
            }
        }
    }

    /// <summary>
    /// Unlike sound attributes, recognized words overwrite any jump already stored on the measure.
    /// </summary>
    private static void InterpretJumpWords(string raw, Measure measure)
    {
        // D.C. / D.S. / to Coda / Fine などの音楽トークンを認識
        var t = raw.Trim();
        if (t.Length == 0) return;
        var lower = t.ToLowerInvariant();

        // "to coda" anywhere in the text wins and ends the check, so nothing in the same text is
        // read as a jump.
        if (lower.Contains("to coda"))
        {
            measure.ToCodaDirective |= ToCodaDirectiveKind.ToCoda;
            return;
        }

        // Matching is by prefix on the lowercased text, and "al coda" is tested before "al fine".
        // For example, "D.C. al Fine" gives DaCapoAlFine.
        if (lower.StartsWith("d.c."))
        {
            measure.JumpDirective = lower.Contains("al coda")
                    ? JumpDirectiveKind.DaCapoAlCoda
                    : lower.Contains("al fine")
                            ? JumpDirectiveKind.DaCapoAlFine
                            : JumpDirectiveKind.DaCapo;
            return;
        }

        if (lower.StartsWith("d.s."))
        {
            measure.JumpDirective = lower.Contains("al coda")
                    ? JumpDirectiveKind.DalSegnoAlCoda
                    : lower.Contains("al fine")
                            ? JumpDirectiveKind.DalSegnoAlFine
                            : JumpDirectiveKind.DalSegno;
            return;
        }

        // Text that is exactly "fine" or ends in " fine" also matches, so a bare "al Fine" sets
        // Fine as well.
        if (lower == "fine" || lower.EndsWith(" fine"))
        {
            measure.JumpDirective = JumpDirectiveKind.Fine;
        }
    }

    /// <summary>
    /// The list holds the trimmed, non-empty words text of the whole measure in document order.
    /// </summary>
    private static void InterpretMeasureWords(List<string> wordsList, Measure measure)
    {
        if (wordsList.Count == 0) return;

        // B I / B II etc: ローマ数字でセーハ位置を指定
        var cejillaFret = 0;
        foreach (var s in wordsList)
        {
            // The prefix test is case-sensitive. For "B VII--|", the trailing dashes, bars and
            // spaces are removed, leaving "VII", which gives 7. The first valid numeral in the
            // list wins.
            if (s.StartsWith("B ", StringComparison.Ordinal))
            {
                var roman = s.Substring(2).TrimEnd('-', '|', ' ');
                var n = TryParseRoman(roman);
                if (n > 0)
                {
                    cejillaFret = n;
                    break;
                }
            }
        }
        if (cejillaFret > 0)
        {
            var first = FindFirstNoteBeat(measure);
            if (first != null)
            {
                // The cejilla text is the prefix followed by the fret number. It goes on the first
                // beat with notes, or on the fallback beat.
                first.CejillaText = MusicConstants.CejillaFullPrefix + cejillaFret;
            }
        }

        // 末尾の `|` はセーハ終端の規約
        var last = wordsList[^1];
        // Only the last words string is checked for the end marker, and separately from the start.
        // "B V|" therefore starts and ends a cejilla in one measure, and a bare "|" ends one begun
        // earlier.
        if (last.EndsWith("|", StringComparison.Ordinal))
        {
            var lastBeat = FindLastNoteBeat(measure);
            if (lastBeat != null)
            {
                lastBeat.CejillaEnd = true;
            }
        }
    }

    private static int TryParseRoman(string s)
    {
        s = s.Trim().ToUpperInvariant();
        return s switch
        {
            "I" => 1,
            "II" => 2,
            "III" => 3,
            "IV" => 4,
            "V" => 5,
            "VI" => 6,
            "VII" => 7,
            "VIII" => 8,
            "IX" => 9,
            "X" => 10,
            "XI" => 11,
            "XII" => 12,
            _ => 0,
        };
    }

    /// <summary>
    /// First looks for a beat with notes, scanning the Melody, Bass and Other lanes in order. If
    /// none has notes, it falls back to the first beat of the first non-empty lane, which may be a
    /// rest. It returns null only when the measure has no beats.
    /// </summary>
    private static Beat? FindFirstNoteBeat(Measure m)
    {
        foreach (var list in new[] { m.MelodyBeats, m.BassBeats, m.OtherBeats })
        {
            foreach (var b in list)
            {
                if (b.Notes.Count > 0) return b;
            }
        }
        Beat? fallback = null;
        foreach (var list in new[] { m.MelodyBeats, m.BassBeats, m.OtherBeats })
        {
            if (list.Count > 0)
            {
                fallback = list[0];
                break;
            }
        }
        return fallback;
    }

    private static Beat? FindLastNoteBeat(Measure m)
    {
        // Lanes are scanned in reverse, Other then Bass then Melody, each from its end. "Last"
        // therefore means last in that lane order, not last in time. There is no rest fallback.
        for (var i = 2; i >= 0; i--)
        {
            var list = i == 0 ? m.MelodyBeats : i == 1 ? m.BassBeats : m.OtherBeats;
            for (var j = list.Count - 1; j >= 0; j--)
            {
                if (list[j].Notes.Count > 0)
                {
                    return list[j];
                }
            }
        }
        return null;
    }

    private static void ParseNotesIntoMeasure(
            XElement mxlMeasure, Measure measure, ParseContext ctx)
    {
        // voice ごとに Beat を割り当てて 3 Lane に分配
        var perVoice = new Dictionary<int, List<Beat>>();
        // These remember the last non-chord beat and its voice, so that chord notes can join it.
        Beat? currentBeat = null;
        var currentVoice = 0;

        foreach (var noteElem in mxlMeasure.Elements())
        {
            if (noteElem.Name.LocalName != "note") continue;

            // staff 2 (下段 / TAB) の note のみ採用
            var staff = (int?)noteElem.Element("staff") ?? 1;
            if (staff != 2) continue;

            // A missing voice element is treated as voice 5.
            var voice = (int?)noteElem.Element("voice") ?? 5;
            var isChord = noteElem.Element("chord") != null;
            var isRest = noteElem.Element("rest") != null;
            var isGrace = noteElem.Element("grace") != null;

            // Grace notes never create beats. They only record a fret that the next main beat
            // takes.
            if (isGrace)
            {
                ApplyGracePending(noteElem, ctx, perVoice, ref currentBeat, ref currentVoice, voice);
                continue;
            }

            // A chord note joins the previous beat only when its voice matches. Otherwise it
            // starts a new beat of its own.
            if (isChord && currentBeat != null && currentVoice == voice)
            {
                // chord なら前 Note の Beat に同時発音の Note を append
                AppendChordNoteToCurrentBeat(noteElem, currentBeat, ctx, voice);
                continue;
            }

            var beat = new Beat();

            // duration
            ApplyDurationToBeat(noteElem, beat, ctx);

            if (isRest)
            {
                beat.IsRest = true;
            }
            else
            {
                // A note without a usable string and fret still keeps its duration slot, as a
                // rest.
                var n = ParseNote(noteElem, ctx, voice);
                if (n != null)
                {
                    beat.Notes.Add(n);
                }
                else
                {
                    beat.IsRest = true;
                }
            }

            // notations の arpeggiate を Beat レベルに反映
            var notations = noteElem.Element("notations");
            if (notations != null)
            {
                var arpEl = notations.Element("arpeggiate");
                if (arpEl != null)
                {
                    // Only the note that starts a beat is checked. Arpeggiate marks on chord notes
                    // are not read, and a missing direction means up.
                    var dir = ((string?)arpEl.Attribute("direction") ?? "up").ToLowerInvariant();
                    beat.Arpeggio = dir == "down" ? ArpeggioDirection.Down : ArpeggioDirection.Up;
                }
            }

            // voice 別 Beat バケットに追加
            if (!perVoice.TryGetValue(voice, out var bucket))
            {
                // Creates the voice's bucket the first time that voice appears in this measure.
                perVoice[voice] = bucket = new List<Beat>();
            }
            bucket.Add(beat);
            // After this, any grace fret still pending is moved onto this beat's first note.
            currentBeat = beat;
            currentVoice = voice;

            // grace の直後のメイン音に grace 設定を消化
            ConsumeGracePending(ctx, beat);
        }

        // voice → Melody / Bass / Other レーンへ分配 (voice 番号順に詰める)
        var orderedVoices = perVoice.Keys.OrderBy(v => v).ToList();
        // Voices are sorted per measure. The lowest goes to Melody, the next to Bass and the rest
        // to Other; for example, voices {2,5,6} give 2, 5 and 6 in that order. A measure holding
        // only voice 5 puts it in Melody.
        for (var i = 0; i < orderedVoices.Count; i++)
        {
            var voice = orderedVoices[i];
            var beats = perVoice[voice];
            switch (i)
            {
                case 0: measure.MelodyBeats.AddRange(beats); break;
                case 1: measure.BassBeats.AddRange(beats); break;
                default: measure.OtherBeats.AddRange(beats); break;
            }
        }
    }

    /// <summary>
    /// Only a grace note with a fret sets pending data, and a later grace overwrites an earlier
    /// one. A slash of "no" means on the beat, while a missing slash or any other value means
    /// before the beat.
    /// </summary>
    private static void ApplyGracePending(
            XElement graceElem, ParseContext ctx,
            Dictionary<int, List<Beat>> buckets, ref Beat? currentBeat, ref int currentVoice, int voice)
    {
        // grace の technical fret を保留しておく
        var notations = graceElem.Element("notations");
        var tech = notations?.Element("technical");
        var graceFret = (int?)tech?.Element("fret");
        if (graceFret != null)
        {
            ctx.GracePendingFret = graceFret;
            // grace の slash 属性から on-beat / before-beat を把握
            var slash = (string?)graceElem.Element("grace")?.Attribute("slash");
            ctx.GracePendingOnBeat = string.Equals(slash, "no", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Pending data lives in the shared context, so it can cross a measure boundary. The next main
    /// beat in any voice clears it. If that beat is a rest, the grace is dropped.
    /// </summary>
    private static void ConsumeGracePending(ParseContext ctx, Beat beat)
    {
        if (ctx.GracePendingFret == null) return;
        // Beat の最初の Note に grace を反映
        if (beat.Notes.Count > 0)
        {
            beat.Notes[0].Effects.GraceFret = ctx.GracePendingFret;
            beat.Notes[0].Effects.GraceOnBeat = ctx.GracePendingOnBeat;
        }
        ctx.GracePendingFret = null;
        ctx.GracePendingOnBeat = false;
    }

    /// <summary>
    /// A chord note that cannot be parsed is ignored. IsRest is cleared because the starting note
    /// may have fallen back to a rest.
    /// </summary>
    private static void AppendChordNoteToCurrentBeat(
            XElement noteElem, Beat beat, ParseContext ctx, int voice)
    {
        var n = ParseNote(noteElem, ctx, voice);
        if (n == null) return;
        beat.Notes.Add(n);
        beat.IsRest = false;
    }

    /// <summary>
    /// Returns null unless the technical element has both string and fret in range, and callers
    /// then treat the note as a rest.
    /// </summary>
    private static Note? ParseNote(XElement noteElem, ParseContext ctx, int voice)
    {
        var notations = noteElem.Element("notations");
        var tech = notations?.Element("technical");
        if (tech == null) return null;

        var str = (int?)tech.Element("string");
        var fret = (int?)tech.Element("fret");
        if (str == null || fret == null) return null;

        // MusicXML の string は 1..6。StringIndex は 0..5
        var stringIndex = str.Value - 1;
        if (stringIndex < 0 || stringIndex >= MusicConstants.GuitarStringCount) return null;

        if (fret.Value < 0 || fret.Value > MusicConstants.MaxFret)
        {
            return null; // 不正 fret は捨てる
        }

        var n = new Note
        {
            StringIndex = stringIndex,
            Fret = fret.Value,
        };

        // pitch (voice の平均音高の推定用)
        var pitchElem = noteElem.Element("pitch");
        // Pitch is added only for notes that passed the checks above. It feeds the per-voice
        // averages used by AssignVoiceRoles.
        if (pitchElem != null)
        {
            var midi = PitchToMidi(pitchElem);
            // Results of 0 or less, such as C in octave -1, are not counted.
            if (midi > 0)
            {
                ctx.AccumulateVoicePitch(voice, midi);
            }
        }

        // notations > tied / slur / slide / glissando / technical / articulations / ornaments
        if (notations != null)
        {
            ApplyNoteEffects(notations, n);
        }

        return n;
    }

    /// <summary>
    /// MIDI number equals (octave + 1) × 12 + step semitone + alter. For example, C4 is 60, A4 is
    /// 69 and B flat 3 is 48 + 11 − 1 = 58. Missing parts default to C, 0 and octave 4, and an
    /// unknown step counts as C.
    /// </summary>
    private static int PitchToMidi(XElement pitchElem)
    {
        var step = ((string?)pitchElem.Element("step") ?? "C").ToUpperInvariant();
        var alter = (int?)pitchElem.Element("alter") ?? 0;
        var octave = (int?)pitchElem.Element("octave") ?? 4;

        var baseSemi = step switch
        {
            "C" => 0,
            "D" => 2,
            "E" => 4,
            "F" => 5,
            "G" => 7,
            "A" => 9,
            "B" => 11,
            _ => 0,
        };

        return (octave + 1) * 12 + baseSemi + alter;
    }

    private static void ApplyNoteEffects(XElement notations, Note note)
    {
        // tied / slur / slide / glissando / harmonic / fingering / hammer-on / pull-off / accent / staccato / trill / vibrato
        if (notations.Elements("tied").FirstOrDefault(t => (string?)t.Attribute("type") == "start") != null)
        {
            // Only a tie start is recorded, and tie stops are ignored.
            note.Effects.Tie = true;
        }

        foreach (var slur in notations.Elements("slur"))
        {
            var type = (string?)slur.Attribute("type");
            // A note can be both a slur end and a slur start when it carries both elements.
            if (type == "start") note.Effects.SlurStart = true;
            else if (type == "stop") note.Effects.SlurEnd = true;
        }

        if (notations.Elements("slide").FirstOrDefault(s => (string?)s.Attribute("type") == "start") != null)
        {
            note.Effects.Slide = SlideType.ShiftUp; // 方向は取り込み後に正規化する
        }
        else if (notations.Elements("glissando").FirstOrDefault(g => (string?)g.Attribute("type") == "start") != null)
        {
            // A slide start takes precedence over a glissando. Either way the direction is a
            // placeholder that NormalizeSlideDirections settles at the end of Convert.
            note.Effects.Slide = SlideType.LegatoUp;
        }

        // technical
        var tech = notations.Element("technical");
        if (tech != null)
        {
            // Only natural harmonics are recognized, and other harmonic kinds leave the effect
            // unchanged.
            var harmonic = tech.Element("harmonic");
            if (harmonic != null)
            {
                var natural = harmonic.Element("natural");
                if (natural != null)
                {
                    note.Effects.Harmonic = HarmonicType.Natural;
                }
            }
            // Only the first fingering element is read. A missing element or any letter other than
            // p, i, m or a gives None.
            var fingering = tech.Element("fingering")?.Value.Trim().ToLowerInvariant();
            note.Effects.Fingering = fingering switch
            {
                "p" => Fingering.Thumb,
                "i" => Fingering.Index,
                "m" => Fingering.Middle,
                "a" => Fingering.Annular,
                _ => Fingering.None,
            };
            if (tech.Elements("hammer-on").Any(h => (string?)h.Attribute("type") == "start")) note.Effects.HammerOn = true;
            if (tech.Elements("pull-off").Any(p => (string?)p.Attribute("type") == "start")) note.Effects.PullOff = true;
        }

        // articulations
        var arts = notations.Element("articulations");
        if (arts != null)
        {
            if (arts.Element("accent") != null) note.Effects.Accent = true;
            if (arts.Element("staccato") != null) note.Effects.Staccato = true;
        }

        // ornaments
        var ornaments = notations.Element("ornaments");
        if (ornaments != null)
        {
            if (ornaments.Element("wavy-line") != null || ornaments.Element("trill-mark") != null)
            {
                // The trill fret is the note fret plus the default interval, whichever of
                // wavy-line or trill-mark is present.
                note.Effects.TrillFret = note.Fret + MusicConstants.DefaultTrillFretInterval; // デフォルト全音上
            }
            if (ornaments.Element("vibrato") != null) note.Effects.Vibrato = true;
        }

        // Runs after every effect is set, so it sees the final harmonic and fret.
        note.NormalizeHarmonic();
    }

    /// <summary>
    /// Length comes from the symbolic type, dots and time-modification. Neither the duration
    /// element nor the stored divisions are used.
    /// </summary>
    private static void ApplyDurationToBeat(XElement noteElem, Beat beat, ParseContext ctx)
    {
        // A missing type, which is common on whole-measure rests, is read as a quarter.
        var typeStr = (string?)noteElem.Element("type") ?? "quarter";
        var b = ParseDurationBase(typeStr);
        var dots = noteElem.Elements("dot").Count();
        var timeMod = ParseTuplet(noteElem);
        beat.Duration = new Duration
        {
            Base = b,
            Dots = dots,
            Tuplet = timeMod,
        };
    }

    /// <summary>
    /// Types outside whole through 64th, such as breve or 128th, become a quarter.
    /// </summary>
    private static DurationBase ParseDurationBase(string s) => s switch
    {
        "whole" => DurationBase.Whole,
        "half" => DurationBase.Half,
        "quarter" => DurationBase.Quarter,
        "eighth" => DurationBase.Eighth,
        "16th" => DurationBase.Sixteenth,
        "32nd" => DurationBase.ThirtySecond,
        "64th" => DurationBase.SixtyFourth,
        _ => DurationBase.Quarter,
    };

    private static Tuplet? ParseTuplet(XElement noteElem)
    {
        var tm = noteElem.Element("time-modification");
        if (tm == null) return null;
        var actual = (int?)tm.Element("actual-notes") ?? 0;
        var normal = (int?)tm.Element("normal-notes") ?? 0;
        // Zero, missing or equal counts mean no tuplet. For example, actual 3 and normal 2 give a
        // triplet, while 2 and 2 give null.
        if (actual <= 0 || normal <= 0 || actual == normal) return null;
        // actual-notes 個を normal-notes 個ぶんの長さで演奏する (例: 3 in time of 2)
        return new Tuplet(actual, normal);
    }

    /// <summary>
    /// Compares the average pitch of the two lowest voice numbers over the whole piece. If the
    /// lower-numbered voice sounds lower, Melody and Bass are swapped in every measure. For
    /// example, averages of 45 and 64 cause a swap, while equal averages leave lanes as they are.
    /// </summary>
    private static void AssignVoiceRoles(Track track, ParseContext ctx)
    {
        // 平均ピッチで Melody / Bass を補正 (voice 番号の小さい側が低音なら Bass/Melody を入れ替える)
        var stats = ctx.VoiceMidiStats;
        // Fewer than two pitched voices leaves no comparison to make.
        if (stats.Count < 2) return;
        var first = stats.Keys.OrderBy(v => v).Take(2).ToList();
        var v1 = first[0];
        var v2 = first[1];
        var avg1 = stats[v1].Item2 > 0 ? stats[v1].Item1 / (double)stats[v1].Item2 : 0;
        var avg2 = stats[v2].Item2 > 0 ? stats[v2].Item1 / (double)stats[v2].Item2 : 0;
        if (avg1 < avg2)
        {
            // v1 のほうが低音側 → MelodyBeats と BassBeats を入れ替え (小節単位で交換)
            foreach (var m in track.Measures)
            {
                // Swaps list references, not contents, in each measure, including measures where
                // the lanes came from other voices.
                var tmp = m.MelodyBeats;
                m.MelodyBeats = m.BassBeats;
                m.BassBeats = tmp;
            }
        }
    }

    /// <summary>
    /// creator 要素を type 優先順で取り出す。第一候補が無ければ次を試す。
    /// </summary>
    internal static string? FindCreator(XElement ident, params string[] types)
    {
        // Types are tried in the given order. For each type, only the first creator of that type
        // is checked, so a blank first entry moves on to the next type instead of to a later
        // creator of the same type.
        foreach (var t in types)
        {
            var v = ident.Elements("creator")
                    .FirstOrDefault(c => (string?)c.Attribute("type") == t)?
                    .Value.Trim();
            if (!string.IsNullOrEmpty(v)) return v;
        }
        return null;
    }

    /// <summary>
    /// Mutable state for one Convert call. A new instance is made per import, so nothing leaks
    /// between files.
    /// </summary>
    private sealed class ParseContext
    {
        /// <summary>
        /// Starts at 1 and changes only through positive divisions values in attributes.
        /// </summary>
        public int Divisions = 1;
        /// <summary>
        /// Besides holding the score key, a null value marks that the first measure is still being
        /// parsed.
        /// </summary>
        public KeySignature? FirstKey;
        public TimeSignature? FirstTime;
        public double? FirstTempo;
        /// <summary>
        /// Sum and count of MIDI numbers per voice. The sum is a long, so long pieces cannot
        /// overflow it.
        /// </summary>
        public readonly Dictionary<int, (long Sum, int Count)> VoiceMidiStats = new();

        // grace の保留 (次の Beat に GraceFret を反映するために使う)
        public int? GracePendingFret;
        /// <summary>
        /// True when the pending grace note is played on the beat rather than before it.
        /// </summary>
        public bool GracePendingOnBeat;

        /// <summary>
        /// The first pitch creates (midi, 1) and later ones add to both parts. For example, 60 then
        /// 64 gives (124, 2), an average of 62.
        /// </summary>
        public void AccumulateVoicePitch(int voice, int midi)
        {
            if (!VoiceMidiStats.TryGetValue(voice, out var v))
            {
                VoiceMidiStats[voice] = (midi, 1);
            }
            else
            {
                VoiceMidiStats[voice] = (v.Item1 + midi, v.Item2 + 1);
            }
        }
    }
}
