/*
 * Reads and writes scores as indented UTF-8 JSON, with one shared options object that stores enums
 * by name and leaves out null properties. Loading always goes through Deserialize. MigrateIfNeeded
 * parses the raw text into a mutable tree and applies, in ascending order, every schema step newer
 * than the file's SchemaVersion. It then stamps the current version, and only after that is the
 * text bound to Score. SanitizeAfterLoad then repairs, on the typed model, values the editor does
 * not accept. Saving neither migrates nor sanitizes; it writes the model as it is.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;

namespace GuitarTabBuilder.Core.IO;

public static class ScoreFile
{
    /// <summary>
    /// File name extension including the leading dot, for use when building paths or matching
    /// files.
    /// </summary>
    public const string Extension = ".gtb";
    /// <summary>
    /// Pairs of description and pattern separated by pipes, the format used by the Filter property
    /// of .NET file dialogs.
    /// </summary>
    public const string DialogFilter = "Guitar Tab Builder Score (*.gtb)|*.gtb|All files (*.*)|*.*";

    // Incrementar al añadir campos al modelo que requieran migración.
    public const int CurrentSchemaVersion = 48;

    /// <summary>
    /// Writes with a UTF-8 byte order mark; File.WriteAllText replaces any existing file at the
    /// path.
    /// </summary>
    public static void Save(Score score, string path)
    {
        var json = JsonSerializer.Serialize(score, JsonOptions);
        File.WriteAllText(path, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    /// <summary>
    /// Reads the whole file and hands it to Deserialize, so a file gets the same migration and
    /// repairs as a JSON string. File.ReadAllText detects and strips the byte order mark that Save
    /// writes.
    /// </summary>
    public static Score Load(string path)
    {
        return Deserialize(File.ReadAllText(path));
    }

    /// <summary>
    /// Same JSON text as Save, but returned as a string with no byte order mark; Deserialize reads
    /// it back.
    /// </summary>
    public static string Serialize(Score score) =>
        JsonSerializer.Serialize(score, JsonOptions);

    /// <summary>
    /// Migration runs on the raw text before binding, so old field shapes such as a boolean LetRing
    /// or a string Volta never reach the typed model. Malformed JSON fails in JsonNode.Parse, and a
    /// root that is not an object fails with InvalidDataException.
    /// </summary>
    public static Score Deserialize(string json)
    {
        var score = JsonSerializer.Deserialize<Score>(MigrateIfNeeded(json), JsonOptions)
            ?? throw new InvalidDataException("Score JSON is empty or invalid.");
        // Runs after binding because the repairs use model objects and their methods, not the JSON
        // tree.
        SanitizeAfterLoad(score);
        return score;
    }

    // El .gtb es JSON editable a mano: se corrige en silencio lo que el editor no admite
    // (tamaños de texto sin fijar, cejilla fuera de rango, armónicos y arpegio junto a
    // rasgueo cortado).
    private static void SanitizeAfterLoad(Score score)
    {
        score.Stylesheet.FontSizes.FillUnspecified();
        foreach (var track in score.Tracks)
        {
            // Example: a hand-edited capo of -3 becomes 0, and one above
            // MusicConstants.MaxCapoFret becomes that maximum.
            track.CapoFret = Math.Clamp(track.CapoFret, 0, MusicConstants.MaxCapoFret);
            foreach (var measure in track.Measures)
            {
                SanitizeBeats(measure.MelodyBeats);
                SanitizeBeats(measure.BassBeats);
                SanitizeBeats(measure.OtherBeats);
            }
        }
        // These three score-wide passes run after the per-track loop, so they see clamped capos
        // and beats that are already cleaned.
        score.SanitizeOrphanForwardConnections();
        score.SanitizeTieChainEffects();
        score.NormalizeSlideDirections();
    }

    /// <summary>
    /// Changes beats in place; the parameter accepts any beat sequence, so each of the three voice
    /// lists can be passed directly.
    /// </summary>
    private static void SanitizeBeats(IEnumerable<Beat> beats)
    {
        foreach (var beat in beats)
        {
            foreach (var note in beat.Notes)
            {
                note.NormalizeHarmonic();
            }
            // Arpeggio wins over cutting. Example: Arpeggio Up with Cutting Down keeps Arpeggio Up
            // and sets Cutting to None.
            if (beat.Arpeggio != ArpeggioDirection.None
                && beat.Cutting != CuttingDirection.None)
            {
                beat.Cutting = CuttingDirection.None;
            }
        }
    }

    private static string MigrateIfNeeded(string json)
    {
        var root = JsonNode.Parse(json) as JsonObject
            ?? throw new InvalidDataException("Score JSON root is not an object.");
        // A missing or null SchemaVersion counts as version 1, so a file with no version runs
        // every step. A value that is present but not an integer makes GetValue throw, and the
        // load fails.
        var version = root["SchemaVersion"]?.GetValue<int>() ?? 1;
        // Current or newer files return the original text unchanged, formatting included; newer
        // files are bound as they are, with no downgrade.
        if (version >= CurrentSchemaVersion)
        {
            return json;
        }

        // Each guard tests the file's original version, so a v20 file runs every step from
        // MigrateV24ToV25 onward. Order matters: MigrateV24ToV25 turns Volta into a number before
        // MigrateV46ToV47 wraps it in a list, and MigrateV7ToV8 renames Position to Cejilla before
        // MigrateV17ToV18 moves those markers.
        if (version < 2) MigrateV1ToV2(root);
        if (version < 3) MigrateV2ToV3(root);
        if (version < 8) MigrateV7ToV8(root);
        if (version < 12) MigrateV11ToV12(root);
        if (version < 14) MigrateV13ToV14(root);
        if (version < 18) MigrateV17ToV18(root);
        if (version < 25) MigrateV24ToV25(root);
        if (version < 26) MigrateV25ToV26(root);
        if (version < 29) MigrateV28ToV29(root);
        if (version < 40) MigrateV39ToV40(root);
        if (version < 42) MigrateV41ToV42(root);
        if (version < 45) MigrateV44ToV45(root);
        if (version < 46) MigrateV45ToV46(root);
        if (version < 47) MigrateV46ToV47(root);
        if (version < 48) MigrateV47ToV48(root);

        // Stamped only after all steps. The tree is written back with the same options, so the
        // text passed on for binding is indented.
        root["SchemaVersion"] = CurrentSchemaVersion;
        return root.ToJsonString(JsonOptions);
    }

    // v41 → v42: los bends por semitonos pasan a cuartos de tono: SemitonesUp × 2 es el
    // pico y el destino, y el origen queda en 0.
    private static void MigrateV41ToV42(JsonObject root)
    {
        // A level that is missing or has the wrong JSON type is skipped rather than treated as an
        // error, so a partial or hand-edited file still migrates; the other per-measure steps
        // follow the same pattern.
        if (root["Tracks"] is not JsonArray tracks)
        {
            return;
        }
        foreach (var trackNode in tracks)
        {
            if (trackNode is not JsonObject track || track["Measures"] is not JsonArray measures)
            {
                continue;
            }
            foreach (var measureNode in measures)
            {
                if (measureNode is not JsonObject measure)
                {
                    continue;
                }
                // The three voice arrays that MigrateV1ToV2 creates.
                string[] voices = ["MelodyBeats", "BassBeats", "OtherBeats"];
                foreach (var voice in voices)
                {
                    if (measure[voice] is not JsonArray beats)
                    {
                        continue;
                    }
                    foreach (var beatNode in beats)
                    {
                        if (beatNode is not JsonObject beat || beat["Notes"] is not JsonArray notes)
                        {
                            continue;
                        }
                        foreach (var noteNode in notes)
                        {
                            // Only bends that still carry SemitonesUp are converted, so a bend
                            // that already has quarter-tone fields is left alone.
                            if (noteNode is not JsonObject note
                                || note["Effects"] is not JsonObject effects
                                || effects["Bend"] is not JsonObject bend
                                || !bend.ContainsKey("SemitonesUp"))
                            {
                                continue;
                            }
                            // Example: SemitonesUp 2 gives Origin 0, Peak 4 and Destination 4; a
                            // null SemitonesUp gives 0 for all three.
                            var up = (bend["SemitonesUp"]?.GetValue<int>() ?? 0) * 2;
                            bend.Remove("SemitonesUp");
                            bend["OriginQuarter"] = 0;
                            bend["PeakQuarter"] = up;
                            bend["DestinationQuarter"] = up;
                        }
                    }
                }
            }
        }
    }

    // v45 → v46: el cambio de tempo pasa del compás al primer pulso de la primera voz
    // que tenga pulsos.
    private static void MigrateV45ToV46(JsonObject root)
    {
        if (root["Tracks"] is not JsonArray tracks)
        {
            return;
        }
        foreach (var trackNode in tracks)
        {
            if (trackNode is not JsonObject track || track["Measures"] is not JsonArray measures)
            {
                continue;
            }
            foreach (var measureNode in measures)
            {
                // The key is removed before its value is checked, so a null tempo or one that
                // cannot be read as a number is dropped rather than moved.
                if (measureNode is not JsonObject measure || !measure.ContainsKey("TempoChange"))
                {
                    continue;
                }
                var value = measure["TempoChange"];
                measure.Remove("TempoChange");
                if (value is null)
                {
                    continue;
                }
                double bpm;
                try
                {
                    // A value that cannot be read as a double, such as a string, is discarded
                    // without error.
                    bpm = value.GetValue<double>();
                }
                catch
                {
                    continue;
                }
                // El cambio de tempo es único para todo el compás y se fija en la primera voz
                // con pulsos.
                foreach (var voice in new[] { "MelodyBeats", "BassBeats", "OtherBeats" })
                {
                    // Example: with MelodyBeats empty and BassBeats holding beats, the tempo goes
                    // on BassBeats[0]. If no voice starts with a beat object, the tempo is lost.
                    // Any TempoChange already on that beat is overwritten.
                    if (measure[voice] is JsonArray beats && beats.Count > 0
                        && beats[0] is JsonObject beat)
                    {
                        beat["TempoChange"] = bpm;
                        break;
                    }
                }
            }
        }
    }

    // v46 → v47: el número de volta pasa a ser una lista (VoltaNumbers); un valor 0 o
    // ilegible se descarta.
    private static void MigrateV46ToV47(JsonObject root)
    {
        if (root["Tracks"] is not JsonArray tracks)
        {
            return;
        }
        foreach (var trackNode in tracks)
        {
            if (trackNode is not JsonObject track || track["Measures"] is not JsonArray measures)
            {
                continue;
            }
            foreach (var measureNode in measures)
            {
                if (measureNode is not JsonObject measure
                    || !measure.ContainsKey("Volta"))
                {
                    continue;
                }
                var volta = measure["Volta"];
                // Removed before parsing, so an unreadable Volta leaves the measure with no volta
                // at all.
                measure.Remove("Volta");
                int voltaNumber;
                try
                {
                    // Null counts as 0; a value that is not an integer throws and skips the
                    // measure.
                    voltaNumber = volta is null ? 0 : volta.GetValue<int>();
                }
                catch
                {
                    continue;
                }
                // Example: Volta 2 becomes VoltaNumbers [2], a one-element array; 0 or a negative
                // value leaves no field.
                if (voltaNumber > 0)
                {
                    measure["VoltaNumbers"] = new JsonArray(voltaNumber);
                }
            }
        }
    }

    // v47 → v48: LetRing deja de ser un bool. El true de los archivos antiguos se traduce
    // a AcrossMeasures, y false a ausencia del campo.
    private static void MigrateV47ToV48(JsonObject root)
    {
        if (root["Tracks"] is not JsonArray tracks)
        {
            return;
        }
        foreach (var trackNode in tracks)
        {
            if (trackNode is not JsonObject track || track["Measures"] is not JsonArray measures)
            {
                continue;
            }
            foreach (var measureNode in measures)
            {
                if (measureNode is not JsonObject measure)
                {
                    continue;
                }
                foreach (var voiceName in new[] { "MelodyBeats", "BassBeats", "OtherBeats" })
                {
                    if (measure[voiceName] is not JsonArray beats)
                    {
                        continue;
                    }
                    foreach (var beatNode in beats)
                    {
                        if (beatNode is not JsonObject beat || !beat.ContainsKey("LetRing"))
                        {
                            continue;
                        }
                        var value = beat["LetRing"];
                        // An explicit null is dropped, so binding falls back to the model's
                        // default.
                        if (value is null)
                        {
                            beat.Remove("LetRing");
                            continue;
                        }
                        // A string is taken to be an enum name already and is kept as it is.
                        if (value.GetValueKind() == JsonValueKind.String)
                        {
                            continue;
                        }
                        var wasOn = false;
                        // Any value that is not a boolean, such as a number, counts as false, and
                        // the field is removed.
                        try { wasOn = value.GetValue<bool>(); } catch { }
                        if (wasOn)
                        {
                            // nameof keeps the string equal to the enum member name, which the
                            // string enum converter reads back.
                            beat["LetRing"] = nameof(LetRingKind.AcrossMeasures);
                        }
                        else
                        {
                            beat.Remove("LetRing");
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// v44 → v45: Fermata changes from a boolean to FermataKind. The rules match MigrateV47ToV48:
    /// null or false removes the field, true becomes Normal, and a string is kept.
    /// </summary>
    private static void MigrateV44ToV45(JsonObject root)
    {
        if (root["Tracks"] is not JsonArray tracks)
        {
            return;
        }
        foreach (var trackNode in tracks)
        {
            if (trackNode is not JsonObject track || track["Measures"] is not JsonArray measures)
            {
                continue;
            }
            foreach (var measureNode in measures)
            {
                if (measureNode is not JsonObject measure)
                {
                    continue;
                }
                foreach (var voiceName in new[] { "MelodyBeats", "BassBeats", "OtherBeats" })
                {
                    if (measure[voiceName] is not JsonArray beats)
                    {
                        continue;
                    }
                    foreach (var beatNode in beats)
                    {
                        if (beatNode is not JsonObject beat || !beat.ContainsKey("Fermata"))
                        {
                            continue;
                        }
                        var value = beat["Fermata"];
                        if (value is null)
                        {
                            beat.Remove("Fermata");
                            continue;
                        }
                        if (value.GetValueKind() == JsonValueKind.String)
                        {
                            continue;
                        }
                        var wasOn = false;
                        try { wasOn = value.GetValue<bool>(); } catch { }
                        if (wasOn)
                        {
                            beat["Fermata"] = nameof(FermataKind.Normal);
                        }
                        else
                        {
                            beat.Remove("Fermata");
                        }
                    }
                }
            }
        }
    }

    // v28 → v29: ShowComposer se funde en los bloques de Credits, Composer se
    // convierte en el primer bloque (sin etiqueta) si estaba informado y se retiran Arranger
    // y Copyright, que ya no existen.
    private static void MigrateV28ToV29(JsonObject root)
    {
        // A missing or null Composer counts as empty, and so produces no credit block.
        var composer = root["Composer"]?.GetValue<string>() ?? "";
        // Visibility defaults to shown when HeaderDisplay or ShowComposer is missing or is not a
        // boolean.
        var showComposer = true;
        if (root["HeaderDisplay"] is JsonObject headerDisplay)
        {
            if (headerDisplay["ShowComposer"] is JsonValue v && v.TryGetValue<bool>(out var shown))
            {
                showComposer = shown;
            }
            // Removed whether or not it could be read.
            headerDisplay.Remove("ShowComposer");
        }

        var blocks = new JsonArray();
        // Example: a non-blank Composer with ShowComposer false gives one block with an empty
        // Label, that Name and Visible false. A blank or whitespace-only Composer gives an empty
        // Credits array.
        if (!string.IsNullOrWhiteSpace(composer))
        {
            blocks.Add(new JsonObject
            {
                ["Label"] = "",
                ["Name"] = composer,
                ["Visible"] = showComposer
            });
        }
        // Credits is always replaced, so any Credits array already in the old file is overwritten.
        root["Credits"] = blocks;
        root.Remove("Composer");
        root.Remove("Arranger");
        root.Remove("Copyright");
    }

    // v39 → v40: las direcciones al coda/al doble coda pasan a ser un campo propio
    // (ToCodaDirective) independiente del salto.
    private static void MigrateV39ToV40(JsonObject root)
    {
        if (root["Tracks"] is not JsonArray tracks)
        {
            return;
        }
        foreach (var trackNode in tracks)
        {
            if (trackNode is not JsonObject track || track["Measures"] is not JsonArray measures)
            {
                continue;
            }
            foreach (var measureNode in measures)
            {
                if (measureNode is not JsonObject measure)
                {
                    continue;
                }
                if (measure["JumpDirective"] is JsonValue jump && jump.TryGetValue<string>(out var value)
                    && (value == "ToCoda" || value == "ToDoubleCoda"))
                {
                    measure["ToCodaDirective"] = value;
                    measure["JumpDirective"] = "None";
                }
            }
        }
    }

    // v25 → v26: MidiProgram se sustituye por el timbre Spanish/Nylon/Steel.
    private static void MigrateV25ToV26(JsonObject root)
    {
        if (root["Tracks"] is not JsonArray tracks)
        {
            return;
        }
        foreach (var trackNode in tracks)
        {
            if (trackNode is not JsonObject track)
            {
                continue;
            }
            // Only an integer MidiProgram is mapped and removed; a non-integer value stays where
            // it is.
            if (track["MidiProgram"] is JsonValue v && v.TryGetValue<int>(out var program))
            {
                // Example: 12 or 24 gives Nylon, 22 gives Spanish, and 25 or any other number
                // gives Steel.
                track["Timbre"] = program switch
                {
                    12 => "Nylon",
                    22 => "Spanish",
                    24 => "Nylon",
                    _ => "Steel"
                };
                track.Remove("MidiProgram");
            }
        }
    }

    // v24 → v25: la volta pasa de nombre a número: "First"/"Second" → 1/2, el resto → 0.
    private static void MigrateV24ToV25(JsonObject root)
    {
        if (root["Tracks"] is not JsonArray tracks)
        {
            return;
        }
        foreach (var trackNode in tracks)
        {
            if (trackNode is not JsonObject track || track["Measures"] is not JsonArray measures)
            {
                continue;
            }
            foreach (var measureNode in measures)
            {
                if (measureNode is not JsonObject measure)
                {
                    continue;
                }
                // Only string values convert; a Volta that is already a number is left as it is.
                // Example: First → 1, Second → 2, anything else → 0, which MigrateV46ToV47 later
                // drops.
                if (measure["Volta"] is JsonValue volta && volta.TryGetValue<string>(out var name))
                {
                    measure["Volta"] = name switch
                    {
                        "First" => 1,
                        "Second" => 2,
                        _ => 0
                    };
                }
            }
        }
    }

    // v17 → v18: las marcas de cejilla del compás (Markers con Kind "Cejilla") pasan a ser
    // texto del primer pulso de la primera voz que tenga pulsos.
    private static void MigrateV17ToV18(JsonObject root)
    {
        if (root["Tracks"] is not JsonArray tracks)
        {
            return;
        }
        foreach (var trackNode in tracks)
        {
            if (trackNode is not JsonObject track || track["Measures"] is not JsonArray measures)
            {
                continue;
            }
            foreach (var measureNode in measures)
            {
                if (measureNode is JsonObject measure)
                {
                    MigrateMeasureCejillaToBeat(measure);
                }
            }
        }
    }

    /// <summary>
    /// Removes every Cejilla marker from the measure and leaves markers of other kinds. If any
    /// removed marker had non-empty text, one text is written on a beat.
    /// </summary>
    private static void MigrateMeasureCejillaToBeat(JsonObject measure)
    {
        if (measure["Markers"] is not JsonArray markers)
        {
            return;
        }
        string? text = null;
        // Walks backwards so RemoveAt does not shift markers not yet visited. As a result, the
        // text kept is the earliest non-empty one. Example: [Cejilla "A", Rehearsal, Cejilla "B"]
        // leaves [Rehearsal] and the text "A".
        for (var i = markers.Count - 1; i >= 0; i--)
        {
            if (markers[i] is not JsonObject marker || marker["Kind"]?.GetValue<string>() != "Cejilla")
            {
                continue;
            }
            var markerText = marker["Text"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(markerText))
            {
                text = markerText;
            }
            markers.RemoveAt(i);
        }
        // With no text, the markers are still removed and no beat is changed.
        if (text is null)
        {
            return;
        }
        // Same voice search as MigrateV45ToV46: the first beat of the first voice that has one
        // gets both fields. If no voice has such a beat, the text is lost.
        foreach (var voice in new[] { "MelodyBeats", "BassBeats", "OtherBeats" })
        {
            if (measure[voice] is not JsonArray beats || beats.Count == 0
                || beats[0] is not JsonObject beat)
            {
                continue;
            }
            beat["CejillaText"] = text;
            beat["CejillaEnd"] = true;
            return;
        }
    }

    /// <summary>
    /// Copies the root StaffSpaceMm into Stylesheet and leaves the root value in place. A missing,
    /// null, zero or negative value does nothing.
    /// </summary>
    private static void MigrateV13ToV14(JsonObject root)
    {
        var staffSpace = root["StaffSpaceMm"]?.GetValue<double>() ?? 0.0;
        if (staffSpace <= 0)
        {
            return;
        }

        // A missing Stylesheet, or one that is not an object, is replaced by a new empty object.
        if (root["Stylesheet"] is not JsonObject stylesheet)
        {
            stylesheet = new JsonObject();
            root["Stylesheet"] = stylesheet;
        }
        // A StaffSpaceMm already in Stylesheet is kept.
        if (!stylesheet.ContainsKey("StaffSpaceMm"))
        {
            stylesheet["StaffSpaceMm"] = staffSpace;
        }
    }

    private static void MigrateV11ToV12(JsonObject root)
    {
        // Boolean true becomes SwingTriplet and false becomes Straight; a value that is already a
        // string is left alone.
        if (root["SwingFeel"] is JsonValue v && v.TryGetValue<bool>(out var legacySwing))
        {
            root["SwingFeel"] = legacySwing ? "SwingTriplet" : "Straight";
        }
    }

    private static void MigrateV7ToV8(JsonObject root)
    {
        if (root["Tracks"] is not JsonArray tracks)
        {
            return;
        }
        foreach (var trackNode in tracks)
        {
            if (trackNode is not JsonObject track || track["Measures"] is not JsonArray measures)
            {
                continue;
            }
            foreach (var measureNode in measures)
            {
                if (measureNode is not JsonObject measure || measure["Markers"] is not JsonArray markers)
                {
                    continue;
                }
                foreach (var markerNode in markers)
                {
                    if (markerNode is not JsonObject marker)
                    {
                        continue;
                    }
                    // Position becomes the literal Cejilla. MeasureMarkerKind has no member with
                    // that name, and MigrateV17ToV18 later turns these markers into beat text.
                    var kind = marker["Kind"]?.GetValue<string>();
                    if (kind == "Rehearsal")
                    {
                        marker["Kind"] = nameof(MeasureMarkerKind.RehearsalLetter);
                    }
                    else if (kind == "Position")
                    {
                        marker["Kind"] = "Cejilla";
                    }
                }
            }
        }
    }

    private static void MigrateV2ToV3(JsonObject root)
    {
        // Adds the key only when it is absent, so an existing value, even null, is kept.
        if (!root.ContainsKey("AutoConcertKey"))
        {
            root["AutoConcertKey"] = false;
        }
    }

    /// <summary>
    /// Splits the single Beats array into three voices. Example: Beats [b1, b2] becomes MelodyBeats
    /// [b1, b2], BassBeats [] and OtherBeats [].
    /// </summary>
    private static void MigrateV1ToV2(JsonObject root)
    {
        if (root["Tracks"] is not JsonArray tracks)
        {
            return;
        }
        foreach (var trackNode in tracks)
        {
            if (trackNode is not JsonObject track || track["Measures"] is not JsonArray measures)
            {
                continue;
            }
            foreach (var measureNode in measures)
            {
                if (measureNode is not JsonObject measure)
                {
                    continue;
                }
                JsonNode? oldBeats = null;
                if (measure.ContainsKey("Beats"))
                {
                    oldBeats = measure["Beats"];
                    measure.Remove("Beats");
                }
                // Any existing voice arrays are overwritten. A measure with no Beats, or with
                // Beats null, gets three empty arrays.
                measure["MelodyBeats"] = oldBeats?.DeepClone() ?? new JsonArray();
                measure["BassBeats"] = new JsonArray();
                measure["OtherBeats"] = new JsonArray();
            }
        }
    }

    /// <summary>
    /// Shared by Save, Serialize, Deserialize and the migrated text. Output is indented, enums are
    /// written by name and accepted as names or numbers on read, nulls are left out when writing,
    /// and non-ASCII text such as accents is written unescaped.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
}
