using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using GuitarTabBuilder.Core.Models;

namespace GuitarTabBuilder.App.Editing;

/// <summary>
/// In-app clipboard: copied beats or measures, stored as JSON and restored in-session via
/// cut/copy/paste. Internal only — nothing is written to the system clipboard.
/// </summary>
public static class ClipboardData
{
    /// <summary>
    /// Enums are written as names, and null members are left out of the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string? BeatsJson { get; private set; }

    /// <summary>
    /// Single-voice payload — a single-voice selection preserved as its per-measure beat lists,
    /// together with the voice it was taken from.
    /// </summary>
    public static string? SingleVoiceMeasuresJson { get; private set; }

    /// <summary>
    /// Set only by SetSingleVoiceMeasures and left in place by the other setters and by Clear, so
    /// it can outlive its payload; check HasSingleVoiceMeasures before reading it.
    /// </summary>
    public static Voice? SingleVoiceSource { get; private set; }

    /// <summary>
    /// Whole-measure payload (a complete <see cref="Measure"/> per copied measure). Holds its own
    /// independent beat lists, separate from the score's live measures.
    /// </summary>
    public static string? MeasuresJson { get; private set; }

    /// <summary>
    /// Each setter clears the other two payloads, so at most one Has flag is true at a time.
    /// </summary>
    public static bool HasContent => HasBeats || HasSingleVoiceMeasures || HasMeasures;

    public static bool HasBeats => !string.IsNullOrEmpty(BeatsJson);

    public static bool HasSingleVoiceMeasures => !string.IsNullOrEmpty(SingleVoiceMeasuresJson);

    public static bool HasMeasures => !string.IsNullOrEmpty(MeasuresJson);

    public static void SetBeats(IEnumerable<Beat> beats)
    {
        // Reuses the list when possible so the sequence is enumerated only once.
        var list = beats as List<Beat> ?? new List<Beat>(beats);
        // An empty selection stores null, and the other payloads are still cleared, so copying
        // nothing empties the clipboard.
        BeatsJson = list.Count == 0 ? null : JsonSerializer.Serialize(list, JsonOptions);
        SingleVoiceMeasuresJson = null;
        MeasuresJson = null;
    }

    /// <summary>
    /// Each call deserializes new objects, so a paste never shares instances with the copied beats
    /// or with an earlier paste.
    /// </summary>
    public static List<Beat> GetBeats() =>
        string.IsNullOrEmpty(BeatsJson)
            ? new List<Beat>()
            : JsonSerializer.Deserialize<List<Beat>>(BeatsJson, JsonOptions) ?? new List<Beat>();

    public static void SetSingleVoiceMeasures(Voice voice, IEnumerable<List<Beat>> measureBeats)
    {
        var measures = measureBeats as List<List<Beat>> ?? new List<List<Beat>>(measureBeats);
        // The source voice is recorded even when the measure list is empty and the payload stays
        // null.
        SingleVoiceMeasuresJson = measures.Count == 0 ? null : JsonSerializer.Serialize(measures, JsonOptions);
        SingleVoiceSource = voice;
        BeatsJson = null;
        MeasuresJson = null;
    }

    public static List<List<Beat>> GetSingleVoiceMeasures() =>
        string.IsNullOrEmpty(SingleVoiceMeasuresJson)
            ? new List<List<Beat>>()
            : (JsonSerializer.Deserialize<List<List<Beat>>>(SingleVoiceMeasuresJson, JsonOptions) ?? new List<List<Beat>>());

    /// <summary>
    /// Stores whole measures for a future measure-level paste. No source <see cref="Voice"/> is tracked.
    /// </summary>
    public static void SetMeasures(IEnumerable<Measure> measures)
    {
        var list = measures as List<Measure> ?? new List<Measure>(measures);
        // Serialising makes a deep snapshot, so later edits to the score's live measures do not
        // reach the clipboard.
        MeasuresJson = list.Count == 0 ? null : JsonSerializer.Serialize(list, JsonOptions);
        BeatsJson = null;
        SingleVoiceMeasuresJson = null;
    }

    public static List<Measure> GetMeasures() =>
        string.IsNullOrEmpty(MeasuresJson)
            ? new List<Measure>()
            : JsonSerializer.Deserialize<List<Measure>>(MeasuresJson, JsonOptions) ?? new List<Measure>();

    public static void Clear()
    {
        BeatsJson = null;
        SingleVoiceMeasuresJson = null;
        MeasuresJson = null;
    }
}
