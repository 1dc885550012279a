/*
 * Reads a Guitar Pro 7/8 ZIP archive, loads its score.gpif XML and builds a Score from the first
 * track only. Import opens the archive and passes the document to Convert. Convert builds a
 * ParseContext of id-indexed Bars, Voices, Beats, Notes and Rhythms, then walks the MasterBars in
 * order. Each master bar yields a Measure and stores per-slot beat lists and fermata offsets in
 * the context. Only after every bar is read are voice slots ranked by average MIDI pitch and moved
 * into melody, other and bass lists. Fermatas, tempo changes and the chord, barre and dynamics
 * cleanup all depend on those lists.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using GuitarTabBuilder.Core.Music;
using GuitarTabBuilder.Core.Models;

namespace GuitarTabBuilder.Core.IO;

/// <summary>
/// Guitar Pro 7/8 (.gp = ZIP + Content/score.gpif) を
/// アプリのドメインモデル Score に直接変換する。
/// </summary>
public static class GpDirectImporter
{
    public const string Extension = ".gp";
    /// <summary>
    /// Standard file-dialog filter string: display text and wildcard pattern pairs separated by
    /// '|'.
    /// </summary>
    public const string DialogFilter = "Guitar Pro files (*.gp)|*.gp|All files (*.*)|*.*";

    // GPIF のベンド値は 4 分音単位 (1 半音 = 50)。
    private const double GpBendRawPerQuarterTone = 25.0;

    // GP Slide フラグ（GP4/GP5 と同一のビット配置）
    private const int GpSlideFlagShiftSlide = 0x1;       // SlideShift: ピッチ差あり（in+up, in+down）
    private const int GpSlideFlagLegatoSlide = 0x2;      // SlideLegato: ピッチ差なし（in+out, hold）
    private const int GpSlideFlagOutDownwards = 0x4;     // SlideOutDownwards
    private const int GpSlideFlagOutUpwards = 0x8;       // SlideOutUpwards
    private const int GpSlideFlagInFromBelow = 0x10;     // SlideInFromBelow
    private const int GpSlideFlagInFromAbove = 0x20;     // SlideInFromAbove

    /// <summary>
    /// Bit masks tested against the integer in a note's Accent element; the heavy and normal bits
    /// both map to the single Accent effect.
    /// </summary>
    private const int GpAccentFlagStaccato = 0x1;
    private const int GpAccentFlagHeavyAccent = 0x4;
    private const int GpAccentFlagNormalAccent = 0x8;

    /// <summary>
    /// One tempo event. Bar is the zero-based master bar index, compared against the measure index.
    /// RatioPosition is the fraction of the bar where the event falls. QuarterBpm is already scaled
    /// by the reference multiplier.
    /// </summary>
    private readonly record struct TempoAutomation(int Bar, double RatioPosition, double QuarterBpm);

    // Tempo automation の Value は "テンポ 基準音価 index"。基準音価の倍率を掛けて 4 分音符基準の BPM に換算する。
    private static readonly double[] GpTempoReferenceMultipliers = { 1, 0.5, 1, 1.5, 2, 3 };
    /// <summary>
    /// Fermata offsets have their denominator multiplied by this, so "1/2" becomes the Rational 1/8
    /// that is compared against beat durations.
    /// </summary>
    private const int QuarterNotesPerWholeNote = 4;
    /// <summary>
    /// Fallback index used when a tempo value has no valid reference index; its multiplier is 1, so
    /// the tempo passes through unchanged.
    /// </summary>
    private const int GpTempoReferenceQuarter = 2;
    /// <summary>
    /// Tolerance for treating a tempo position as the bar start; bar-0 positions at or below it set
    /// Score.Tempo instead of a beat change.
    /// </summary>
    private const double GpTempoPositionEpsilon = 0.000001;

    /// <summary>
    /// Throws if the path is not a readable ZIP, if Content/score.gpif is absent, or if the XML or
    /// GPIF structure is invalid. The archive stays open until Convert has built the score.
    /// </summary>
    public static Score Import(string path)
    {
        // ZipFile.OpenRead throws for a missing or non-ZIP file; the using declaration disposes
        // the archive when Import returns.
        using var archive = ZipFile.OpenRead(path);
        var entry = archive.GetEntry("Content/score.gpif")
            ?? throw new GpDirectImportException(
                ".gp ファイル内に Content/score.gpif が見つかりません。\nGP7/GP8 形式のみ対応 (.gpx = GP6 バイナリは非対応)。");

        using var stream = entry.Open();
        // DTDs are ignored instead of processed, and whitespace and comment nodes are dropped so
        // element Value reads return only text content.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            IgnoreComments = true,
            IgnoreWhitespace = true,
        };
        using var reader = XmlReader.Create(stream, settings);
        // The whole document is loaded into memory before conversion, so later steps can follow id
        // references in any order.
        var doc = XDocument.Load(reader);
        return Convert(doc);
    }

    /// <summary>
    /// The order of steps matters. The track is parsed first so chord names are in the context
    /// before beats reference them. All master bars are read before voice roles are ranked over the
    /// whole score. Fermatas and tempo changes can only be placed once beats sit in their melody,
    /// other and bass lists.
    /// </summary>
    private static Score Convert(XDocument doc)
    {
        var root = doc.Root ?? throw new GpDirectImportException("GPIF ルート要素がありません");
        // Only a root element named GPIF is accepted; the namespace is not checked because
        // LocalName is compared.
        if (root.Name.LocalName != "GPIF")
        {
            throw new GpDirectImportException($"GPIF 形式ではありません (root={root.Name.LocalName})");
        }

        var ctx = new ParseContext(root);
        var score = new Score();
        FillScoreMetadata(root, score);
        var tempoAutomations = ParseTempoAutomations(root);

        // Only an automation at bar 0 and at position 0 (within epsilon) becomes the base tempo.
        // Because the list is sorted by bar, then position, checking element 0 is enough.
        // ApplyTempoAutomations skips the same case so it is not also written onto a beat.
        if (tempoAutomations.Count > 0 && tempoAutomations[0] is { Bar: 0, RatioPosition: <= GpTempoPositionEpsilon } first)
        {
            score.Tempo = first.QuarterBpm;
        }

        // A file with no tracks is rejected, while a file with no MasterBars yields a track with
        // no measures.
        var trackElems = root.Element("Tracks")?.Elements("Track").ToList() ?? [];
        if (trackElems.Count == 0)
        {
            throw new GpDirectImportException("Track 要素がありません");
        }

        // アプリは 1 ギター前提。最初のトラックのみ取り込む
        var track = ParseTrack(trackElems[0], ctx);
        score.Tracks.Add(track);

        var masterBars = root.Element("MasterBars")?.Elements("MasterBar").ToList() ?? [];
        for (var i = 0; i < masterBars.Count; i++)
        {
            // isFirst makes the first bar default to 4/4 and seeds the last-seen time, key and
            // swing used to detect changes in later bars.
            var measure = ParseMasterBar(masterBars[i], ctx, isFirst: i == 0);
            track.Measures.Add(measure);
        }

        // FirstTime and FirstSwingFeel are set whenever at least one master bar exists, because
        // the first bar always gets a time signature and a swing value; with no bars the score
        // keeps its defaults.
        if (ctx.FirstTime is { } firstTime)
        {
            score.TimeSignature = firstTime;
        }

        if (ctx.FirstSwingFeel is { } firstSwingFeel)
        {
            score.SwingFeel = firstSwingFeel;
        }

        // 調号はカポ分移調して保持する
        score.AutoConcertKey = false;

        // Keys are moved down by the capo amount: with capo 2, capoFret is -2 and every key
        // signature is passed to Transpose(-2).
        var capoFret = -track.CapoFret;
        if (ctx.FirstKey is { } firstKey)
        {
            score.KeySignature = firstKey.Transpose(capoFret);
        }

        // 途中の調号変更もカポ分移調する
        if (capoFret != 0)
        {
            // Only measures that recorded a change are rewritten; measures that inherit the key
            // carry no value of their own.
            foreach (var m in track.Measures)
            {
                if (m.KeySignatureChange is { } change)
                {
                    m.KeySignatureChange = change.Transpose(capoFret);
                }
            }
        }

        // Must run before the next three steps, since they read MelodyBeats, BassBeats and
        // OtherBeats, which stay empty until roles are assigned.
        AssignVoiceRoles(track, ctx);
        ApplyFermatas(track, ctx);
        ApplyTempoAutomations(track, score, tempoAutomations);
        FinalizeMelodyPrimaryChordCejillaDynamics(track);
        // Model-level cleanup runs last, on the fully assembled score with voices, fermatas and
        // tempo changes already in place.
        score.SanitizeOrphanForwardConnections();
        score.SanitizeTieChainEffects();
        score.NormalizeSlideDirections();
        return score;
    }

    /// <summary>
    /// Without a Score element, the title, credits and running header are left at their defaults.
    /// </summary>
    private static void FillScoreMetadata(XElement root, Score score)
    {
        var scoreElem = root.Element("Score");
        if (scoreElem == null)
        {
            return;
        }

        // A missing Title gives an empty title, never null.
        score.Title = (scoreElem.Element("Title")?.Value ?? "").Trim();

        // Blank or whitespace-only names add no credit line, so only fields with text appear.
        void AddCredit(string? name, string label)
        {
            var trimmed = name?.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return;
            }

            // GP の Score クレジットには可視性フラグがないため常に表示する
            score.Credits.Add(new CreditLine
            {
                Label = label,
                Name = trimmed,
                Visible = true,
            });
        }

        var artist = scoreElem.Element("Artist")?.Value;
        var music = scoreElem.Element("Music")?.Value;
        var lyricist = scoreElem.Element("Words")?.Value;
        var wordsAndMusic = scoreElem.Element("WordsAndMusic")?.Value;
        var tabber = scoreElem.Element("Tabber")?.Value;

        // The artist credit has an empty label. The order of these calls sets the order of the
        // credit lines.
        AddCredit(artist, "");
        AddCredit(music, "Music by");
        AddCredit(lyricist, "Lyrics by");
        AddCredit(wordsAndMusic, "Words & Music by");
        AddCredit(tabber, "Arranged by");

        // The running header uses the first non-blank of artist, music and words-and-music; the
        // lyricist and tabber are not considered.
        var songAuthor = FirstNonEmpty(artist, music, wordsAndMusic);
        score.RunningHeader = Score.BuildRunningHeaderDefault(score.Title, songAuthor);
    }

    /// <summary>
    /// Collects tempo events from the master track. Automations of other types, and values whose
    /// first token is not a number, are skipped.
    /// </summary>
    private static List<TempoAutomation> ParseTempoAutomations(XElement root)
    {
        var automations = new List<TempoAutomation>();
        var automationElems = root.Element("MasterTrack")?.Element("Automations")?.Elements("Automation")
            ?? Enumerable.Empty<XElement>();

        foreach (var automation in automationElems)
        {
            if ((string?)automation.Element("Type") != "Tempo")
            {
                continue;
            }

            var raw = (automation.Element("Value")?.Value ?? "").Trim();
            // Example: "120 2" gives tempo 120 and index 2, multiplier 1, so 120 BPM. "60 4" gives
            // multiplier 2, so 120. A missing or unparsable second token falls back to index 2.
            var parts = raw.Split(' ');
            if (parts.Length < 1 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var tempo))
            {
                continue;
            }

            var multiplierIndex = parts.Length >= 2 && int.TryParse(parts[1], out var idx)
                ? idx
                : GpTempoReferenceQuarter;
            // Index 0 and indexes past the end of the table are also replaced by the fallback, so
            // the array lookup below stays in range.
            if (multiplierIndex < 1 || multiplierIndex >= GpTempoReferenceMultipliers.Length)
            {
                multiplierIndex = GpTempoReferenceQuarter;
            }

            // A missing Bar counts as bar 0, and a missing or unparsable Position counts as the
            // bar start.
            var bar = (int?)automation.Element("Bar") ?? 0;
            var position = TryParseFloat(automation.Element("Position")?.Value) ?? 0.0;
            automations.Add(new TempoAutomation(bar, position, tempo * GpTempoReferenceMultipliers[multiplierIndex]));
        }

        // Sorting lets ApplyTempoAutomations advance a single cursor through the bars, and lets
        // Convert check element 0 for the initial tempo.
        return automations
            .OrderBy(t => t.Bar)
            .ThenBy(t => t.RatioPosition)
            .ToList();
    }

    /// <summary>
    /// Walks measures and sorted automations together, tracking the time signature in force so a
    /// position ratio can become an offset. Stops once every automation is consumed.
    /// </summary>
    private static void ApplyTempoAutomations(Track track, Score score, IReadOnlyList<TempoAutomation> automations)
    {
        var currentTime = score.TimeSignature;
        var automationIndex = 0;

        for (var measureIndex = 0; measureIndex < track.Measures.Count && automationIndex < automations.Count; measureIndex++)
        {
            var measure = track.Measures[measureIndex];
            if (measure.TimeSignatureChange is { } change)
            {
                currentTime = change;
            }

            // Automations are matched only by an equal bar index. Those whose bar lies beyond the
            // last measure are never applied.
            while (automationIndex < automations.Count && automations[automationIndex].Bar == measureIndex)
            {
                var auto = automations[automationIndex];
                // Skips the bar-0 start event that Convert already used as Score.Tempo.
                if (measureIndex != 0 || auto.RatioPosition > GpTempoPositionEpsilon)
                {
                    ApplyTempoAutomationToMeasure(measure, currentTime, auto);
                }

                automationIndex++;
            }
        }
    }

    /// <summary>
    /// Places a tempo change on one beat. The first pass takes the first beat that starts exactly
    /// at the target, searching melody, then bass, then other. Only if no beat starts there does a
    /// second pass take the first beat whose span contains the target. If neither pass finds a
    /// beat, the change is dropped.
    /// </summary>
    private static void ApplyTempoAutomationToMeasure(Measure measure, TimeSignature timeSignature, TempoAutomation auto)
    {
        // The ratio scales the bar's capacity under the current time signature; a ratio of 0.5
        // aims at half of that capacity.
        var targetOffset = auto.RatioPosition * timeSignature.Capacity().ToDouble();
        var voices = new[] { measure.MelodyBeats, measure.BassBeats, measure.OtherBeats };
        const double tolerance = 0.000001;

        // 1) targetOffset にちょうど一致する開始拍があるならそこへ
        foreach (var voice in voices)
        {
            var offset = 0.0;
            foreach (var beat in voice)
            {
                // Offsets are accumulated as doubles, so the match uses the tolerance instead of
                // equality.
                if (Math.Abs(offset - targetOffset) <= tolerance)
                {
                    beat.TempoChange = auto.QuarterBpm;
                    return;
                }
                offset += beat.Duration.Length().ToDouble();
            }
        }

        // 2) 拍の途中を示している場合は、targetOffset を含む拍にフォールバック
        foreach (var voice in voices)
        {
            var offset = 0.0;
            foreach (var beat in voice)
            {
                var next = offset + beat.Duration.Length().ToDouble();
                // Half-open test: a beat covers offset up to, but not including, next. A target
                // exactly at a beat's end therefore belongs to the following beat.
                if (offset - tolerance <= targetOffset && targetOffset < next - tolerance)
                {
                    beat.TempoChange = auto.QuarterBpm;
                    return;
                }
                offset = next;
            }
        }
    }

    /// <summary>
    /// Starts from standard tuning and no capo, and overrides them only from valid properties. It
    /// also fills the context's chord-name table that ParseBeat reads later.
    /// </summary>
    private static Track ParseTrack(XElement trackElem, ParseContext ctx)
    {
        // A missing Name element gives the track name "Guitar".
        var name = (trackElem.Element("Name")?.Value ?? "Guitar").Trim();
        var track = new Track
        {
            Name = name,
            Tuning = TuningPresets.Standard,
            CapoFret = 0,
        };

        // Properties are taken from the first staff when present, otherwise from the track element
        // itself.
        var propsElem = trackElem.Element("Staves")?.Element("Staff")?.Element("Properties")
            ?? trackElem.Element("Properties");
        if (propsElem != null)
        {
            // CapoFret: Property name="CapoFret" / Fret
            var capo = (int?)propsElem.Elements("Property")
                .FirstOrDefault(p => (string?)p.Attribute("name") == "CapoFret")?
                .Element("Fret");
            if (capo != null)
            {
                // Capo values outside 0..MaxCapoFret are clamped; a negative capo becomes 0.
                track.CapoFret = Math.Clamp(capo.Value, 0, MusicConstants.MaxCapoFret);
            }

            // Tuning: Property name="Tuning" / Pitches（MIDI ノート番号列）
            var tuningProp = propsElem.Elements("Property")
                .FirstOrDefault(p => (string?)p.Attribute("name") == "Tuning");
            var pitches = tuningProp?.Element("Pitches")?.Value;
            if (!string.IsNullOrWhiteSpace(pitches))
            {
                // Tokens that fail to parse or are not positive are dropped. If the remaining
                // count differs from GuitarStringCount, the standard tuning is kept.
                var midis = pitches
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => int.TryParse(s, out var v) ? v : -1)
                    .Where(n => n > 0)
                    .ToList();
                if (midis.Count == MusicConstants.GuitarStringCount)
                {
                    // The pitch order is reversed for the model, as ParseNote also reverses string
                    // numbers.
                    midis.Reverse();
                    var data = midis.Select(m => new Pitch(m)).ToList();
                    // Tuning names are looked up in order: the Properties Name element, then the
                    // Tuning property's Label with a leading "Tuning " removed, then "Custom".
                    var tuningName = (propsElem.Element("Name")?.Value ?? "").Trim();
                    if (string.IsNullOrEmpty(tuningName))
                    {
                        var label = (tuningProp?.Element("Label")?.Value ?? "").Trim();
                        tuningName = label.StartsWith("Tuning ", StringComparison.OrdinalIgnoreCase)
                            ? label["Tuning ".Length..].Trim()
                            : label;
                    }
                    track.Tuning = string.IsNullOrEmpty(tuningName)
                        ? Tuning.Custom(data, "Custom")
                        : Tuning.Custom(data, tuningName);
                }
            }

            // Both collection names are read. When an id appears in both, the ChordCollection name
            // overwrites the DiagramCollection one because it is processed second.
            var chordCollectionNames = new[] { "DiagramCollection", "ChordCollection" };
            foreach (var collectionName in chordCollectionNames)
            {
                var collection = propsElem.Elements("Property")
                    .FirstOrDefault(p => (string?)p.Attribute("name") == collectionName);
                if (collection == null)
                {
                    continue;
                }

                var items = collection.Element("Items")?.Elements("Item") ?? Enumerable.Empty<XElement>();
                foreach (var item in items)
                {
                    // Items without a numeric id attribute, or with a blank name, add nothing to
                    // the table.
                    if (!int.TryParse((string?)item.Attribute("id"), out var id))
                    {
                        continue;
                    }

                    var itemName = ((string?)item.Attribute("name") ?? "").Trim();
                    if (!string.IsNullOrEmpty(itemName))
                    {
                        ctx.ChordNamesById[id] = NormalizeGpChordName(itemName);
                    }
                }
            }
        }

        return track;
    }

    /// <summary>
    /// Builds the measure's notation marks from one master bar. As side effects it appends one
    /// fermata list and one four-slot beat array to the context, which keeps those lists
    /// index-aligned with track.Measures.
    /// </summary>
    private static Measure ParseMasterBar(XElement mb, ParseContext ctx, bool isFirst)
    {
        var measure = new Measure();

        TimeSignature? ts = null;
        var timeStr = mb.Element("Time")?.Value.Trim();
        // A Time value not in n/d form is ignored. For the first bar it falls back to 4/4; for
        // later bars the previous signature simply continues.
        if (!string.IsNullOrEmpty(timeStr))
        {
            var parts = timeStr.Split('/');
            if (parts.Length == 2 &&
                int.TryParse(parts[0], out var num) && int.TryParse(parts[1], out var den))
            {
                ts = new TimeSignature(num, den);
            }
        }
        if (ts == null && isFirst)
        {
            ts = TimeSignature.FourFour;
        }
        if (ts is { } sig)
        {
            if (isFirst)
            {
                ctx.FirstTime = sig;
                ctx.LastTime = sig;
            }
            else
            {
                // A change is recorded only when it differs from the last signature, so writing
                // 3/4 on every bar yields a single change.
                if (!ctx.LastTime.HasValue || !sig.Equals(ctx.LastTime.Value))
                {
                    measure.TimeSignatureChange = sig;
                }
                ctx.LastTime = sig;
                ctx.FirstTime ??= sig;
            }
        }

        // Bars without a Key element inherit the last key and record no change.
        var keyElem = mb.Element("Key");
        if (keyElem != null)
        {
            var accidentalCount = (int?)keyElem.Element("AccidentalCount") ?? 0;
            var modeStr = (keyElem.Element("Mode")?.Value ?? "Major").Trim();
            var isMinor = string.Equals(modeStr, "Minor", StringComparison.OrdinalIgnoreCase);

            // AccidentalCount が負ならそのまま♭系、そうでなければ TransposeAs で♯/♭を決める
            int rawFifths;
            // Example: AccidentalCount 2 with TransposeAs Flats becomes -2, while -3 is used as
            // is; a missing TransposeAs counts as Sharps.
            if (accidentalCount < 0)
            {
                rawFifths = accidentalCount;
            }
            else
            {
                var transposeAs = (keyElem.Element("TransposeAs")?.Value ?? "Sharps").Trim();
                bool useFlats = string.Equals(transposeAs, "Flats", StringComparison.OrdinalIgnoreCase);
                rawFifths = useFlats ? -accidentalCount : accidentalCount;
            }
            var ks = new KeySignature(rawFifths, isMinor ? KeyMode.Minor : KeyMode.Major);
            if (isFirst)
            {
                ctx.FirstKey = ks;
                ctx.LastKey = ks;
            }
            else
            {
                if (!ctx.LastKey.HasValue || !ks.Equals(ctx.LastKey.Value))
                {
                    measure.KeySignatureChange = ks;
                }
                ctx.LastKey = ks;
                ctx.FirstKey ??= ks;
            }
        }

        // A missing or unknown TripletFeel means Straight, so a bar without it after a swung bar
        // records a change back to Straight.
        var tripletFeel = (mb.Element("TripletFeel")?.Value ?? "").Trim();
        var swingFeel = tripletFeel switch
        {
            "Triplet8th" => SwingFeelKind.SwingTriplet,
            "Dotted8th" => SwingFeelKind.SwingDotted,
            "Triplet16th" => SwingFeelKind.SixteenthSwingTriplet,
            "Dotted16th" => SwingFeelKind.SixteenthSwingDotted,
            _ => SwingFeelKind.Straight,
        };
        if (isFirst)
        {
            ctx.FirstSwingFeel = swingFeel;
            ctx.LastSwingFeel = swingFeel;
        }
        else if (ctx.LastSwingFeel != swingFeel)
        {
            measure.SwingFeelChange = swingFeel;
            ctx.LastSwingFeel = swingFeel;
        }

        // Start and end are true only when the attribute text is "true", compared
        // case-insensitively; any other text gives false.
        var repeatElem = mb.Element("Repeat");
        if (repeatElem != null)
        {
            measure.RepeatStart = string.Equals((string?)repeatElem.Attribute("start"), "true", StringComparison.OrdinalIgnoreCase);
            measure.RepeatEnd = string.Equals((string?)repeatElem.Attribute("end"), "true", StringComparison.OrdinalIgnoreCase);
            if (measure.RepeatEnd)
            {
                // The pass count is at least DefaultRepeatPasses; a missing count attribute uses
                // that default.
                var count = (int?)repeatElem.Attribute("count") ?? MusicConstants.DefaultRepeatPasses;
                measure.RepeatEndPasses = Math.Max(MusicConstants.DefaultRepeatPasses, count);
            }
        }

        var alternateEndingsRaw = mb.Element("AlternateEndings")?.Value.Trim();
        if (!string.IsNullOrEmpty(alternateEndingsRaw))
        {
            // Example: "2 1 2 x" becomes [1, 2]. Invalid and non-positive tokens drop out,
            // duplicates merge, and the numbers are sorted.
            var voltaNumbers = alternateEndingsRaw
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => int.TryParse(s, out var v) ? v : 0)
                .Where(n => n > 0)
                .Distinct()
                .OrderBy(n => n)
                .ToList();
            if (voltaNumbers.Count > 0)
            {
                measure.VoltaNumbers = voltaNumbers;
            }
        }

        // A section can produce two markers, rehearsal letter first and section name second; empty
        // parts add nothing.
        var sectionElem = mb.Element("Section");
        if (sectionElem != null)
        {
            var letter = sectionElem.Element("Letter")?.Value.Trim() ?? "";
            var sectionText = sectionElem.Element("Text")?.Value.Trim() ?? "";
            if (letter.Length > 0)
            {
                measure.Markers.Add(new MeasureMarker
                {
                    Kind = MeasureMarkerKind.RehearsalLetter,
                    Text = letter,
                });
            }

            if (sectionText.Length > 0)
            {
                measure.Markers.Add(new MeasureMarker
                {
                    Kind = MeasureMarkerKind.SectionName,
                    Text = sectionText,
                });
            }
        }

        // MasterBar の Directions（Target / Jump を element 単位で走査）
        foreach (var directions in mb.Elements("Directions"))
        {
            // Targets and jumps are read from every Directions element. A later target or jump
            // directive in the same bar overwrites an earlier one, while To Coda kinds accumulate
            // as flags.
            foreach (var targetElem in directions.Elements("Target"))
            {
                ApplyTarget(targetElem.Value.Trim(), measure);
            }

            foreach (var jumpElem in directions.Elements("Jump"))
            {
                ApplyJump(jumpElem.Value.Trim(), measure);
            }
        }

        // <Fermatas> の Offset は "分子/分母" 形式。後段で拍に割り当てるため小節ごとに保持する
        var measureFermatas = new List<(Rational Offset, FermataKind Kind)>();
        foreach (var fermataElem in mb.Element("Fermatas")?.Elements("Fermata") ?? Enumerable.Empty<XElement>())
        {
            // A missing or unrecognized Type gives a normal fermata.
            var kind = fermataElem.Element("Type")?.Value.Trim() switch
            {
                "Short" => FermataKind.Short,
                "Long" => FermataKind.Long,
                _ => FermataKind.Normal,
            };

            var offsetStr = (fermataElem.Element("Offset")?.Value ?? "").Trim();
            var parts = offsetStr.Split('/');
            // Offsets not in num/den form, or with a zero denominator, are skipped instead of
            // being stored.
            if (parts.Length == 2
                && long.TryParse(parts[0], out var num)
                && long.TryParse(parts[1], out var den)
                && den != 0)
            {
                measureFermatas.Add((new Rational(num, den * QuarterNotesPerWholeNote), kind));
            }
        }
        // Added even when empty so that index m always refers to measure m.
        ctx.FermatasByMeasure.Add(measureFermatas);

        // Only the first listed bar id is read below; any further ids are ignored.
        var barIds = (mb.Element("Bars")?.Value ?? "")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s, out var v) ? v : -1)
            .Where(n => n >= 0)
            .ToList();

        // One list per voice slot. The slots stay empty when the bar id is missing or unknown, and
        // the array is still stored to keep indexes aligned.
        var slotBeats = new List<Beat>[] { [], [], [], [] };
        if (barIds.Count > 0 && ctx.Bars.TryGetValue(barIds[0], out var barElem))
        {
            ParseBarIntoSlots(barElem, slotBeats, ctx);
        }
        ctx.SlotBeatsByMeasure.Add(slotBeats);

        return measure;
    }

    /// <summary>
    /// Unknown target names leave the section mark unchanged.
    /// </summary>
    private static void ApplyTarget(string raw, Measure measure)
    {
        switch (raw)
        {
            case "Segno":
                measure.SectionMark = SectionMarkKind.Segno;
                break;
            case "Coda":
                measure.SectionMark = SectionMarkKind.Coda;
                break;
            case "DoubleSegno" or "SegnoSegno":
                measure.SectionMark = SectionMarkKind.DoubleSegno;
                break;
            case "DoubleCoda":
                measure.SectionMark = SectionMarkKind.DoubleCoda;
                break;
        }
    }

    /// <summary>
    /// Several spellings map to the same directive. Coda jumps are flags combined with |= so To
    /// Coda and To Double Coda can coexist. Fine and the Da Capo and Dal Segno forms share
    /// JumpDirective, where the last one wins.
    /// </summary>
    private static void ApplyJump(string raw, Measure measure)
    {
        switch (raw)
        {
            case "DaCapo":
                measure.JumpDirective = JumpDirectiveKind.DaCapo;
                break;
            case "DaCapoAlCoda":
                measure.JumpDirective = JumpDirectiveKind.DaCapoAlCoda;
                break;
            case "DaCapoAlFine":
                measure.JumpDirective = JumpDirectiveKind.DaCapoAlFine;
                break;
            case "DaCapoAlDoubleCoda":
                measure.JumpDirective = JumpDirectiveKind.DaCapoAlDoubleCoda;
                break;
            case "DaSegno":
                measure.JumpDirective = JumpDirectiveKind.DalSegno;
                break;
            case "DaSegnoAlCoda":
                measure.JumpDirective = JumpDirectiveKind.DalSegnoAlCoda;
                break;
            case "DaSegnoAlFine":
                measure.JumpDirective = JumpDirectiveKind.DalSegnoAlFine;
                break;
            case "DaSegnoAlDoubleCoda":
                measure.JumpDirective = JumpDirectiveKind.DalSegnoAlDoubleCoda;
                break;
            case "DaSegnoSegno" or "DaDoubleSegno":
                measure.JumpDirective = JumpDirectiveKind.DalDoubleSegno;
                break;
            case "DaSegnoSegnoAlCoda" or "DaDoubleSegnoAlCoda":
                measure.JumpDirective = JumpDirectiveKind.DalDoubleSegnoAlCoda;
                break;
            case "DaSegnoSegnoAlFine" or "DaDoubleSegnoAlFine":
                measure.JumpDirective = JumpDirectiveKind.DalDoubleSegnoAlFine;
                break;
            case "DaDoubleSegnoAlDoubleCoda" or "DaSegnoSegnoAlDoubleCoda":
                measure.JumpDirective = JumpDirectiveKind.DalDoubleSegnoAlDoubleCoda;
                break;
            case "DaCoda":
                measure.ToCodaDirective |= ToCodaDirectiveKind.ToCoda;
                break;
            case "DaDoubleCoda":
                measure.ToCodaDirective |= ToCodaDirectiveKind.ToDoubleCoda;
                break;
            case "Fine":
                measure.JumpDirective = JumpDirectiveKind.Fine;
                break;
        }
    }

    /// <summary>
    /// Voice ids map by position to slots 0 to 3, and voices beyond SlotCount are ignored.
    /// Unparsable tokens stay as -1, so an unknown voice leaves its slot empty without shifting
    /// later voices into it.
    /// </summary>
    private static void ParseBarIntoSlots(XElement barElem, List<Beat>[] slotBeats, ParseContext ctx)
    {
        var voiceIds = (barElem.Element("Voices")?.Value ?? "")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s, out var v) ? v : -1)
            .ToList();

        for (var slotIdx = 0; slotIdx < voiceIds.Count && slotIdx < ParseContext.SlotCount; slotIdx++)
        {
            var voiceId = voiceIds[slotIdx];
            if (voiceId < 0 || !ctx.Voices.TryGetValue(voiceId, out var voiceElem))
            {
                continue;
            }

            var beatIds = (voiceElem.Element("Beats")?.Value ?? "")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => int.TryParse(s, out var v) ? v : -1)
                .Where(n => n >= 0)
                .ToList();

            // 空休符 1 つだけの声部は取り込まない
            if (beatIds.Count == 1 && IsSingleEmptyRest(beatIds[0], ctx))
            {
                continue;
            }

            // 装飾音ビートは次の実ビートの先頭音に付ける
            int? pendingGraceFret = null;
            // Grace state is per voice and resets for each voice; a grace still pending at the end
            // of the voice is discarded.
            var pendingGraceOnBeat = false;

            foreach (var beatId in beatIds)
            {
                if (!ctx.Beats.TryGetValue(beatId, out var beatElem))
                {
                    continue;
                }

                var graceRaw = beatElem.Element("GraceNotes")?.Value.Trim();
                if (!string.IsNullOrEmpty(graceRaw))
                {
                    // Grace beats never become beats themselves. A grace beat without a readable
                    // fret is skipped and leaves any earlier pending grace in place.
                    var graceFret = ExtractFirstFret(beatElem, ctx);
                    if (graceFret != null)
                    {
                        pendingGraceFret = graceFret;
                        pendingGraceOnBeat = string.Equals(graceRaw, "OnBeat", StringComparison.OrdinalIgnoreCase);
                    }
                    continue;
                }

                var beat = ParseBeat(beatElem, ctx, slotIdx);
                // If the next real beat has no notes, the grace stays pending until a beat with
                // notes arrives.
                if (pendingGraceFret != null && beat.Notes.Count > 0)
                {
                    beat.Notes[0].Effects.GraceFret = pendingGraceFret;
                    beat.Notes[0].Effects.GraceOnBeat = pendingGraceOnBeat;
                    pendingGraceFret = null;
                    pendingGraceOnBeat = false;
                }
                slotBeats[slotIdx].Add(beat);
            }
        }
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator whatever the system locale; blank or
    /// unparsable text gives null.
    /// </summary>
    private static double? TryParseFloat(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>
    /// Reads the Fret property of the beat's first listed note only, returning null at any missing
    /// link in the chain.
    /// </summary>
    private static int? ExtractFirstFret(XElement beatElem, ParseContext ctx)
    {
        var notesStr = beatElem.Element("Notes")?.Value;
        if (string.IsNullOrWhiteSpace(notesStr))
        {
            return null;
        }

        var firstTok = notesStr.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (firstTok == null || !int.TryParse(firstTok, out var noteId))
        {
            return null;
        }

        if (!ctx.Notes.TryGetValue(noteId, out var noteElem))
        {
            return null;
        }

        return noteElem.Element("Properties")?.
            Elements("Property").
            FirstOrDefault(p => (string?)p.Attribute("name") == "Fret")?
            .Element("Fret") is { } fretElem
                ? (int?)fretElem
                : null;
    }

    /// <summary>
    /// True for a beat with no note ids whose rhythm reference is missing, unknown or a whole note.
    /// Such a lone beat makes its whole voice count as absent for that bar, while a single
    /// note-less quarter rest is kept as a real beat.
    /// </summary>
    private static bool IsSingleEmptyRest(int beatId, ParseContext ctx)
    {
        if (!ctx.Beats.TryGetValue(beatId, out var beat))
        {
            return false;
        }

        if (beat.Element("Notes") is { } notesElem && !string.IsNullOrWhiteSpace(notesElem.Value))
        {
            return false;
        }

        // Rhythm が存在しない / 見つからない / Whole note rest のいずれでも空ビート扱いさせて安全側に倒す
        return (int?)beat.Element("Rhythm")?.Attribute("ref") is not { } r ||
               !ctx.Rhythms.TryGetValue(r, out var rhy) ||
               (rhy.Element("NoteValue")?.Value ?? "") == "Whole";
    }

    /// <summary>
    /// Builds one beat: its duration from the referenced rhythm (left at the Beat default when
    /// missing), its notes through ParseNote, then beat-level properties. voiceSlotIndex is passed
    /// on so note pitches count toward that slot's average.
    /// </summary>
    private static Beat ParseBeat(XElement beatElem, ParseContext ctx, int voiceSlotIndex)
    {
        var beat = new Beat();

        if ((int?)beatElem.Element("Rhythm")?.Attribute("ref") is { } rhythmRef
            && ctx.Rhythms.TryGetValue(rhythmRef, out var rhy))
        {
            beat.Duration = ParseRhythm(rhy);
        }

        var letRing = false;
        var notesStr = beatElem.Element("Notes")?.Value;
        if (!string.IsNullOrWhiteSpace(notesStr))
        {
            foreach (var tok in notesStr.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!int.TryParse(tok, out var noteId) || !ctx.Notes.TryGetValue(noteId, out var noteElem))
                {
                    continue;
                }

                // LetRing on any one note turns let-ring on for the whole beat, even if ParseNote
                // later rejects that note.
                if (noteElem.Element("LetRing") != null)
                {
                    letRing = true;
                }

                if (ParseNote(noteElem, ctx, voiceSlotIndex) is { } note)
                {
                    beat.Notes.Add(note);
                }
            }
        }

        if (letRing)
        {
            beat.LetRing = LetRingKind.WithinMeasure;
        }

        // A beat whose notes were all rejected is also marked as a rest.
        beat.IsRest = beat.Notes.Count == 0;

        int? cejillaFret = null;
        int? cejillaString = null;

        var beatProps = beatElem.Element("Properties");
        if (beatProps != null)
        {
            foreach (var prop in beatProps.Elements("Property"))
            {
                var name = (string?)prop.Attribute("name") ?? "";
                switch (name)
                {
                    case "Brush":
                        var dir = prop.Element("Direction")?.Value ?? "";
                        beat.Cutting = dir.Trim() switch
                        {
                            "Down" => CuttingDirection.Down,
                            "Up" => CuttingDirection.Up,
                            _ => CuttingDirection.None,
                        };
                        break;
                    case "BarreFret":
                        cejillaFret = (int?)prop.Element("Fret");
                        break;
                    case "BarreString":
                        cejillaString = (int?)prop.Element("String");
                        break;
                }
            }
        }

        // The barre fret must be 1..MaxCejillaFret. String 0 or a missing string selects the full
        // prefix; anything else selects the half prefix. Example: fret 5 with string 0 gives the
        // full prefix followed by "5".
        if (cejillaFret is >= 1 and <= MusicConstants.MaxCejillaFret)
        {
            var cejillaPrefix = (cejillaString ?? 0) == 0 ? MusicConstants.CejillaFullPrefix : MusicConstants.CejillaHalfPrefix;
            beat.CejillaText = cejillaPrefix + cejillaFret.Value.ToString(CultureInfo.InvariantCulture);
        }

        // Chord ids that ParseTrack never registered give no symbol.
        var chordIdText = beatElem.Element("Chord")?.Value.Trim();
        if (!string.IsNullOrEmpty(chordIdText) &&
            int.TryParse(chordIdText, out var chordId) &&
            ctx.ChordNamesById.TryGetValue(chordId, out var chordName))
        {
            beat.ChordSymbol = chordName;
        }

        var dynamicsStr = beatElem.Element("Dynamic")?.Value.Trim();
        // PPP and FFF collapse into Pp and Ff; missing or unknown values give null.
        beat.Dynamics = dynamicsStr switch
        {
            "PPP" => DynamicsKind.Pp,
            "PP" => DynamicsKind.Pp,
            "P" => DynamicsKind.P,
            "MP" => DynamicsKind.Mp,
            "MF" => DynamicsKind.Mf,
            "F" => DynamicsKind.F,
            "FF" => DynamicsKind.Ff,
            "FFF" => DynamicsKind.Ff,
            _ => null,
        };

        var arpeggio = beatElem.Element("Arpeggio")?.Value.Trim();
        if (!string.IsNullOrEmpty(arpeggio))
        {
            beat.Arpeggio = arpeggio switch
            {
                "Up" => ArpeggioDirection.Down,
                "Down" => ArpeggioDirection.Up,
                _ => ArpeggioDirection.None,
            };
        }

        return beat;
    }

    /// <summary>
    /// An unknown or missing NoteValue defaults to Quarter; dots come from the AugmentationDot
    /// count attribute, or 0 if absent.
    /// </summary>
    private static Duration ParseRhythm(XElement rhythmElem)
    {
        var noteValue = (rhythmElem.Element("NoteValue")?.Value ?? "Quarter").Trim();
        var dots = (int?)rhythmElem.Element("AugmentationDot")?.Attribute("count") ?? 0;

        var baseDur = noteValue switch
        {
            "Whole" => DurationBase.Whole,
            "Half" => DurationBase.Half,
            "Quarter" => DurationBase.Quarter,
            "Eighth" => DurationBase.Eighth,
            "16th" => DurationBase.Sixteenth,
            "32nd" => DurationBase.ThirtySecond,
            "64th" => DurationBase.SixtyFourth,
            _ => DurationBase.Quarter,
        };

        // 連符は num/den で表現する
        Tuplet? tuplet = null;
        if (rhythmElem.Element("PrimaryTuplet") is { } tup)
        {
            var num = (int?)tup.Attribute("num") ?? 0;
            var den = (int?)tup.Attribute("den") ?? 0;
            // A tuplet is kept only when both numbers are positive and differ, so 3:2 gives a
            // tuplet while 2:2 or a missing value gives none.
            if (num > 0 && den > 0 && num != den)
            {
                tuplet = new Tuplet(num, den);
            }
        }

        return new Duration { Base = baseDur, Dots = dots, Tuplet = tuplet };
    }

    /// <summary>
    /// Gathers every property first and applies them only after validation, so property order in
    /// the XML does not matter. Returns null for a note with no Properties, without String or Fret,
    /// or with either out of range; the caller then omits the note from its beat.
    /// </summary>
    private static Note? ParseNote(XElement noteElem, ParseContext ctx, int voiceSlotIndex)
    {
        var props = noteElem.Element("Properties");
        if (props == null)
        {
            return null;
        }

        int? fret = null;
        int? gpString = null;
        int? midi = null;
        var isDead = false;
        var isHarmonicNatural = false;
        double? harmonicFretRaw = null;
        string? harmonicTypeRaw = null;
        int? slideFlags = null;
        var hasHopoOrigin = false;
        var hasTapped = false;
        var hasLeftHandTapped = false;
        var hasBended = false;
        double? bendOriginValue = null;
        double? bendMiddleValue = null;
        double? bendDestValue = null;
        double? bendDestOffset = null;

        foreach (var prop in props.Elements("Property"))
        {
            var name = (string?)prop.Attribute("name") ?? "";
            switch (name)
            {
                case "String":
                    gpString = (int?)prop.Element("String");
                    break;
                case "Fret":
                    fret = (int?)prop.Element("Fret");
                    break;
                case "Midi":
                    // 声部ごとの音域を集計し、声部の役割判定に使う
                    midi = (int?)prop.Element("Number");
                    break;
                case "Muted":
                    isDead = prop.Element("Enable") != null;
                    break;
                case "Harmonic":
                    isHarmonicNatural = prop.Element("Enable") != null;
                    break;
                case "HarmonicFret":
                    var hf = prop.Element("HFret")?.Value;
                    if (!string.IsNullOrEmpty(hf) &&
                        double.TryParse(hf, NumberStyles.Float, CultureInfo.InvariantCulture, out var hv))
                    {
                        harmonicFretRaw = hv;
                    }
                    break;
                case "HarmonicType":
                    harmonicTypeRaw = prop.Element("HType")?.Value;
                    break;
                case "Slide":
                    slideFlags = (int?)prop.Element("Flags");
                    break;
                case "HopoOrigin":
                    hasHopoOrigin = prop.Element("Enable") != null;
                    break;
                case "HopoDestination":
                    _ = prop.Element("Enable");
                    break;
                case "Tapped":
                    hasTapped = prop.Element("Enable") != null;
                    break;
                case "LeftHandTapped":
                    hasLeftHandTapped = prop.Element("Enable") != null;
                    break;
                case "Bended":
                    hasBended = prop.Element("Enable") != null;
                    break;
                case "BendOriginValue":
                    bendOriginValue = TryParseFloat(prop.Element("Float")?.Value);
                    break;
                case "BendMiddleValue":
                    bendMiddleValue = TryParseFloat(prop.Element("Float")?.Value);
                    break;
                case "BendDestinationValue":
                    bendDestValue = TryParseFloat(prop.Element("Float")?.Value);
                    break;
                case "BendDestinationOffset":
                    bendDestOffset = TryParseFloat(prop.Element("Float")?.Value);
                    break;
            }
        }

        if (gpString == null || fret == null)
        {
            return null;
        }

        // 弦・フレットが範囲外のノートは取り込まない
        if (gpString.Value < 0 || gpString.Value >= MusicConstants.GuitarStringCount)
        {
            return null;
        }
        // The valid fret range is 0..MaxFret inclusive.
        if (fret.Value < 0 || fret.Value > MusicConstants.MaxFret)
        {
            return null;
        }

        // String numbers are reversed: GP string 0 becomes index 5 and GP string 5 becomes index
        // 0.
        var stringIdx = 5 - gpString.Value;
        var note = new Note { StringIndex = stringIdx, Fret = fret.Value };
        // A pitch is counted only for notes that passed validation and carry a positive MIDI
        // number.
        if (midi is > 0)
        {
            ctx.AccumulateVoicePitch(voiceSlotIndex, midi.Value);
        }

        var tieElem = noteElem.Element("Tie");
        // Only the tie origin flag is read; a note that is only a tie destination gets no Tie
        // effect.
        if (tieElem != null && string.Equals((string?)tieElem.Attribute("origin"), "true", StringComparison.OrdinalIgnoreCase))
        {
            note.Effects.Tie = true;
        }

        // AntiAccent "Normal" marks a ghost note; other values are ignored.
        var antiAccent = noteElem.Element("AntiAccent")?.Value.Trim();
        if (string.Equals(antiAccent, "Normal", StringComparison.OrdinalIgnoreCase))
        {
            note.Effects.Ghost = true;
        }

        if (hasBended)
        {
            // Example: origin 0 and destination 100 with no middle give start 0, end 4 and middle
            // 4, with offset 100. A given middle is raised to at least the larger end, the offset
            // percent is clamped to 1..100, and a bend whose three values are all 0 or below is
            // dropped.
            var startQuarter = (int)Math.Round((bendOriginValue ?? 0.0) / GpBendRawPerQuarterTone);
            var endQuarter = (int)Math.Round((bendDestValue ?? 0.0) / GpBendRawPerQuarterTone);
            var middleQuarter = bendMiddleValue != null
                ? (int)Math.Round(bendMiddleValue.Value / GpBendRawPerQuarterTone)
                : Math.Max(startQuarter, endQuarter);
            middleQuarter = Math.Max(middleQuarter, Math.Max(startQuarter, endQuarter));
            var offsetPercent = bendDestOffset != null
                ? Math.Clamp((int)Math.Round(bendDestOffset.Value), 1, 100)
                : 100;
            if ((middleQuarter > 0) || (startQuarter > 0) || (endQuarter > 0))
            {
                note.Effects.Bend = new BendInfo(startQuarter, middleQuarter, endQuarter, offsetPercent);
            }
        }

        var leftFinger = noteElem.Element("LeftFingering")?.Value.Trim();
        if (!string.IsNullOrEmpty(leftFinger))
        {
            // Both digit and letter forms are accepted; unrecognized text gives 0.
            note.Effects.LeftHandFinger = leftFinger switch
            {
                "P" or "T" => MusicConstants.ThumbLeftHandFinger,
                "1" or "I" => 1,
                "2" or "M" => 2,
                "3" or "A" => 3,
                "4" or "C" => 4,
                _ => 0,
            };
        }

        var rightFinger = noteElem.Element("RightFingering")?.Value.Trim();
        if (!string.IsNullOrEmpty(rightFinger))
        {
            // ToUpperInvariant makes the letter match case-insensitive; unknown letters give
            // Fingering.None.
            note.Effects.Fingering = rightFinger.ToUpperInvariant() switch
            {
                "P" => Fingering.Thumb,
                "I" => Fingering.Index,
                "M" => Fingering.Middle,
                "A" => Fingering.Annular,
                _ => Fingering.None,
            };
        }

        if (hasHopoOrigin)
        {
            note.Effects.HammerOn = true;
        }

        if (slideFlags is { } flags && flags != 0)
        {
            // Shift takes priority over legato when both bits are set. For slide-out and slide-in,
            // the later check wins when both directions are set, so Upwards and FromAbove
            // override.
            if ((flags & GpSlideFlagShiftSlide) != 0)
            {
                note.Effects.Slide = SlideType.ShiftUp;
            }
            else if ((flags & GpSlideFlagLegatoSlide) != 0)
            {
                note.Effects.Slide = SlideType.LegatoUp;
            }

            if ((flags & GpSlideFlagOutDownwards) != 0)
            {
                note.Effects.SlideOut = SlideOutType.Downwards;
            }

            if ((flags & GpSlideFlagOutUpwards) != 0)
            {
                note.Effects.SlideOut = SlideOutType.Upwards;
            }

            if ((flags & GpSlideFlagInFromBelow) != 0)
            {
                note.Effects.SlideIn = SlideInType.FromBelow;
            }

            if ((flags & GpSlideFlagInFromAbove) != 0)
            {
                note.Effects.SlideIn = SlideInType.FromAbove;
            }
        }

        // A HarmonicType alone, without the Harmonic enable, still marks a harmonic; a missing or
        // unknown type becomes Natural.
        if (isHarmonicNatural || harmonicTypeRaw != null)
        {
            note.Effects.Harmonic = harmonicTypeRaw switch
            {
                "Natural" => HarmonicType.Natural,
                "Artificial" => HarmonicType.Artificial,
                "Tap" => HarmonicType.Tap,
                _ => HarmonicType.Natural,
            };

            // Example: fret 5 with HFret 12 gives touch fret 17. Natural harmonics store no touch
            // fret.
            if (harmonicFretRaw != null && note.Effects.Harmonic != HarmonicType.Natural)
            {
                // Natural 以外は押弦フレットからの相対値でタッチ位置を保持する
                note.Effects.HarmonicTouchFret = note.Fret + (int)Math.Round(harmonicFretRaw.Value);
            }
        }

        if (isDead)
        {
            note.Effects.Dead = true;
        }

        // Left-hand tapping wins when both tap flags are present.
        if (hasLeftHandTapped)
        {
            note.Effects.Tap = TapKind.LeftHand;
        }
        else if (hasTapped)
        {
            note.Effects.Tap = TapKind.RightHand;
        }

        if (noteElem.Element("Vibrato") != null)
        {
            note.Effects.Vibrato = true;
        }

        // Accent is a bit set: bit 1 gives staccato, bit 4 or 8 gives accent, and a value
        // combining bits sets both effects.
        var accentStr = noteElem.Element("Accent")?.Value.Trim();
        if (!string.IsNullOrEmpty(accentStr) && int.TryParse(accentStr, out var accent))
        {
            if ((accent & GpAccentFlagStaccato) != 0)
            {
                note.Effects.Staccato = true;
            }

            if ((accent & (GpAccentFlagHeavyAccent | GpAccentFlagNormalAccent)) != 0)
            {
                note.Effects.Accent = true;
            }
        }

        // Called only after every effect above has been set on the note.
        note.NormalizeHarmonic();

        return note;
    }

    // 声部ごとの MIDI 平均音高の降順に並べ、最高を MelodyBeats、最低を BassBeats、中間を OtherBeats に割り当てる。
    // 4 声部のときは中間 2 声部を時間順に併合して OtherBeats にする。
    private static void AssignVoiceRoles(Track track, ParseContext ctx)
    {
        // Slots are ranked once over the whole score, not per measure. A slot with no counted
        // pitches is left out, and equal averages fall back to the lower slot number. Example:
        // averages of 64 in slot 0 and 45 in slot 1 make slot 0 melody and slot 1 bass.
        var presentSlots = Enumerable.Range(0, ParseContext.SlotCount)
            .Where(slot => ctx.VoiceMidiStats.TryGetValue(slot, out var s) && s.Count > 0)
            .Select(slot =>
            {
                var (sum, cnt) = ctx.VoiceMidiStats[slot];
                return (Slot: slot, Average: (double)sum / cnt);
            })
            .OrderByDescending(x => x.Average)
            .ThenBy(x => x.Slot)
            .Select(x => x.Slot)
            .ToList();

        for (var m = 0; m < track.Measures.Count && m < ctx.SlotBeatsByMeasure.Count; m++)
        {
            var measure = track.Measures[m];
            var rawSlots = ctx.SlotBeatsByMeasure[m];

            // Beats in slots left out of the ranking, such as voices holding only rests, are
            // copied to no list. With one ranked slot everything is melody; with three, the middle
            // one goes to other.
            switch (presentSlots.Count)
            {
                case 1:
                    measure.MelodyBeats.AddRange(rawSlots[presentSlots[0]]);
                    break;
                case 2:
                    measure.MelodyBeats.AddRange(rawSlots[presentSlots[0]]);
                    measure.BassBeats.AddRange(rawSlots[presentSlots[1]]);
                    break;
                case 3:
                    measure.MelodyBeats.AddRange(rawSlots[presentSlots[0]]);
                    measure.OtherBeats.AddRange(rawSlots[presentSlots[1]]);
                    measure.BassBeats.AddRange(rawSlots[presentSlots[2]]);
                    break;
                case 0:
                    break;
                // With four slots the two middle ones are merged, and presentSlots[^1], the lowest
                // average, becomes the bass.
                default:
                    measure.MelodyBeats.AddRange(rawSlots[presentSlots[0]]);
                    measure.OtherBeats.AddRange(MergeBeatsByTime(rawSlots[presentSlots[1]], rawSlots[presentSlots[2]]));
                    measure.BassBeats.AddRange(rawSlots[presentSlots[^1]]);
                    break;
            }
        }
    }

    // 各フェルマータを、声部ごとにその位置で始まる拍（なければその位置を含む拍）に付ける
    private static void ApplyFermatas(Track track, ParseContext ctx)
    {
        // Example: an offset of 1/8 over a melody of two beats, each of length 1/8, hits the
        // second beat because it starts exactly there.
        for (var m = 0; m < track.Measures.Count && m < ctx.FermatasByMeasure.Count; m++)
        {
            var measureFermatas = ctx.FermatasByMeasure[m];
            if (measureFermatas.Count == 0)
            {
                continue;
            }

            var measure = track.Measures[m];
            var voices = new[] { measure.MelodyBeats, measure.OtherBeats, measure.BassBeats };
            foreach (var (offset, kind) in measureFermatas)
            {
                var hits = new List<Beat>();
                var contains = new List<Beat>();
                foreach (var voice in voices)
                {
                    var beatStart = Rational.Zero;
                    foreach (var beat in voice)
                    {
                        var beatEnd = beatStart + beat.Duration.Length();
                        // Each voice contributes at most one beat. Exact starts in any voice take
                        // precedence over beats that only span the offset in other voices.
                        if (beatStart == offset)
                        {
                            hits.Add(beat);
                            break;
                        }

                        if (beatStart < offset && offset < beatEnd)
                        {
                            contains.Add(beat);
                            break;
                        }

                        beatStart = beatEnd;
                    }
                }

                foreach (var beat in hits.Count > 0 ? hits : contains)
                {
                    beat.Fermata = kind;
                }
            }
        }
    }

    // GP の "7M"（末尾・"/"・"(" の直前にあるもの）を "maj7" に読み替える
    internal static string NormalizeGpChordName(string gpName)
    {
        // Examples: "C7M" becomes "Cmaj7", "C7M/E" becomes "Cmaj7/E" and "C7M(9)" becomes
        // "Cmaj7(9)", while "C7M9" stays unchanged because a digit follows.
        var index = gpName.IndexOf("7M", StringComparison.Ordinal);
        while (index >= 0)
        {
            var after = index + 2;
            if (after == gpName.Length || gpName[after] == '/' || gpName[after] == '(')
            {
                gpName = gpName[..index] + "maj7" + gpName[after..];
                // The search resumes after the inserted text, so the replacement itself is never
                // rescanned.
                index = gpName.IndexOf("7M", index + "maj7".Length, StringComparison.Ordinal);
            }
            else
            {
                index = gpName.IndexOf("7M", index + 1, StringComparison.Ordinal);
            }
        }

        return gpName;
    }

    // 小節ごとに主声部（Melody → Bass → Other の順で最初に空でない声部）以外のコード名・セーハ・強弱を消し、
    // 主声部の並びで連続する同じセーハ表記と同じ強弱を間引く。
    private static void FinalizeMelodyPrimaryChordCejillaDynamics(Track track)
    {
        const DynamicsKind defaultDynamics = DynamicsKind.Mf;
        var phrases = new List<Beat>(128);

        foreach (var measure in track.Measures)
        {
            List<Beat> phrase;
            List<Beat>[] others;
            // The primary voice is melody when it is non-empty, otherwise bass, otherwise other.
            if (measure.MelodyBeats.Count > 0)
            {
                phrase = measure.MelodyBeats;
                others = [measure.BassBeats, measure.OtherBeats];
            }
            else if (measure.BassBeats.Count > 0)
            {
                phrase = measure.BassBeats;
                others = [measure.OtherBeats];
            }
            else
            {
                phrase = measure.OtherBeats;
                others = [];
            }

            foreach (var other in others)
            {
                foreach (var beat in other)
                {
                    beat.ChordSymbol = null;
                    beat.CejillaText = null;
                    beat.CejillaEnd = false;
                    beat.Dynamics = null;
                }
            }

            // Primary beats from all measures form one sequence, so barre and dynamics
            // deduplication carries across bar lines.
            phrases.AddRange(phrase);
        }

        // Trace for barre texts [V, V, null]: the first beat keeps V and becomes the anchor. The
        // second is cleared and becomes the new anchor. At the null beat the anchor, which is the
        // second beat, gets CejillaEnd, marking where the barre stops.
        string? previous = null;
        Beat? anchor = null;
        foreach (var beat in phrases)
        {
            var current = beat.CejillaText;
            if (current == previous)
            {
                if (current != null)
                {
                    beat.CejillaText = null;
                    anchor = beat;
                }

                continue;
            }

            if (previous != null && anchor != null && current == null)
            {
                anchor.CejillaEnd = true;
            }

            previous = current;
            anchor = current != null ? beat : null;
        }

        // A barre still open at the end of the sequence is closed on its last covered beat.
        if (previous != null && anchor != null)
        {
            anchor.CejillaEnd = true;
        }

        // A marking equal to the one in force is removed, and Mf counts as already in force. For
        // mf, f, f, p only the f on the second beat and the p remain.
        var last = defaultDynamics;
        foreach (var beat in phrases)
        {
            if (beat.Dynamics is { } current)
            {
                if (current == last)
                {
                    beat.Dynamics = null;
                }
                else
                {
                    last = current;
                }
            }
        }
    }

    /// <summary>
    /// Merges two voices in start-time order. When both current beats start at the same offset,
    /// only the priority beat is kept and the secondary one is skipped. Example: priority [1/4,
    /// 1/4] and secondary [1/8, 1/8, 1/4] give p0, s1, p1; s0 and s2 are dropped.
    /// </summary>
    private static List<Beat> MergeBeatsByTime(List<Beat> priority, List<Beat> secondary)
    {
        var merged = new List<Beat>();
        var priorityIndex = 0;
        var secondaryIndex = 0;
        var priorityOffset = Rational.Zero;
        var secondaryOffset = Rational.Zero;

        while (priorityIndex < priority.Count || secondaryIndex < secondary.Count)
        {
            var priorityEmpty = priorityIndex >= priority.Count;
            var secondaryEmpty = secondaryIndex >= secondary.Count;
            if (!priorityEmpty && secondaryEmpty)
            {
                merged.Add(priority[priorityIndex]);
                priorityOffset += priority[priorityIndex].Duration.Length();
                priorityIndex++;
            }
            else if (priorityEmpty && !secondaryEmpty)
            {
                merged.Add(secondary[secondaryIndex]);
                secondaryOffset += secondary[secondaryIndex].Duration.Length();
                secondaryIndex++;
            }
            else if (priorityOffset == secondaryOffset)
            {
                merged.Add(priority[priorityIndex]);
                priorityOffset += priority[priorityIndex].Duration.Length();
                secondaryOffset += secondary[secondaryIndex].Duration.Length();
                priorityIndex++;
                secondaryIndex++;
            }
            else if (priorityOffset < secondaryOffset)
            {
                merged.Add(priority[priorityIndex]);
                priorityOffset += priority[priorityIndex].Duration.Length();
                priorityIndex++;
            }
            else
            {
                merged.Add(secondary[secondaryIndex]);
                secondaryOffset += secondary[secondaryIndex].Duration.Length();
                secondaryIndex++;
            }
        }

        return merged;
    }

    /// <summary>
    /// Returns the trimmed value, so surrounding whitespace never reaches the running header.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            var trimmed = value?.Trim();
            if (!string.IsNullOrEmpty(trimmed))
            {
                return trimmed;
            }
        }

        return null;
    }

    /// <summary>
    /// Created once per Convert call and passed through every parse step; it holds id lookups plus
    /// state that spans measures.
    /// </summary>
    private sealed class ParseContext
    {
        public readonly Dictionary<int, XElement> Bars;
        public readonly Dictionary<int, XElement> Voices;
        public readonly Dictionary<int, XElement> Beats;
        public readonly Dictionary<int, XElement> Notes;
        public readonly Dictionary<int, XElement> Rhythms;
        /// <summary>
        /// The Last fields hold the value in force for change detection, and the First fields
        /// record the opening values used as score defaults.
        /// </summary>
        public KeySignature? FirstKey;
        public TimeSignature? FirstTime;
        public KeySignature? LastKey;
        public TimeSignature? LastTime;
        public SwingFeelKind? FirstSwingFeel;
        public SwingFeelKind? LastSwingFeel;

        // 声部ごとの MIDI を [合計, 件数] で集計する。役割判定は楽譜全体の音域傾向で下す
        public readonly Dictionary<int, (long Sum, int Count)> VoiceMidiStats = new();
        // 小節ごとの 4 声部分のビート群
        public readonly List<List<Beat>[]> SlotBeatsByMeasure = [];
        /// <summary>
        /// One entry per master bar, filled by ParseMasterBar and read by ApplyFermatas.
        /// </summary>
        public readonly List<List<(Rational Offset, FermataKind Kind)>> FermatasByMeasure = [];

        // 取り込む声部数の上限
        public const int SlotCount = 4;

        // Beat の Chord 要素が参照するコード名（id → 名前）
        public readonly Dictionary<int, string> ChordNamesById = new();

        /// <summary>
        /// Keeps a running sum and count so AssignVoiceRoles can take sum / count. Example: pitches
        /// 64 and 67 give (131, 2), an average of 65.5.
        /// </summary>
        public void AccumulateVoicePitch(int voiceSlotIndex, int midi)
        {
            if (!VoiceMidiStats.TryGetValue(voiceSlotIndex, out var stat))
            {
                VoiceMidiStats[voiceSlotIndex] = (midi, 1);
                return;
            }

            VoiceMidiStats[voiceSlotIndex] = (stat.Sum + midi, stat.Count + 1);
        }

        /// <summary>
        /// Each lookup is keyed by the element's id attribute. A missing id makes the explicit int
        /// cast throw, and a duplicate id makes ToDictionary throw, which aborts the import. A
        /// missing section yields an empty dictionary.
        /// </summary>
        public ParseContext(XElement root)
        {
            Bars = root.Element("Bars")?.Elements("Bar").ToDictionary(
                       e => (int)e.Attribute("id")!) ?? [];
            Voices = root.Element("Voices")?.Elements("Voice").ToDictionary(
                         e => (int)e.Attribute("id")!) ?? [];
            Beats = root.Element("Beats")?.Elements("Beat").ToDictionary(
                        e => (int)e.Attribute("id")!) ?? [];
            Notes = root.Element("Notes")?.Elements("Note").ToDictionary(
                        e => (int)e.Attribute("id")!) ?? [];
            Rhythms = root.Element("Rhythms")?.Elements("Rhythm").ToDictionary(
                          e => (int)e.Attribute("id")!) ?? [];
        }
    }
}
