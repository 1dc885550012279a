using GuitarTabBuilder.Core.Models;
using GuitarTabBuilder.Core.Music;
using GuitarTabBuilder.Core.Style;

namespace GuitarTabBuilder.Core.Playback;

/// <summary>
/// Converts a <see cref="Score"/> into a time-stamped <see cref="MidiSequence"/> ready for playback.
/// </summary>
/// <remarks>
/// Handles swing feel (non-constant tempo), ties (merging), dead notes (percussion), and bends.
/// For split monophonic voices, handles 2-channel allocation and note pairing (NoteId), and cross-voice tie detection.
/// </remarks>
public static class MidiSequenceBuilder
{
    /// <summary>
    /// Expands a score into a time-stamped <see cref="MidiSequence"/>.
    /// Expression effects are processed with schedule modifications; same-key overlaps get channel reassignment.
    /// </summary>
    public static MidiSequence Build(Score score, SoundFontProfile soundFont)
    {
        // Only the first track is played.
        if (score.Tracks.Count == 0)
        {
            // With no tracks there is nothing to schedule; the empty sequence carries no program
            // changes either.
            return new MidiSequence();
        }

        var track = score.Tracks[0];
        var acc = new List<MidiEvent>();
        var beats = new List<BeatTimestamp>();
        var measureTimeline = new List<MeasureTimeSpan>();

        // All voice-pool channels get the track's program at time 0. Channel reassignment can
        // later move notes to any channel of a pool, so every channel must already sound the same
        // instrument.
        int program = soundFont.ProgramFor(track.Timbre ?? GuitarTimbre.Steel);
        foreach (int ch in PlaybackConstants.AllVoiceChannels)
        {
            acc.Add(new MidiEvent(0, ch, MidiEventKind.ProgramChange, program, 0));
        }

        // Soundfonts without a drum kit play dead notes with a dedicated program on the dead-note channels;
        // some of those channels get their volume raised.
        if (!soundFont.HasDrumKit)
        {
            if (soundFont.DeadNoteProgram is int deadProgram)
            {
                foreach (int ch in PlaybackConstants.DeadNoteChannelsAll)
                {
                    acc.Add(new MidiEvent(0, ch, MidiEventKind.ProgramChange, deadProgram, 0));
                    if (PlaybackConstants.DeadNoteChannelsBoosted.Contains(ch))
                    {
                        // Boost volume to 127 to match the sf2-level gain offset.
                        acc.Add(new MidiEvent(0, ch, MidiEventKind.ControlChange, PlaybackConstants.CcChannelVolumeMsb, PlaybackConstants.ChannelVolumeDeadBoost));
                    }
                }
            }
        }

        double time = 0;
        double currentTempo = score.Tempo;
        TimeSignature timeSignature = score.TimeSignature;
        SwingFeelKind swingFeel = score.SwingFeel;
        var melodyVoices = new VoiceState();
        var bassVoices = new VoiceState();
        var otherVoices = new VoiceState();

        // Cross-measure let ring: dictionary keyed by string index → carry info for notes ringing on from the previous measure.
        var letRingCarry = new Dictionary<int, LetRingCarryEntry>();
        int prevMeasureIndex = int.MinValue;
        Measure? prevMeasure = null;

        // Expression effects: accumulate schedule modifications per measure
        var arpeggioPoints = new List<ArpeggioPoint>();
        var cuttingPoints = new List<CuttingPoint>();

        // Build the dynamics timeline for the whole track (cross-measure level).
        var dynamicsTimeline = BuildDynamicsTimeline(track);

        foreach (int measureIndex in PlaybackProgressionExpander.Expand(track))
        {
            Measure measure = track.Measures[measureIndex];
            // Time signature, swing and entering tempo are looked up per played measure index, so
            // repeats and jumps from the progression expander get the settings of the measure
            // actually played.
            timeSignature = track.EffectiveTimeSignatureAt(score.TimeSignature, measureIndex);
            swingFeel = track.EffectiveSwingFeelAt(score.SwingFeel, measureIndex);
            currentTempo = track.EffectiveTempoBefore(score.Tempo, measureIndex);
            double measureStart = time;
            // Measure length in quarters. For example, 6/8 gives 6 * (4 / 8) = 3, and 3/4 gives 3.
            double measureQuarters = timeSignature.Numerator * (PlaybackConstants.QuartersPerWhole / timeSignature.Denominator);

            // Per-measure timeline: each run of the measure gets its own timing,
            // because a fermata earlier in the measure lengthens every later position.
            var fermataExtensions = ComputeFermataExtensions(measure, measureQuarters, score.Stylesheet);
            var tempoTimeline = BuildTempoTimeline(measure, currentTempo, swingFeel, fermataExtensions);
            var crossVoiceStrikes = BuildCrossVoiceSameStringStrikeMap(
                measure, measureStart, tempoTimeline, swingFeel, score.Stylesheet, fermataExtensions);
            var letRingIntervals = BuildLetRingIntervals(
                measure, measureStart, tempoTimeline, swingFeel, score.Stylesheet, fermataExtensions);

            // Cross-measure let ring: process carry-over notes from the previous measure
            bool needsCarry = measureIndex == prevMeasureIndex + 1 && prevMeasure is not null && prevMeasure.LetRingCarriesPastEnd();
            ResolveLetRingCarry(letRingCarry, needsCarry, measureStart, letRingIntervals, crossVoiceStrikes, acc);

            // Process the three voices: Melody, Bass, Other
            ProcessVoice(measure.MelodyBeats, GuitarTabBuilder.Core.Models.Voice.Melody, measureIndex, measureStart, tempoTimeline, swingFeel, track, acc, beats, melodyVoices, arpeggioPoints, cuttingPoints, soundFont, score.PlaybackSettings, score.Stylesheet, dynamicsTimeline, fermataExtensions, crossVoiceStrikes, letRingIntervals, letRingCarry);
            ProcessVoice(measure.BassBeats, GuitarTabBuilder.Core.Models.Voice.Bass, measureIndex, measureStart, tempoTimeline, swingFeel, track, acc, beats, bassVoices, arpeggioPoints, cuttingPoints, soundFont, score.PlaybackSettings, score.Stylesheet, dynamicsTimeline, fermataExtensions, crossVoiceStrikes, letRingIntervals, letRingCarry);
            ProcessVoice(measure.OtherBeats, GuitarTabBuilder.Core.Models.Voice.Other, measureIndex, measureStart, tempoTimeline, swingFeel, track, acc, beats, otherVoices, arpeggioPoints, cuttingPoints, soundFont, score.PlaybackSettings, score.Stylesheet, dynamicsTimeline, fermataExtensions, crossVoiceStrikes, letRingIntervals, letRingCarry);

            // Fold the measure's adjusted quarter span through the run's timeline (fermata extensions folded in),
            // so the measure is not clipped early when a fermata lengthens its score time.
            time = AdjustedQToMs(AdjustTimeQ(measureQuarters, fermataExtensions), tempoTimeline, measureStart);
            // The measure ends at its fermata-adjusted length rather than at the last note's end,
            // so the next measure starts after the held fermata.
            measureTimeline.Add(new MeasureTimeSpan(measureIndex, measureStart, time));
            prevMeasureIndex = measureIndex;
            prevMeasure = measure;
        }

        // ArpeggioPoint/CuttingPoint are point events at stroke onset (schedule time); the strum roll
        // runs entirely AFTER that point (from NoteOn onward), so cross-measure strums need no special casing.
        ApplyArpeggioPostProcess(acc, arpeggioPoints);
        ApplyCuttingPostProcess(acc, cuttingPoints);

        // Time is milliseconds as a double (swing/triplets are not exactly representable at integer milliseconds).
        // At equal timestamps: program/CC before notes, NoteOff before NoteOn.
        acc.Sort((a, b) =>
        {
            int cmp = a.TimeMs.CompareTo(b.TimeMs);
            if (cmp == 0)
            {
                // At one timestamp a NoteOff must come before a NoteOn of the same key on the same
                // channel. Otherwise a repeated note would be cut off by the previous note's
                // release.
                return EventOrderKey(a.Kind).CompareTo(EventOrderKey(b.Kind));
            }
            return cmp;
        });

        // Two overlapping notes of the same key on one channel would cut each other off. Move such a note to another channel of its pool.
        ReassignChannelsToAvoidSameKeyOverlap(acc);

        return new MidiSequence
        {
            Events = acc,
            BeatTimestamps = beats,
            MeasureTimeline = measureTimeline,
            TotalDurationMs = time
        };
    }

    /// <summary>
    /// Calculates the total song duration in milliseconds without generating a MIDI event list.
    /// </summary>
    /// <param name="score">The score.</param>
    /// <returns>The total song duration in milliseconds.</returns>
    public static double ComputeTotalDurationMs(Score score)
    {
        // A score with no tracks has zero length, matching the empty sequence that Build returns.
        if (score.Tracks.Count == 0)
        {
            return 0;
        }

        var track = score.Tracks[0];
        double time = 0;
        double currentTempo = score.Tempo;
        TimeSignature timeSignature = score.TimeSignature;
        SwingFeelKind swingFeel = score.SwingFeel;

        foreach (int measureIndex in PlaybackProgressionExpander.Expand(track))
        {
            Measure measure = track.Measures[measureIndex];
            timeSignature = track.EffectiveTimeSignatureAt(score.TimeSignature, measureIndex);
            swingFeel = track.EffectiveSwingFeelAt(score.SwingFeel, measureIndex);
            currentTempo = track.EffectiveTempoBefore(score.Tempo, measureIndex);
            double measureQuarters = timeSignature.Numerator * (PlaybackConstants.QuartersPerWhole / timeSignature.Denominator);
            var fermataExtensions = ComputeFermataExtensions(measure, measureQuarters, score.Stylesheet);
            var tempoTimeline = BuildTempoTimeline(measure, currentTempo, swingFeel, fermataExtensions);
            // Must mirror the timing steps in Build (fermata extensions, tempo timeline,
            // AdjustedQToMs). Only the event generation is left out.
            time = AdjustedQToMs(AdjustTimeQ(measureQuarters, fermataExtensions), tempoTimeline, time);
        }

        return time;
    }

    /// <summary>
    /// At the same timestamps the program/CC events go first, then NoteOff, then NoteOn.
    /// </summary>
    /// <param name="kind">The event kind.</param>
    /// <returns>A sort key to order events at the same timestamps.</returns>
    private static int EventOrderKey(MidiEventKind kind) => kind switch
    {
        MidiEventKind.ProgramChange => 0,
        MidiEventKind.ControlChange => 1,
        MidiEventKind.NoteOff => 2,
        MidiEventKind.NoteOn => 3,
        MidiEventKind.PitchBend => 4,
        _ => 5
    };

    /// <summary>
    /// Two overlapping notes of the same key on one channel would cut each other off (the first NoteOff ends both).
    /// This moves such a note to a channel of the same pool where that key is free; if none is free, the note goes to the pool's
    /// first channel. Channels outside the voice pools (dead/percussion) are left alone.
    /// </summary>
    private static void ReassignChannelsToAvoidSameKeyOverlap(List<MidiEvent> events)
    {
        // Pairs are found before any rewrite, keyed by NoteId and channel. Changing an event's
        // Channel afterwards does not break these stored indices.
        var pairs = PairNoteEvents(events).ToList();
        // Notes are placed in onset order, so each note only competes with notes already placed
        // that started at or before it.
        pairs.Sort((a, b) => events[a.OnIndex].TimeMs.CompareTo(events[b.OnIndex].TimeMs));
        var placed = new List<(int Channel, int Key, double StartMs, double EndMs)>();
        foreach (var (onIndex, offIndex) in pairs)
        {
            var on = events[onIndex];
            var pool = ChannelPoolOf(on.Channel);
            // Dead-note and drum channels fall outside the voice pools and are never moved. The
            // duplicated dead-note hits on separate channels stay where they were put.
            if (pool is null)
            {
                continue;
            }

            int key = on.Data1;
            double start = on.TimeMs;

            double endMs = events[offIndex].TimeMs;
            // Falls back to the pool's first channel when every channel already holds an
            // overlapping note of this key. In that case the overlap is kept.
            int newChannel = pool[0];
            foreach (int candidateChannel in pool)
            {
                bool occupied = false;
                foreach (var other in placed)
                {
                    // Two notes conflict only if they share channel and key and their intervals
                    // truly overlap. A note that starts exactly at another's end does not
                    // conflict.
                    if (other.Channel == candidateChannel && other.Key == key
                        && other.StartMs < endMs && start < other.EndMs)
                    {
                        occupied = true;
                        break;
                    }
                }

                if (!occupied)
                {
                    newChannel = candidateChannel;
                    break;
                }
            }

            placed.Add((newChannel, key, start, endMs));

            if (newChannel != on.Channel)
            {
                int oldChannel = on.Channel;
                // Since the events are records, we use `with` expressions.
                events[onIndex] = on with { Channel = newChannel };
                events[offIndex] = events[offIndex] with { Channel = newChannel };
                // A note's bend events (slide/bend/vibrato) are emitted on the channel chosen at emission time,
                // so moving the NoteOn would orphan them on the old channel. Move the note's pitch-bend events with it:
                // they lie between the NoteOn and its NoteOff (+2 ms covers the reset sent just after the NoteOff).
                for (int i = 0; i < events.Count; i++)
                {
                    var bend = events[i];
                    // Every pitch bend on the old channel inside this note's span moves with it,
                    // including bends of other notes on that channel in the same window. The +2 ms
                    // window catches the reset sent 1 ms after the NoteOff.
                    if (bend.Kind == MidiEventKind.PitchBend && bend.Channel == oldChannel
                        && bend.TimeMs >= start && bend.TimeMs <= endMs + 2.0)
                    {
                        events[i] = bend with { Channel = newChannel };
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds a same-pitch NoteOn/NoteOff pair sharing one NoteId and returns the NoteOff's index.
    /// </summary>
    private static int AddNotePair(List<MidiEvent> events, double onMs, double offMs, int channel, int key, int velocity, int? sharedNoteId = null)
    {
        // The default NoteId is the NoteOn's index at insertion time, which makes it unique among
        // pairs added without a shared id. Dead notes and golpes pass one shared id so that a hit
        // spread over several channels forms one strum unit.
        int noteId = sharedNoteId ?? events.Count;
        events.Add(new MidiEvent(onMs, channel, MidiEventKind.NoteOn, key, velocity) { NoteId = noteId });
        int offIndex = events.Count;
        events.Add(new MidiEvent(offMs, channel, MidiEventKind.NoteOff, key, 0) { NoteId = noteId });
        return offIndex;
    }

    /// <summary>
    /// Returns the indices of paired NoteOn/NoteOff.
    /// </summary>
    private static IEnumerable<(int OnIndex, int OffIndex)> PairNoteEvents(List<MidiEvent> events)
    {
        var offByPair = new Dictionary<(int NoteId, int Channel), int>();
        for (int i = 0; i < events.Count; i++)
        {
            var evt = events[i];
            // Events with NoteId -1 are left out of pairing, so channel reassignment and strum
            // rolls never touch them.
            if (evt.Kind == MidiEventKind.NoteOff && evt.NoteId != MidiEvent.NoNoteId)
            {
                // Keyed by NoteId and channel, because one shared NoteId appears on several
                // dead-note channels. If a key repeats, the last NoteOff found wins.
                offByPair[(evt.NoteId, evt.Channel)] = i;
            }
        }

        for (int i = 0; i < events.Count; i++)
        {
            var evt = events[i];
            if (evt.Kind == MidiEventKind.NoteOn && evt.NoteId != MidiEvent.NoNoteId && offByPair.TryGetValue((evt.NoteId, evt.Channel), out int offIndex))
            {
                yield return (i, offIndex);
            }
        }
    }

    /// <summary>
    /// Collects the strum units (NoteOn units) at a point event (arpeggio/cutting onset) and the time of the following NoteOn in the song.
    /// </summary>
    private static (List<StrumUnit> Units, double NextEventMs) CollectStrumUnitsAt(List<MidiEvent> events, double pointMs)
    {
        var byNoteId = new Dictionary<int, StrumUnit>();
        var orderedUnits = new List<StrumUnit>();
        double nextMs = double.PositiveInfinity;
        for (int i = 0; i < events.Count; i++)
        {
            var evt = events[i];
            if (evt.Kind != MidiEventKind.NoteOn)
            {
                continue;
            }

            // NoteOns within 0.001 ms of the point are counted as struck at it. NoteOns that share
            // a NoteId are grouped into one unit, so a hit duplicated across channels moves as
            // one.
            if (Math.Abs(evt.TimeMs - pointMs) < PlaybackConstants.SameTimeNoteOnEpsilonMs)
            {
                if (!byNoteId.TryGetValue(evt.NoteId, out StrumUnit? unit))
                {
                    unit = new StrumUnit(evt.NoteId, evt.Data1, []);
                    byNoteId[evt.NoteId] = unit;
                    orderedUnits.Add(unit);
                }

                unit.OnIndices.Add(i);
            }
            else if (evt.TimeMs > pointMs && evt.TimeMs < nextMs)
            {
                nextMs = evt.TimeMs;
            }
        }

        return (orderedUnits, nextMs);
    }

    /// <summary>
    /// Spreads the strum units across the given interval (intervalMs per rank), shifting each unit's NoteOns and keeping its NoteOff after them.
    /// </summary>
    private static void ApplyStrumRoll(List<MidiEvent> events, List<StrumUnit> units, bool ascendingKey, double intervalMs)
    {
        var offIndexByPair = new Dictionary<(int NoteId, int Channel), int>();
        foreach (var (onIndex, offIndex) in PairNoteEvents(events))
        {
            offIndexByPair[(events[onIndex].NoteId, events[onIndex].Channel)] = offIndex;
        }

        var ordered = ascendingKey
            ? units.OrderBy(u => u.Key).ToList()
            : units.OrderByDescending(u => u.Key).ToList();

        for (int rank = 0; rank < ordered.Count; rank++)
        {
            // Rank 0 stays at the point, and each later rank is delayed by one more interval. For
            // example, 4 units at 8 ms start at +0, +8, +16 and +24 ms.
            double shift = rank * intervalMs;
            if (shift <= 0)
            {
                continue;
            }

            foreach (int idx in ordered[rank].OnIndices)
            {
                var on = events[idx];
                double shiftedOn = on.TimeMs + shift;
                events[idx] = on with { TimeMs = shiftedOn };
                if (offIndexByPair.TryGetValue((on.NoteId, on.Channel), out int offIndex))
                {
                    // The NoteOff must remain at least 10 ms after the shifted NoteOn, so a staccato strum's note is not removed.
                    double minOffTime = shiftedOn + PlaybackConstants.RollMinGateMs;
                    // A NoteOff that is already later than the shifted NoteOn plus 10 ms is left
                    // alone, so a roll never lengthens a note's release beyond what it needs.
                    if (events[offIndex].TimeMs < minOffTime)
                    {
                        events[offIndex] = events[offIndex] with { TimeMs = minOffTime };
                    }
                }
            }
        }
    }

    /// <summary>
    /// For each cutting point: a fast roll of 8 ms per note, downward cuts starting from the lowest key.
    /// </summary>
    private static void ApplyCuttingPostProcess(List<MidiEvent> events, List<CuttingPoint> points)
    {
        foreach (var (pointMs, direction) in points)
        {
            var (units, _) = CollectStrumUnitsAt(events, pointMs);
            // A point with a single note has nothing to roll.
            if (units.Count <= 1)
            {
                continue;
            }

            // A downward cut rolls from the lowest key up, and an upward cut from the highest key
            // down.
            ApplyStrumRoll(events, units,
                ascendingKey: direction == GuitarTabBuilder.Core.Models.CuttingDirection.Down,
                intervalMs: PlaybackConstants.CuttingStringIntervalMs);
        }
    }

    /// <summary>
    /// For each arpeggio point, rolls the notes at up to 40 ms per note, shortened so the roll fits
    /// into a third of the gap up to the next NoteOn.
    /// </summary>
    private static void ApplyArpeggioPostProcess(List<MidiEvent> events, List<ArpeggioPoint> points)
    {
        foreach (var (pointMs, direction) in points)
        {
            var (units, nextEventMs) = CollectStrumUnitsAt(events, pointMs);
            if (units.Count <= 1)
            {
                continue;
            }

            double slotMs = PlaybackConstants.ArpeggioStringIntervalMs;
            // If no NoteOn follows anywhere in the song, the full 40 ms slot is used.
            if (!double.IsPositiveInfinity(nextEventMs))
            {
                // One third of the remaining interval is rolled, so the last note of the arpeggio does not run into the next stroke.
                double fitting = (nextEventMs - pointMs) / 3.0 / (units.Count - 1);
                slotMs = Math.Min(slotMs, fitting);
            }

            ApplyStrumRoll(events, units, ascendingKey: direction == GuitarTabBuilder.Core.Models.ArpeggioDirection.Up, intervalMs: slotMs);
        }
    }

    /// <summary>
    /// Returns the channel list corresponding to a voice for dynamic channel reassignment.
    /// </summary>
    private static IReadOnlyList<int> VoiceToChannelPool(GuitarTabBuilder.Core.Models.Voice voice) => voice switch
    {
        GuitarTabBuilder.Core.Models.Voice.Melody => PlaybackConstants.MelodyChannels,
        GuitarTabBuilder.Core.Models.Voice.Bass => PlaybackConstants.BassChannels,
        GuitarTabBuilder.Core.Models.Voice.Other => PlaybackConstants.OtherChannels,
        _ => PlaybackConstants.MelodyChannels
    };

    /// <summary>
    /// Processes a set of beats for a single voice, managing channel allocation, note timing, and ties.
    /// </summary>
    private static void ProcessVoice(
        List<Beat> beats,
        GuitarTabBuilder.Core.Models.Voice voice,
        int measureIndex,
        double measureStartMs,
        IReadOnlyList<TempoSegment> tempoTimeline,
        SwingFeelKind swingFeel,
        Track track,
        List<MidiEvent> events,
        List<BeatTimestamp> beatStamps,
        VoiceState state,
        List<ArpeggioPoint> arpeggioPoints,
        List<CuttingPoint> cuttingPoints,
        SoundFontProfile soundFont,
        PlaybackSettings settings,
        Stylesheet stylesheet,
        List<DynamicsMark> dynamicsTimeline,
        IReadOnlyList<FermataExtension> fermataExtensions,
        IReadOnlyDictionary<int, List<double>> crossVoiceStrikes,
        IReadOnlyList<(double StartMs, double EndMs)> letRingIntervals,
        Dictionary<int, LetRingCarryEntry> letRingCarry)
    {
        IReadOnlyList<int> channelPool = VoiceToChannelPool(voice);
        var (startMaps, endMs, quarterMsMaps) = ComputeBeatTiming(beats, measureStartMs, tempoTimeline, swingFeel, stylesheet, fermataExtensions);
        Rational cumulative = Rational.Zero;
        for (int i = 0; i < beats.Count; i++)
        {
            Beat beat = beats[i];
            double start = startMaps[i];
            double endMap = endMs[i];
            double nominalDurationMs = endMap - start;
            Rational writtenBeatStart = cumulative;
            cumulative = cumulative + beat.Duration.Length();
            beatStamps.Add(new BeatTimestamp(measureIndex, voice, i, start, endMap));

            // When the soundfont opts in (accent boost), drive channel volume (CC7):
            // 127 around accented notes, back to 100 otherwise.
            if (soundFont.UseAccentChannelVolumeBoost)
            {
                // Volume goes to 127 for an accented attack and also for a tie that continues an
                // accented note, so the boost is not lost in the middle of a held note.
                int volumeDesired = !beat.IsRest && (beat.Notes.Any(n => n.Effects.Accent)
                    || SustainsAccentedTie(beat, state, track)) ? PlaybackConstants.ChannelVolumeAccentBoost : PlaybackConstants.ChannelVolumeDefault;
                // CC7 is only sent when the level changes, to every channel of this voice's pool,
                // because a note may later be moved to any of them.
                if (volumeDesired != state.LastChannelVolumeCc7)
                {
                    foreach (int ch in channelPool)
                    {
                        events.Add(new MidiEvent(start, ch, MidiEventKind.ControlChange, PlaybackConstants.CcChannelVolumeMsb, volumeDesired));
                    }
                    state.LastChannelVolumeCc7 = volumeDesired;
                }
            }

            if (beat.IsRest)
            {
                // Ties break across rests: the pairing is physical, so a rest interrupts it.
                state.PrevNoteByString.Clear();
                continue;
            }

            double gateRatio = ComputeBeatGateRatio(beat);

            // Uses the beat's written (unswung, rational) position so that it matches the
            // positions stored by CollectDynamicsInVoice.
            DynamicsKind? currentDynamic = GetEffectiveDynamic(dynamicsTimeline, measureIndex, writtenBeatStart);
            int beatVelocity = ComputeBeatVelocity(beat, voice, settings, currentDynamic);

            // Record expression effects
            if (beat.Arpeggio != ArpeggioDirection.None)
            {
                arpeggioPoints.Add(new ArpeggioPoint(start,
                    beat.Arpeggio));
            }

            if (beat.Cutting != CuttingDirection.None)
            {
                cuttingPoints.Add(new CuttingPoint(start,
                    beat.Cutting));
            }

            var next = new Dictionary<int, PrevNote>();
            var voiceStringsThisBeat = new HashSet<int>();

            // Golpe (body hit): one short hit per beat (not per string) — on the drum channel when the soundfont has a kit,
            // otherwise a low note on every dead-note channel.
            if (beat.Golpe != GolpeKind.None)
            {
                // A golpe is a fixed 60 ms hit on channel 9, whatever the beat's length.
                double golpeOffMs = start + PlaybackConstants.GolpeGateMs;
                if (soundFont.HasDrumKit)
                {
                    int percussionKey = beat.Golpe == GolpeKind.Finger ? PlaybackConstants.DrumNoteGolpeFinger : PlaybackConstants.DrumNoteGolpeThumb;
                    _ = AddNotePair(events, start, golpeOffMs, PlaybackConstants.DrumChannel, percussionKey, PlaybackConstants.VelocityGolpe,
                        sharedNoteId: null);
                }
                else if (soundFont.DeadNoteProgram is not null)
                {
                    int deadKey = beat.Golpe == GolpeKind.Finger ? PlaybackConstants.GolpeFallbackKeyFinger : PlaybackConstants.GolpeFallbackKeyThumb; // C2 / E1
                    // One hit repeated on every dead-note channel, sharing a single NoteId.
                    int golpeNoteId = events.Count;
                    foreach (int ch in PlaybackConstants.DeadNoteChannelsAll)
                    {
                        AddNotePair(events, start, golpeOffMs, ch, deadKey, PlaybackConstants.VelocityGolpe, sharedNoteId: golpeNoteId);
                    }
                }
            }

            foreach (Note note in beat.Notes)
            {
                if (note.Effects.Dead && soundFont.HasDrumKit)
                {
                    // Dead note on a soundfont with a drum kit: a short percussion hit on the drum channel.
                    double deadOffMs = start + ((endMap - start) * PlaybackConstants.GateRatioDead);
                    _ = AddNotePair(events, start, deadOffMs, PlaybackConstants.DrumChannel,
                        PlaybackConstants.DrumNoteDead, settings.EffectDead);
                    state.PrevNoteByString.Remove(note.StringIndex);
                    continue;
                }

                // When the soundfont has neither a drum kit nor a dead-note program, a dead note
                // falls through and is played as a pitched note lasting 10 ms.
                if (note.Effects.Dead && soundFont.DeadNoteProgram is not null)
                {
                    // Dead note without a drum kit: a very short pitched note on every dead-note channel, sharing one NoteId.
                    int deadKey = PitchConverter.ToSoundingMidi(note.StringIndex, note.Fret,
                        note.Effects.Harmonic, note.Effects.HarmonicTouchFret,
                        track.Tuning, track.CapoFret);
                    double deadOffMs = start + PlaybackConstants.GateMsDeadFallback;
                    int deadNoteId = events.Count;
                    foreach (int ch in PlaybackConstants.DeadNoteChannelsAll)
                    {
                        _ = AddNotePair(events, start, deadOffMs, ch, deadKey, settings.EffectDead, sharedNoteId: deadNoteId);
                    }

                    state.PrevNoteByString.Remove(note.StringIndex);
                    continue;
                }

                int key = PitchConverter.ToSoundingMidi(note.StringIndex, note.Fret,
                    note.Effects.Harmonic, note.Effects.HarmonicTouchFret,
                    track.Tuning, track.CapoFret);
                // Duplicates are detected by sounding pitch, not by string. Two strings giving the
                // same pitch in one beat make the second a duplicate.
                bool duplicate = !voiceStringsThisBeat.Add(key);

                // Staccato shortens the gate.
                double effectiveGateRatio = note.Effects.Staccato ? PlaybackConstants.GateRatioStaccato : gateRatio;
                double offMs = note.Effects.Dead ? start + PlaybackConstants.GateMsDeadFallback : start + (nominalDurationMs * effectiveGateRatio);

                // Let ring: pick the interval that covers this beat.
                double letRingEnd = FindLetRingEndForBeat(letRingIntervals, start);
                bool willCarryPastThisMeasure = false;
                // A note with a slide-out never let-rings. It keeps its gated end, so the glide
                // finishes where it was written.
                if (letRingEnd > 0 && note.Effects.SlideOut == SlideOutType.None)
                {
                    // Cross-voice same-string strike: if any voice hits this string before the let ring end,
                    // that strike stops the ring.
                    double limit = letRingEnd;
                    // A strike on the same string from any voice before the ring end stops the
                    // ring there. In that case the note is never carried into the next measure.
                    if (FindNextStrikeAfter(crossVoiceStrikes, note.StringIndex, start, limit) is double strikeMs)
                    {
                        offMs = strikeMs;
                    }
                    else
                    {
                        // The note rings until the let ring end; if nothing cuts the ring in this measure,
                        // it may carry on into the next measure.
                        if (letRingEnd > offMs)
                        {
                            offMs = letRingEnd;
                        }

                        willCarryPastThisMeasure = true;
                    }
                }

                // Only the previous beat of this same voice is checked. Other voices on the same
                // string do not form ties or legato.
                if (state.PrevNoteByString.TryGetValue(note.StringIndex, out PrevNote? prev) && IsConnective(prev.Effects))
                {
                    int playerChannel = prev.Channel;
                    if (prev.Effects.HammerOn || prev.Effects.PullOff
                        || prev.Effects.Slide.IsLegatoKind())
                    {
                        // Legato: hammer / pull / legato slide.
                        int legatoVelocity = settings.EffectConnection;
                        // Shorten the previous note so it only briefly overlaps the new one.
                        events[prev.NoteOffEventIndex] =
                            events[prev.NoteOffEventIndex] with { TimeMs = start + PlaybackConstants.HammerPullOverlapMs };
                        // The legato note stays on the previous note's channel so it lines up with
                        // the previous note's pitch-bend events.
                        int offIndex = AddNotePair(events, start, offMs,
                            playerChannel, key, legatoVelocity);
                        if (note.Effects.Vibrato)
                        {
                            EmitVibratoEvents(playerChannel, start, offMs, events);
                        }

                        if (willCarryPastThisMeasure)
                        {
                            letRingCarry[note.StringIndex] =
                                new LetRingCarryEntry(offIndex, letRingEnd);
                        }

                        next[note.StringIndex] = new PrevNote(key, offIndex, playerChannel, legatoVelocity, note.Effects, start, AccentedAttack: false);
                        continue;
                    }
                    else if (prev.Effects.Tie && prev.Key == key)
                    {
                        // Tie and chained ties: the NoteOff is pushed to the end of this note.
                        events[prev.NoteOffEventIndex] = events[prev.NoteOffEventIndex] with { TimeMs = offMs };
                        if (note.Effects.Vibrato)
                        {
                            EmitVibratoEvents(playerChannel, start, offMs, events);
                        }

                        if (willCarryPastThisMeasure)
                        {
                            letRingCarry[note.StringIndex] =
                                new LetRingCarryEntry(prev.NoteOffEventIndex, letRingEnd);
                        }

                        next[note.StringIndex] = new PrevNote(prev.Key, prev.NoteOffEventIndex, playerChannel, prev.Velocity, note.Effects, prev.StartTimeMs, AccentedAttack: prev.AccentedAttack);
                        continue;
                    }
                    else if (prev.Effects.Slide.IsShiftKind()
                             && prev.Effects is { Bend: null, Vibrato: false, SlideOut: SlideOutType.None }
                             && prev.Effects.TrillFret is null)
                    {
                        // Shift slide: the previous note glides toward this note (at most 2 semitones), then this note is struck.
                        int fretDelta = Math.Clamp(key - prev.Key, -2, 2);
                        // The glide ends no later than 5 ms before this note starts.
                        double prevNoteOffMs = events[prev.NoteOffEventIndex].TimeMs;
                        // Ends the glide at least 5 ms before the new strike, so the bend reset
                        // after it lands before the next note on that channel.
                        double slideOutEndMs = Math.Min(prevNoteOffMs, start - PlaybackConstants.ShiftSlideNoteOffLeadMs);
                        // Skipped when the notes have the same pitch, or when the previous note is
                        // too short to finish its glide before the 5 ms margin.
                        if (fretDelta != 0 && slideOutEndMs > prev.StartTimeMs)
                        {
                            // End the previous note where the glide ends.
                            if (slideOutEndMs < prevNoteOffMs)
                            {
                                events[prev.NoteOffEventIndex] =
                                    events[prev.NoteOffEventIndex] with { TimeMs = slideOutEndMs };
                            }

                            EmitSlideOutEvents(prev.Channel, prev.StartTimeMs, slideOutEndMs,
                                fretDelta, events);
                        }
                    }
                }

                int velocity = ComputeNoteVelocity(note, beatVelocity, settings);

                // A repeated pitch within the beat is delayed slightly and moved to the second channel of the pool.
                double onTime = duplicate ? start + PlaybackConstants.UnisonStaggerMs : start;

                // A duplicate goes to the pool's second channel and starts 15 ms late, so two
                // equal keys in one beat do not cancel each other. This assumes every pool has at
                // least two channels.
                int channel = duplicate
                    ? channelPool[1]
                    : channelPool[0];

                // Grace note: up to 70 ms long, either on the beat (pushing the main note later)
                // or just before it.
                if (note.Effects.GraceFret is int graceFret)
                {
                    int gracePitch = PitchConverter.ToSoundingMidi(note.StringIndex,
                        graceFret, HarmonicType.None, 0, track.Tuning, track.CapoFret);
                    double graceSlotMs = PlaybackConstants.GraceDurationMs;
                    double graceStart;
                    if (note.Effects.GraceOnBeat)
                    {
                        // An on-beat grace takes at most half of the main note, and the main note
                        // starts that much later.
                        graceSlotMs = Math.Min(graceSlotMs, (offMs - onTime) * PlaybackConstants.GraceOnBeatMaxFractionOfNote);
                        graceStart = onTime;
                        onTime += Math.Max(0, graceSlotMs);
                    }
                    else
                    {
                        // A grace note before the beat can be shortened only by song time 0. It
                        // keeps its full 70 ms and may overlap the previous beat.
                        graceStart = Math.Max(0, onTime - graceSlotMs);
                    }

                    // A zero or negative slot, which happens when offMs is at or before onTime,
                    // produces no grace note.
                    if (graceSlotMs > 0)
                    {
                        _ = AddNotePair(events, graceStart, graceStart + graceSlotMs, channel, gracePitch, velocity);
                    }
                }

                // Trill: the note is replaced by a rapid alternation between itself and the trill fret, on the same channel,
                // filling the note's whole length.
                if (note.Effects.TrillFret is int trillFret)
                {
                    int trillPitch = PitchConverter.ToSoundingMidi(note.StringIndex,
                        trillFret, HarmonicType.None, 0, track.Tuning, track.CapoFret);
                    // 32nd-note slots at the beat's tempo.
                    double trillSlotMs = quarterMsMaps[i] * PlaybackConstants.QuartersPerWhole / PlaybackConstants.TrillSubdivisionPerWhole;
                    double trillDurationMs = offMs - onTime;
                    // At least two segments, so a trill always sounds the trill pitch at least
                    // once. For example, 475 ms / 62.5 ms rounds to 8 segments. The segments
                    // alternate starting on the main pitch.
                    int oscillations = Math.Max(PlaybackConstants.TrillMinSegments, (int)Math.Round(trillDurationMs / trillSlotMs));
                    int lastNoteOffIndex = -1;
                    for (int s = 0; s < oscillations; s++)
                    {
                        double segStart = onTime + (trillDurationMs * s / oscillations);
                        double segEnd = onTime + (trillDurationMs * (s + 1) / oscillations);
                        int segPitch = s % 2 == 0 ? key : trillPitch;
                        lastNoteOffIndex = AddNotePair(events, segStart, segEnd, channel, segPitch, velocity);
                    }

                    if (willCarryPastThisMeasure)
                    {
                        letRingCarry[note.StringIndex] = new LetRingCarryEntry(lastNoteOffIndex, letRingEnd);
                    }

                    next[note.StringIndex] = new PrevNote(key, lastNoteOffIndex, channel, velocity, note.Effects,
                        onTime, AccentedAttack: note.Effects.Accent);
                }
                else
                {
                    int noteOffIndex = AddNotePair(events, onTime, offMs, channel, key, velocity);

                    if (note.Effects.SlideIn != SlideInType.None
                        && note.Effects is { Bend: null, Vibrato: false })
                    {
                        // Slide-in (slide-from): glissando from below/above the destination note (fret-2 / fret+2).
                        int fretDelta = note.Effects.SlideIn == SlideInType.FromBelow
                            ? Math.Max(0, note.Fret - PlaybackConstants.SlideInOutFretSpan) - note.Fret
                            : note.Fret + PlaybackConstants.SlideInOutFretSpan - note.Fret;
                        EmitSlideInEvents(channel, onTime, offMs, fretDelta, events);
                    }

                    if (note.Effects.SlideOut != SlideOutType.None
                        && note.Effects is { Bend: null, Vibrato: false })
                    {
                        // Slide-out (slide-to): glissando from the origin note in the range of fret+-2.
                        int fretDelta = note.Effects.SlideOut == SlideOutType.Downwards
                            ? Math.Max(0, note.Fret - PlaybackConstants.SlideInOutFretSpan) - note.Fret
                            : note.Fret + PlaybackConstants.SlideInOutFretSpan - note.Fret;
                        EmitSlideOutEvents(channel, onTime, offMs, fretDelta, events);
                    }

                    if (note.Effects.Bend is { } bend)
                    {
                        EmitBendEvents(channel, onTime, offMs, bend, events);
                    }

                    if (note.Effects.Vibrato)
                    {
                        EmitVibratoEvents(channel, onTime, offMs, events);
                    }

                    if (willCarryPastThisMeasure)
                    {
                        letRingCarry[note.StringIndex] =
                            new LetRingCarryEntry(noteOffIndex, letRingEnd);
                    }

                    next[note.StringIndex] = new PrevNote(key, noteOffIndex, channel, velocity, note.Effects, onTime, AccentedAttack: note.Effects.Accent);
                }
            }

            // Only this beat's notes are kept as predecessors. A string left silent for a beat
            // ends any tie or legato chain on it.
            state.PrevNoteByString.Clear();
            foreach (var kv in next)
            {
                state.PrevNoteByString[kv.Key] = kv.Value;
            }
        }
    }

    /// <summary>
    /// The list of <see cref="FermataExtension"/>s in a measure that has fermatas.
    /// </summary>
    private static List<FermataExtension> ComputeFermataExtensions(
        Measure measure, double measureQuarters, Stylesheet stylesheet)
    {
        var onsets = new HashSet<double>();
        var multiplierByOnset = new Dictionary<double, double>();
        foreach (var beats in new[] { measure.MelodyBeats, measure.BassBeats, measure.OtherBeats })
        {
            var onsetQ = 0.0;
            foreach (var beat in beats)
            {

                onsets.Add(onsetQ);
                var multiplier = beat.Fermata switch
                {
                    FermataKind.Short => stylesheet.FermataMultiplierShort,
                    FermataKind.Normal => stylesheet.FermataMultiplierNormal,
                    FermataKind.Long => stylesheet.FermataMultiplierLong,
                    FermataKind.VeryLong => stylesheet.FermataMultiplierVeryLong,
                    _ => 1.0
                };
                if (multiplier > 1.0)
                {
                    // Onsets are rounded so the same position reached through different voices'
                    // floating-point sums lands on one key. When voices disagree, the largest
                    // multiplier at an onset wins.
                    var key = Math.Round(onsetQ, 6);
                    if (!multiplierByOnset.TryGetValue(key, out var existing) || multiplier > existing)
                    {
                        multiplierByOnset[key] = multiplier;
                    }
                }
                onsetQ += beat.Duration.Length().ToDouble() * PlaybackConstants.QuartersPerWhole;
            }
        }

        var orderedOnsets = onsets.OrderBy(o => o).ToList();

        var extensions = new List<FermataExtension>();
        foreach (var (onsetQ, multiplier) in multiplierByOnset.OrderBy(kv => kv.Key))
        {
            // next onset strictly greater than this one — or the measure end if none
            var nextOnsetQ = measureQuarters;
            foreach (var o in orderedOnsets)
            {
                // The next onset is taken across all three voices, so a fermata only lengthens up
                // to the next attack anywhere in the measure, not the full note value of its own
                // beat.
                if (o > onsetQ + 1e-9)
                {
                    nextOnsetQ = o;
                    break;
                }
            }
            var nominalLen = nextOnsetQ - onsetQ;
            // A zero-length gap, which happens when the onset equals the measure end, adds
            // nothing.
            if (nominalLen > 1e-9)
            {
                // The extension is the extra length of the gap to the next onset in any voice. For
                // example, a fermata at onset 1 with the next onset at 2 and multiplier 2 adds 1 *
                // (2 - 1) = 1 quarter. A multiplier of 1 or less never reaches here.
                extensions.Add(new FermataExtension(onsetQ, nominalLen * (multiplier - 1.0)));
            }
        }
        return extensions;
    }
    /// <summary>
    /// Folds the accumulated fermata extensions into a tab position.
    /// </summary>
    private static double AdjustTimeQ(double timeQ, IReadOnlyList<FermataExtension> extensions)
    {
        var total = timeQ;
        foreach (var extension in extensions)
        {
            // Uses a strict "after the onset" test, so a fermata's own onset is not moved but
            // every later position is. For example, with an extension of 1 quarter at onset 1,
            // time 1 stays at 1 and time 2 becomes 3.
            if (timeQ > extension.OnsetQ + 1e-9)
            {
                total += extension.ExtraQ;
            }
        }
        return total;
    }

    private static (double[] Start, double[] EndMs, double[] QuarterMs) ComputeBeatTiming(
        List<Beat> beats, double measureStartMs, IReadOnlyList<TempoSegment> tempoTimeline,
        SwingFeelKind swingFeel, Stylesheet stylesheet,
        IReadOnlyList<FermataExtension> fermataExtensions)
    {
        int count = beats.Count;
        var start = new double[count];
        var endMs = new double[count];
        var quarterMs = new double[count];

        double mapTime = 0;
        double prevMappedEndQ = 0;
        for (int j = 0; j < count; j++)
        {
            double nominal = beats[j].Duration.Length().ToDouble() * PlaybackConstants.QuartersPerWhole;
            // mapTime tracks the straight position, including tuplets, so later non-tuplet beats
            // are still swung from their true written position.
            double straightStartQ = mapTime;
            double straightEndQ = mapTime + nominal;
            // A tuplet beat is not swung: it continues straight from the previous beat's mapped end —
            // `mapTime` (straight input) and `prevMappedEndQ` (mapped output) are independent accumulators.
            double startQ;
            double endQuarter;
            if (!beats[j].Duration.Tuplet.HasValue)
            {
                // Swing feel: map the straight note position to the played position.
                startQ = SwingTimeMapQuarters(swingFeel, straightStartQ);
                endQuarter = SwingTimeMapQuarters(swingFeel, straightEndQ);
            }
            else
            {
                // A tuplet beat starts where the previous beat's mapped end fell and keeps its
                // nominal length unswung.
                startQ = prevMappedEndQ;
                endQuarter = startQ + nominal;
            }
            double atAdjusted = AdjustTimeQ(startQ, fermataExtensions);
            double endAdjusted = AdjustTimeQ(endQuarter, fermataExtensions);
            start[j] = AdjustedQToMs(atAdjusted, tempoTimeline, measureStartMs);
            endMs[j] = AdjustedQToMs(endAdjusted, tempoTimeline, measureStartMs);
            // Records the tempo active at the beat's onset. A trill uses it to size its 32nd-note
            // slots.
            quarterMs[j] = GetQuarterMsAtQ(tempoTimeline, atAdjusted);
            prevMappedEndQ = endQuarter;
            mapTime = straightEndQ;
        }
        return (start, endMs, quarterMs);
    }

    /// <summary>
    /// Builds the list of <see cref="TempoSegment"/>s in which each tempo change of the measure takes effect.
    /// </summary>
    private static List<TempoSegment> BuildTempoTimeline(
        Measure measure, double enteringTempo, SwingFeelKind swingFeel,
        IReadOnlyList<FermataExtension> fermataExtensions)
    {
        var pieces = new List<(int Voice, double OffsetQ, double Bpm)> { (-1, 0, enteringTempo) };
        int voice = 0;
        foreach (var beats in new[] { measure.MelodyBeats, measure.BassBeats, measure.OtherBeats })
        {
            double onset = 0;
            foreach (var beat in beats)
            {
                if (beat.TempoChange is { } newBpm)
                {
                    // A change on the first beat replaces the entering tempo instead of adding a
                    // second segment at 0. Only the first voice to do so wins, because later
                    // voices see pieces[0].Voice already set.
                    if (onset < 1e-9)
                    {
                        if (pieces[0].Voice < 0)
                        {
                            pieces[0] = (voice, 0, newBpm);
                        }
                    }
                    else
                    {
                        pieces.Add((voice, onset, newBpm));
                    }
                }
                onset += beat.Duration.Length().ToDouble() * PlaybackConstants.QuartersPerWhole;
            }
            voice++;
        }
        // At equal offsets, ordering by voice index and skipping duplicates keeps the change from
        // the earliest voice (Melody, then Bass, then Other).
        var ordered = pieces.OrderBy(e => e.OffsetQ).ThenBy(e => e.Voice).ToList();
        var merged = new List<(double OffsetQ, double Bpm)>();
        foreach (var (_, offsetQ, bpm) in ordered)
        {
            if (merged.Count > 0 && Math.Abs(merged[^1].OffsetQ - offsetQ) < 1e-9)
            {
                continue;
            }
            merged.Add((offsetQ, bpm));
        }

        var timeline = new List<TempoSegment>();
        foreach (var (offsetQ, bpm) in merged)
        {
            // Tempo change points are stored in the same swung, fermata-adjusted quarter space
            // used by the beat positions, so AdjustedQToMs can compare the two directly.
            double adjustedQ = AdjustTimeQ(SwingTimeMapQuarters(swingFeel, offsetQ), fermataExtensions);
            // For example, 120 BPM gives 60000 / 120 = 500 ms per quarter.
            double quarterMs = PlaybackConstants.MsPerMinute / bpm;
            timeline.Add(new TempoSegment(adjustedQ, quarterMs));
        }
        return timeline;
    }

    /// <summary>
    /// Sums each segment's span times its quarter length up to atQ. The last segment is treated as
    /// open-ended, so positions past the final change extend at the last tempo. Relies on timeline
    /// being non-empty and sorted by StartQ, which BuildTempoTimeline always provides.
    /// </summary>
    private static double AdjustedQToMs(double atQ, IReadOnlyList<TempoSegment> timeline, double measureStartMs)
    {
        double ms = measureStartMs;
        for (int k = 0; k < timeline.Count; k++)
        {
            double segStart = timeline[k].StartQ;
            double segEnd = k + 1 < timeline.Count
                ? timeline[k + 1].StartQ
                : double.PositiveInfinity;
            // A position exactly on a segment boundary is resolved in the earlier segment. Both
            // segments give the same ms there.
            if (atQ <= segEnd)
            {
                ms += (atQ - segStart) * timeline[k].QuarterMs;
                return ms;
            }
            ms += (segEnd - segStart) * timeline[k].QuarterMs;
        }
        return ms;
    }

    /// <summary>
    /// Returns the quarter-note duration that is active at a given adjusted position.
    /// </summary>
    private static double GetQuarterMsAtQ(IReadOnlyList<TempoSegment> timeline, double atQ)
    {
        // Relies on the timeline always holding at least the entering-tempo segment, so index 0
        // exists.
        double quarterMs = timeline[0].QuarterMs;
        foreach (var segment in timeline)
        {
            // The 1e-9 slack lets a beat that starts exactly on a tempo change pick up the new
            // tempo despite rounding.
            if (atQ + 1e-9 >= segment.StartQ)
            {
                quarterMs = segment.QuarterMs;
            }
            else
            {
                break;
            }
        }
        return quarterMs;
    }

    private static List<(double StartMs, double EndMs)> BuildLetRingIntervals(
        Measure measure, double measureStartMs, IReadOnlyList<TempoSegment> tempoTimeline,
        SwingFeelKind swingFeel, Stylesheet stylesheet,
        IReadOnlyList<FermataExtension> fermataExtensions)
    {
        var intervals = new List<(double StartMs, double EndMs)>();
        foreach (var beats in new[] { measure.MelodyBeats, measure.BassBeats, measure.OtherBeats })
        {
            var (startMaps, endMs, quarterMaps) = ComputeBeatTiming(beats, measureStartMs, tempoTimeline, swingFeel, stylesheet, fermataExtensions);
            int? runStart = null;
            for (int i = 0; i < beats.Count; i++)
            {
                // Consecutive let-ring beats in one voice form one interval, from the first beat's
                // start to the last beat's end. A run still open at the end of the measure closes
                // at the last beat's end.
                if (beats[i].LetRing != LetRingKind.None)
                {
                    runStart ??= i;
                }
                else if (runStart is int s)
                {
                    intervals.Add((startMaps[s], endMs[i - 1]));
                    runStart = null;
                }
            }

            if (runStart is int s2)
            {
                intervals.Add((startMaps[s2], endMs[beats.Count - 1]));
            }
        }

        // Overlapping or touching intervals from different voices are merged, so one long ring can
        // span beats marked in different voices.
        intervals.Sort((a, b) => a.StartMs.CompareTo(b.StartMs));
        var merged = new List<(double StartMs, double EndMs)>();
        foreach (var iv in intervals)
        {
            if (merged.Count > 0 && iv.StartMs <= merged[^1].EndMs)
            {
                merged[^1] = (merged[^1].StartMs, Math.Max(merged[^1].EndMs, iv.EndMs));
            }
            else
            {
                merged.Add(iv);
            }
        }
        return merged;
    }

    /// <summary>
    /// Processes the carry-over let ring. Carry is kept only for consecutive measures whose start lies inside a let ring
    /// interval; otherwise all entries are cleared. For each carried note that rang up to this measure's start, the first strike
    /// on its string at or after the measure start cuts the ring (the NoteOff is moved there and the entry dropped);
    /// otherwise the note rings until the current let ring end and stays carried.
    /// </summary>
    private static void ResolveLetRingCarry(
        Dictionary<int, LetRingCarryEntry> carry, bool carryAllowed,
        double measureStartMs,
        IReadOnlyList<(double StartMs, double EndMs)> letRingIntervals,
        IReadOnlyDictionary<int, List<double>> crossVoiceStrikes,
        List<MidiEvent> events)
    {
        if (carry.Count == 0)
        {
            return;
        }

        // Carry continues only if the new measure starts inside a let-ring interval.
        double letRingEnd = FindLetRingEndForBeat(letRingIntervals, measureStartMs);
        if (!carryAllowed || letRingEnd <= 0)
        {
            carry.Clear();
            return;
        }

        // Snapshot: the dictionary is modified inside the loop
        foreach (var kv in carry.ToList())
        {
            int stringIndex = kv.Key;
            var entry = kv.Value;
            // Only notes whose ring ran exactly to the previous measure's end (within 0.001 ms)
            // are carried. A note whose ring stopped earlier in that measure is dropped.
            if (Math.Abs(entry.RingEndMs - measureStartMs) > 0.001)
            {
                carry.Remove(stringIndex);
                continue;
            }

            // A strike exactly at the measure start counts, so a new attack on the string at the
            // downbeat stops the carried note right there.
            double newOffMs = FindFirstStrikeAtOrAfter(crossVoiceStrikes,
                                  stringIndex, measureStartMs, letRingEnd)
                              ?? letRingEnd;
            events[entry.NoteOffEventIndex] = events[entry.NoteOffEventIndex] with { TimeMs = newOffMs };
            if (FindFirstStrikeAtOrAfter(crossVoiceStrikes, stringIndex,
                    measureStartMs, letRingEnd) is not null)
            {
                carry.Remove(stringIndex);
            }
            else
            {
                // A note that nothing interrupts rings to the new ring end and stays carried for a
                // possible next measure.
                carry[stringIndex] = entry with { RingEndMs = letRingEnd };
            }
        }
    }

    /// <summary>
    /// Returns the let ring end covering a given beat start — zero if there is none.
    /// </summary>
    private static double FindLetRingEndForBeat(
        IReadOnlyList<(double StartMs, double EndMs)> intervals, double beatStartMs)
    {
        foreach (var iv in intervals)
        {
            // The 0.001 ms slack lets a beat starting exactly at an interval's start count as
            // inside it. A beat starting at the interval's end does not.
            if (iv.StartMs <= beatStartMs + 0.001 && beatStartMs < iv.EndMs - 0.001)
            {
                return iv.EndMs;
            }
        }

        return 0;
    }

    private static Dictionary<int, List<double>> BuildCrossVoiceSameStringStrikeMap(
        Measure measure, double measureStartMs, IReadOnlyList<TempoSegment> tempoTimeline,
        SwingFeelKind swingFeel, Stylesheet stylesheet,
        IReadOnlyList<FermataExtension> fermataExtensions)
    {
        var map = new Dictionary<int, List<double>>();
        foreach (var beats in new[] { measure.MelodyBeats, measure.BassBeats, measure.OtherBeats })
        {
            var (starts, _, _) = ComputeBeatTiming(beats, measureStartMs, tempoTimeline, swingFeel, stylesheet, fermataExtensions);
            // A note following a connective note on the same string in the previous beat of the voice is a continuation,
            // not a fresh strike, unless it is a dead note. (A rest clears the memory: the tie is physical.)
            var previousBeatEffectsByString = new Dictionary<int, NoteEffects>();
            for (int i = 0; i < beats.Count; i++)
            {
                var beat = beats[i];
                if (beat.IsRest)
                {
                    previousBeatEffectsByString.Clear();
                    continue;
                }
                var currentEffects = new Dictionary<int, NoteEffects>();
                foreach (var note in beat.Notes)
                {
                    // A dead note always counts as a new strike, even after a tie or legato into
                    // it.
                    if (note.Effects.Dead
                        || !(previousBeatEffectsByString.TryGetValue(note.StringIndex, out var prevEffects)
                            && IsConnective(prevEffects)))
                    {
                        if (!map.TryGetValue(note.StringIndex, out var list))
                        {
                            list = new List<double>();
                            map[note.StringIndex] = list;
                        }

                        // Strike times are per string across all voices. They are sorted
                        // afterwards so the searches below can return the first match.
                        list.Add(starts[i]);
                    }

                    currentEffects[note.StringIndex] = note.Effects;
                }

                previousBeatEffectsByString = currentEffects;
            }
        }
        foreach (var list in map.Values)
        {
            list.Sort();
        }
        return map;
    }

    /// <summary>
    /// The first strike of the string after a given moment (exclusive) and strictly before the bound — or null.
    /// </summary>
    private static double? FindNextStrikeAfter(
        IReadOnlyDictionary<int, List<double>> map, int stringIndex, double afterMs, double maxMs)
    {
        if (!map.TryGetValue(stringIndex, out var list))
        {
            return null;
        }

        foreach (double v in list)
        {
            // Strictly after the note's own start, so the note does not count as cutting its own
            // ring.
            if (v > afterMs + 0.001 && v < maxMs)
            {
                return v;
            }
        }

        return null;
    }

    /// <summary>
    /// The first strike of the string at or after a given moment (inclusive) and strictly before the bound — or null.
    /// </summary>
    private static double? FindFirstStrikeAtOrAfter(
        IReadOnlyDictionary<int, List<double>> map, int stringIndex, double fromMs, double maxMs)
    {
        if (!map.TryGetValue(stringIndex, out var list))
        {
            return null;
        }

        foreach (double v in list)
        {
            if (v >= fromMs - 0.001 && v < maxMs)
            {
                return v;
            }
        }

        return null;
    }

    /// <summary>
    /// Maps semitones to a 14-bit pitch-bend value centred on 8192, at 4096 units per semitone, so
    /// the reachable range is ±2 semitones. For example, +1 gives 12288 and -2 gives 0. +2 would
    /// give 16384, which the clamp turns into 16383.
    /// </summary>
    private static int SemitonesToPitchBendValue(double semitones)
    {
        int value = (int)Math.Round(PlaybackConstants.PitchBendCenter + (4096 * semitones));
        return Math.Clamp(value, 0, PlaybackConstants.PitchBendMax);
    }

    /// <summary>
    /// Builds a MidiEvent with the 14-bit value's low / high 7-bit halves in Data1 / Data2.
    /// </summary>
    private static MidiEvent MakePitchBendEvent(double timeMs, int channel, int value14bit)
    {
        return new MidiEvent(timeMs, channel, MidiEventKind.PitchBend, value14bit & 0x7F, (value14bit >> 7) & 0x7F);
    }

    /// <summary>
    /// Emits pitch-bend events for a bend note — origin at attack, rising to the peak and falling to the destination
    /// over the bend length, reset to center after the release.
    /// </summary>
    private static void EmitBendEvents(
        int channel, double noteOnMs, double noteOffMs,
        BendInfo bend,
        List<MidiEvent> events)
    {
        double durationMs = noteOffMs - noteOnMs;
        if (durationMs <= 0)
        {
            return;
        }

        // The bend uses DurationPercent of the note, clamped to 1–100%. The rest of the note holds
        // wherever the bend stopped, since no event follows until the reset.
        double bendLengthMs = durationMs * Math.Clamp(bend.DurationPercent, 1, 100) / 100.0;

        // 8 steps; bend amounts are given in quarter tones and converted to semitones.
        var bendScale = 2.0;
        // Bend amounts are in quarter tones, so halving gives semitones. For example, PeakQuarter
        // 4 gives 2 semitones, the largest pitch-bend value reachable.
        double originSemitones = bend.OriginQuarter / bendScale;
        double peakSemitones = bend.PeakQuarter / bendScale;
        double destinationSemitones = bend.DestinationQuarter / bendScale;

        // An origin of zero needs no event at the attack.
        if (originSemitones != 0)
        {
            events.Add(MakePitchBendEvent(noteOnMs, channel, SemitonesToPitchBendValue(originSemitones)));
        }

        for (int step = 1; step <= PlaybackConstants.BendRampSteps; step++)
        {
            double frac = (double)step / PlaybackConstants.BendRampSteps;
            // The first half of the bend rises from the origin to the peak, the second half falls from the peak to the destination.
            double semitones;
            if (frac <= 0.5)
            {
                double up = frac / 0.5;
                semitones = originSemitones + ((peakSemitones - originSemitones) * up);
            }
            else
            {
                double down = (frac - 0.5) / 0.5;
                semitones = peakSemitones + ((destinationSemitones - peakSemitones) * down);
            }

            double timeMs = noteOnMs + (bendLengthMs * frac);
            // Steps that would fall at or after the NoteOff are dropped.
            if (timeMs >= noteOffMs)
            {
                break;
            }

            events.Add(MakePitchBendEvent(timeMs, channel, SemitonesToPitchBendValue(semitones)));
        }

        // Reset the pitch bend after the note.
        events.Add(MakePitchBendEvent(noteOffMs + 1, channel, PlaybackConstants.PitchBendCenter));
    }

    /// <summary>
    /// Emits the slide-in (slide-from) events — a glissando from the offset pitch that reaches the destination note
    /// after half the note or 150 ms, whichever comes first.
    /// </summary>
    private static void EmitSlideInEvents(
        int channel, double noteOnMs, double noteOffMs, int fretDelta, List<MidiEvent> events)
    {
        // The slide lasts half the note or 150 ms, whichever is shorter. For example, a 200 ms
        // note slides over 100 ms, and a 1000 ms note over 150 ms. Steps go from the full offset
        // back to 0.
        double slideLengthMs = Math.Min((noteOnMs + noteOffMs) * 0.5, noteOnMs + PlaybackConstants.SlideBendDurationMs) - noteOnMs;
        if (slideLengthMs <= 0 || fretDelta == 0)
        {
            return;
        }

        // The offset pitch is set at the NoteOn itself, so the note starts detuned. No reset is
        // sent afterwards because the last step is already 0.
        events.Add(MakePitchBendEvent(noteOnMs, channel, SemitonesToPitchBendValue(fretDelta)));
        for (int step = 1; step <= 8; step++)
        {
            double frac = step / 8.0;
            double timeMs = noteOnMs + (slideLengthMs * frac);
            events.Add(MakePitchBendEvent(timeMs, channel, SemitonesToPitchBendValue(fretDelta * (1 - frac))));
        }
    }

    /// <summary>
    /// Emits the slide-out (slide-to) events — a glissando away from the note over its last half or last 150 ms, whichever is shorter.
    /// </summary>
    private static void EmitSlideOutEvents(
        int channel, double noteOnMs, double noteOffMs, int fretDelta, List<MidiEvent> events)
    {
        // For example, a 200 ms note glides from 100 ms on, and a 1000 ms note during its last 150
        // ms.
        double slideStartMs = Math.Max((noteOnMs + noteOffMs) * 0.5, noteOffMs - PlaybackConstants.SlideBendDurationMs);
        double slideLength = noteOffMs - slideStartMs;
        if (slideLength <= 0 || fretDelta == 0)
        {
            return;
        }

        for (int step = 1; step <= 8; step++)
        {
            double frac = step / 8.0;
            double timeMs = slideStartMs + (slideLength * frac);
            events.Add(MakePitchBendEvent(timeMs, channel, SemitonesToPitchBendValue(fretDelta * frac)));
        }

        // Reset the pitch bend right after the note.
        events.Add(MakePitchBendEvent(noteOffMs + 1, channel, PlaybackConstants.PitchBendCenter));
    }

    /// <summary>
    /// Emits the vibrato events as the detuning of the pitch bend during the note's sustain, returning to 0 at the end of the sustain.
    /// 5 Hz, about 1/5 of a semitone, one step per 25 ms.
    /// </summary>
    private static void EmitVibratoEvents(
        int channel, double noteOnMs, double noteOffMs, List<MidiEvent> events)
    {
        double stepMs = PlaybackConstants.VibratoStepMs;
        for (double timeMs = noteOnMs + stepMs; timeMs < noteOffMs; timeMs += stepMs)
        {
            // Each cycle at 5 Hz takes 200 ms, and 25 ms steps give 8 samples per cycle. The ±0.2
            // semitone depth is about ±819 pitch-bend units.
            double phase = ((timeMs - noteOnMs) / 1000.0) * PlaybackConstants.VibratoFrequencyHz * 2 * Math.PI;
            double semitones = PlaybackConstants.VibratoAmplitudeSemitones * Math.Sin(phase);
            events.Add(MakePitchBendEvent(timeMs, channel, SemitonesToPitchBendValue(semitones)));
        }

        // Reset the pitch bend after the note.
        events.Add(MakePitchBendEvent(noteOffMs + 1, channel, PlaybackConstants.PitchBendCenter));
    }

    /// <summary>
    /// Maps the straight positions → the positions of the actual song (non-constant tempo within the measure):
    /// within each swing group the first half is stretched and the second half compressed
    /// (group boundaries are unchanged).
    /// </summary>
    private static double SwingTimeMapQuarters(SwingFeelKind feel, double straightQuarters)
    {
        // Straight (non-swung) time passes through unchanged, so a measure with no swing keeps
        // evenly spaced beats.
        if (feel == SwingFeelKind.Straight)
        {
            return straightQuarters;
        }

        double divisionGroup = feel switch
        {
            SwingFeelKind.SwingTriplet => MusicConstants.SwingPeriodEighth,
            SwingFeelKind.SwingDotted => MusicConstants.SwingPeriodEighth,
            SwingFeelKind.SixteenthSwingTriplet => MusicConstants.SwingPeriodSixteenth,
            SwingFeelKind.SixteenthSwingDotted => MusicConstants.SwingPeriodSixteenth,
            _ => 1.0
        };
        double swingMidRatio = feel switch
        {
            SwingFeelKind.SwingTriplet => MusicConstants.SwingTripletMidRatio,
            SwingFeelKind.SwingDotted => MusicConstants.SwingDottedMidRatio,
            SwingFeelKind.SixteenthSwingTriplet => MusicConstants.SwingTripletMidRatio,
            SwingFeelKind.SixteenthSwingDotted => MusicConstants.SwingDottedMidRatio,
            _ => 0.5
        };

        double groupIndex = Math.Floor(straightQuarters / divisionGroup);
        double frac = (straightQuarters / divisionGroup) - groupIndex;
        // Within a group the first half is stretched to the swing ratio and the second half
        // squeezed into what is left. For example, with SwingTriplet (group 1 quarter, ratio 2/3),
        // straight 0.5 maps to 2/3 and straight 0.75 maps to 2/3 + 0.25 * (1/3) / 0.5 = 0.833.
        // Whole-group positions (0, 1, 2, ...) map to themselves.
        double swungFrac = frac <= 0.5
            ? frac * (swingMidRatio / 0.5)
            : swingMidRatio + ((frac - 0.5) * ((1 - swingMidRatio) / 0.5));
        return (groupIndex + swungFrac) * divisionGroup;
    }

    private static int ComputeBeatVelocity(
        Beat beat, GuitarTabBuilder.Core.Models.Voice voice,
        PlaybackSettings settings, DynamicsKind? currentDynamic)
    {
        // Palm mute replaces the voice base and the dynamics shift with one fixed velocity.
        if (beat.PalmMute)
        {
            return settings.EffectPalmMute;
        }

        int voiceBase = VoiceBaseVelocity(voice, settings);
        int dynamicShift = DynamicsShift(currentDynamic, settings);

        // Clamp to the valid MIDI velocity range.
        return Math.Clamp(voiceBase + dynamicShift, 1, 127);
    }

    private static int VoiceBaseVelocity(GuitarTabBuilder.Core.Models.Voice voice, PlaybackSettings settings)
        => voice switch
        {
            GuitarTabBuilder.Core.Models.Voice.Melody => settings.VoiceBaseMelody,
            GuitarTabBuilder.Core.Models.Voice.Bass => settings.VoiceBaseBass,
            GuitarTabBuilder.Core.Models.Voice.Other => settings.VoiceBaseOther,
            _ => settings.VoiceBaseMelody
        };

    /// <summary>
    /// Returns the velocity delta for a dynamic marking (0 if there is none); shift values come from <see cref="PlaybackSettings"/>.
    /// </summary>
    private static int DynamicsShift(DynamicsKind? dyn, PlaybackSettings settings) =>
        dyn switch
        {
            DynamicsKind.Pp => settings.DynamicsShiftPp,
            DynamicsKind.P => settings.DynamicsShiftP,
            DynamicsKind.Mp => settings.DynamicsShiftMp,
            DynamicsKind.Mf => settings.DynamicsShiftMf,
            DynamicsKind.F => settings.DynamicsShiftF,
            DynamicsKind.Ff => settings.DynamicsShiftFf,
            _ => 0
        };

    /// <summary>
    /// Builds the sorted dynamics change timeline (cross-measure level): just the list of "measureIndex + withinMeasureStart + Kind".
    /// </summary>
    private static List<DynamicsMark> BuildDynamicsTimeline(Track track)
    {
        var result = new List<DynamicsMark>();
        for (int i = 0; i < track.Measures.Count; i++)
        {
            var measure = track.Measures[i];
            CollectDynamicsInVoice(result, i, measure.MelodyBeats);
            CollectDynamicsInVoice(result, i, measure.BassBeats);
            CollectDynamicsInVoice(result, i, measure.OtherBeats);
        }

        result.Sort((a, b) =>
        {
            int cmp = a.MeasureIndex.CompareTo(b.MeasureIndex);
            if (cmp == 0)
            {
                return a.WithinMeasureStart.CompareTo(b.WithinMeasureStart);
            }
            return cmp;
        });

        return result;
    }

    private static void CollectDynamicsInVoice(
        List<DynamicsMark> marks, int measureIdx, List<Beat> beats)
    {
        Rational cumul = Rational.Zero;
        for (int i = 0; i < beats.Count; i++)
        {
            if (beats[i].Dynamics is { } dyn)
            {
                marks.Add(new DynamicsMark(measureIdx, cumul, dyn));
            }
            cumul = cumul + beats[i].Duration.Length();
        }
    }

    /// <summary>
    /// Finds the dynamic marking in effect at a given beat (the latest one at or before it; null if there is none).
    /// Linear search — the dynamic count is small and playback compiles a one-time schedule.
    /// </summary>
    private static DynamicsKind? GetEffectiveDynamic(
        List<DynamicsMark> timeline, int measureIdx, Rational withinMeasureStart)
    {
        DynamicsKind? result = null;
        foreach (var entry in timeline)
        {
            // Relies on the timeline being sorted by measure and then by position. The last mark
            // at or before the beat wins, including marks in earlier measures and in other voices.
            if (entry.MeasureIndex > measureIdx)
            {
                break;
            }

            // A mark in the same measure at the same position as the beat is already in effect for
            // that beat.
            if (entry.MeasureIndex == measureIdx && entry.WithinMeasureStart > withinMeasureStart)
            {
                break;
            }

            result = entry.Kind;
        }
        return result;
    }

    private static double ComputeBeatGateRatio(Beat beat)
    {
        if (beat.PalmMute)
        {
            return PlaybackConstants.GateRatioPalmMute;
        }

        return PlaybackConstants.GateRatioDefault;
    }

    private static int ComputeNoteVelocity(Note note, int beatVelocity, PlaybackSettings settings)
    {
        if (note.Effects.Dead)
        {
            return settings.EffectDead;
        }

        if (note.Effects.Ghost)
        {
            return settings.EffectGhost;
        }

        if (note.Effects.Accent)
        {
            return settings.EffectAccent;
        }

        return beatVelocity;
    }

    /// <summary>
    /// Any slide counts as connective here, including shift slides. The next note on that string is
    /// then neither a fresh strike in the strike map nor free of the predecessor check.
    /// </summary>
    private static bool IsConnective(NoteEffects e)
    {
        return e.Tie || e.HammerOn || e.PullOff || e.Slide != SlideType.None;
    }

    /// <summary>
    /// True if the beat continues a tie from an accented note of the same pitch.
    /// </summary>
    private static bool SustainsAccentedTie(Beat beat, VoiceState state, Track track)
    {
        foreach (var note in beat.Notes)
        {
            // Only a tied predecessor counts. An accent after a hammer-on or slide does not keep
            // the volume boost.
            if (!state.PrevNoteByString.TryGetValue(note.StringIndex, out var prev) || !prev.Effects.Tie)
            {
                continue;
            }
            if (!prev.AccentedAttack)
            {
                continue;
            }
            int key = PitchConverter.ToSoundingMidi(note.StringIndex, note.Fret,
                note.Effects.Harmonic, note.Effects.HarmonicTouchFret, track.Tuning, track.CapoFret);
            if (prev.Key == key)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the channel pool a given channel belongs to, or null for channels outside the voice pools.
    /// </summary>
    internal static IReadOnlyList<int>? ChannelPoolOf(int channel)
    {
        // The first pool that contains the channel wins, so the pools are expected not to overlap.
        if (PlaybackConstants.MelodyChannels.Contains(channel)) return PlaybackConstants.MelodyChannels;
        if (PlaybackConstants.BassChannels.Contains(channel)) return PlaybackConstants.BassChannels;
        if (PlaybackConstants.OtherChannels.Contains(channel)) return PlaybackConstants.OtherChannels;
        return null;
    }

    private sealed record ArpeggioPoint(double TimeMs, ArpeggioDirection Direction);

    private sealed record CuttingPoint(double TimeMs, CuttingDirection Direction);

    /// <summary>
    /// The NoteOn indices of one note (by NoteId) at a strum point, with its key.
    /// </summary>
    private sealed record StrumUnit(int NoteId, int Key, List<int> OnIndices);

    /// <summary>
    /// Extra quarter-note length added by a fermata at a given onset.
    /// </summary>
    private readonly record struct FermataExtension(double OnsetQ, double ExtraQ);

    /// <summary>
    /// A tempo segment: its start (adjusted quarters) and the length of a quarter note in milliseconds.
    /// </summary>
    private readonly record struct TempoSegment(double StartQ, double QuarterMs);

    /// <summary>
    /// Let ring carry info: the note-off event index of a note held over from the previous measure + its let ring end.
    /// </summary>
    private readonly record struct LetRingCarryEntry(int NoteOffEventIndex, double RingEndMs);

    /// <summary>
    /// A dynamic marking's position in the track and its kind.
    /// </summary>
    private readonly record struct DynamicsMark(int MeasureIndex, Rational WithinMeasureStart, DynamicsKind Kind);

    /// <summary>
    /// Represents the previous note on a voice/string — for the connective note
    /// (tie, hammer-on, pull-off, slide).
    /// </summary>
    /// <param name="Key">The previous note's MIDI pitch.</param>
    /// <param name="NoteOffEventIndex">The note-off event index.</param>
    /// <param name="Channel">The assigned MIDI channel.</param>
    /// <param name="Velocity">The velocity.</param>
    /// <param name="Effects">The previous note's effects.</param>
    /// <param name="StartTimeMs">The scheduled start time.</param>
    /// <param name="AccentedAttack">Whether the note was attacked with an accent.</param>
    private sealed record PrevNote(
        int Key, int NoteOffEventIndex, int Channel, int Velocity,
        NoteEffects Effects, double StartTimeMs, bool AccentedAttack);

    /// <summary>
    /// Each of the three voices keeps its own state across all measures, so ties and legato can
    /// join across barlines within one voice.
    /// </summary>
    private sealed class VoiceState
    {
        public Dictionary<int, PrevNote> PrevNoteByString { get; } = [];

        /// <summary>
        /// The CC7 level last sent on this voice's channels (-1 = not sent yet). Only used when the
        /// soundfont enables the accent volume boost.
        /// </summary>
        public int LastChannelVolumeCc7 { get; set; } = -1;
    }
}
