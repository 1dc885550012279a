using MeltySynth;
using NAudio.CoreAudioApi;

using NAudio.Wave;

using GuitarTabBuilder.Core.Playback;

namespace GuitarTabBuilder.App.Playback;

/// <summary>
/// MeltySynth SF2 wavetable synthesizer driving a NAudio WasapiOut backend
/// in Shared mode at 100 ms latency.
/// </summary>
public sealed class PlaybackEngine : ISampleProvider, IDisposable
{
    /// <summary>
    /// MeltySynth renders at this rate and the beat clock in Read derives block length from it, so
    /// the two must stay equal.
    /// </summary>
    private const int SampleRate = PlaybackConstants.SampleRateHz;
    /// <summary>
    /// Read treats the buffer as interleaved stereo, halving count to get frames; changing this
    /// breaks the time advance.
    /// </summary>
    private const int Channels = PlaybackConstants.AudioChannels;

    /// <summary>
    /// WasapiOut latency in ms. This is the steady-state buffer depth; the
    /// audio mixer pre-renders ahead by this much.
    /// </summary>
    private const int WasapiLatencyMs = PlaybackConstants.WasapiLatencyMs;

    /// <summary>
    /// IEEE float format lets Read hand MeltySynth's float output to WasapiOut without conversion.
    /// </summary>
    private static readonly WaveFormat Format = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels);

    /// <summary>
    /// Guards synthesizer, output, sequence and clock state shared between the audio thread (Read),
    /// UI calls and the delayed preview and watchdog tasks.
    /// </summary>
    private readonly object mutex = new object();
    private Synthesizer? synthesizer;
    private WasapiOut? output;
    private string? loadedSoundFontPath;
    private MidiSequence? sequence;
    private double currentTimeMs;
    private int nextEventIndex;
    /// <summary>
    /// -1 means no beat emitted yet, so the first beat found always raises BeatChanged.
    /// </summary>
    private int lastEmittedBeatIndex = -1;

    /// <summary>
    /// Random source used ONLY for the keep-alive noise, see AddKeepAliveNoise.
    /// </summary>
    private readonly Random keepAliveRandom = new();

    /// <summary>
    /// Set by NAudio's PlaybackStopped handler. The outer Play/Stop logic
    /// then re-inits the WasapiOut on the next Play.
    /// </summary>
    private volatile bool _outputDead;

    /// <summary>
    /// Watchdog CTS for the post-Start mute guard. See ScheduleStartWatchdog.
    /// </summary>
    private CancellationTokenSource? _watchdogCts;

    /// <summary>
    /// Timestamp captured at watchdog schedule, used to decide whether the
    /// playback timer has advanced past the start position.
    /// </summary>
    private double _watchdogTrackedStartMs;

    /// <summary>
    /// Sequence counter for cancelling pending preview notes. Each PreviewNote
    /// call increments this, and the deferred NoteOff task checks the captured
    /// value before firing; a mismatch means a newer note took over.
    /// </summary>
    private long _previewSeq;

    public WaveFormat WaveFormat => Format;
    public bool IsPlaying { get; private set; }

    public double CurrentTimeMs
    {
        get
        {
            lock (this.mutex)
            {
                return this.currentTimeMs;
            }
        }
    }

    public event EventHandler<BeatChangedEventArgs>? BeatChanged;
    public event EventHandler? PlaybackEnded;

    public void LoadSoundFont(string path)
    {
        lock (mutex)
        {
            // Reloading the same file is skipped because building a Synthesizer parses the whole
            // SF2 again.
            if (this.loadedSoundFontPath == path && this.synthesizer != null)
            {
                return;
            }

            // The replacement synthesizer starts with default channel state; Start reapplies
            // programs from the sequence.
            this.synthesizer = new Synthesizer(path, SampleRate);
            this.loadedSoundFontPath = path;
        }
    }

    public void Start(MidiSequence seq, double startTimeMs = 0d)
    {
        lock (this.mutex)
        {
            Diagnostics.Log.Write($"PlaybackEngine.Start: startMs={startTimeMs:F1} wasPlaying={this.IsPlaying} " +
                $"outputState={this.output?.PlaybackState.ToString() ?? "null"} outputDead={this._outputDead}");
            if (this.synthesizer == null)
            {
                throw new InvalidOperationException("SoundFont not loaded. Call LoadSoundFont first.");
            }

            // Release notes from any prior song / preview, so a sustained
            // note from the previous run cannot bleed in.
            for (var ch = 0; ch < 16; ch++)
            {
                // CC 123 releases held notes on all 16 MIDI channels so a sustained voice from an
                // earlier run stops instead of overlapping.
                this.synthesizer.ProcessMidiMessage(ch, 0xB0, 123, 0); // All Notes Off
            }

            ResetAllChannelsPitchBend();

            this.sequence = seq;
            this.currentTimeMs = startTimeMs;
            // Reset to 0 and then advanced by ApplyPriorProgramChanges to the first event at or
            // after startTimeMs.
            this.nextEventIndex = 0;
            this.lastEmittedBeatIndex = -1;

            // Replay the Program/Control Change events up to the landing time and
            // move the event cursor there, so Play resumes with the correct voices.
            ApplyPriorProgramChanges(startTimeMs);

            // If a prior Play/Stop cycle's recovery flag says the output is dead
            // (PlaybackStopped fired with an exception), dispose the old one and
            // re-init: this clears the persistent flag.
            try
            {
                // Called after the sequence is set, so once the device starts pulling, Read
                // already sees the new song.
                EnsureOutput();
            }
            catch (AudioOutputException)
            {
                // On failure the state is rolled back so Read keeps rendering silence rather than
                // a half-started song.
                this.IsPlaying = false;
                this.sequence = null;
                throw;
            }

            this.IsPlaying = true;

            // Scheduled last, so the watchdog compares against the final start time.
            ScheduleStartWatchdog(startTimeMs);
        }
    }

    /// <summary>
    /// Spawn a one-shot background task that, 500 ms after Start returns,
    /// verifies the MIDI clock advanced beyond startTimeMs. If it is still
    /// frozen while playing, the output is marked dead and re-created.
    /// </summary>
    private void ScheduleStartWatchdog(double startTimeMs)
    {
        // Cancelling the previous watchdog stops a Start that was replaced from being checked
        // against a stale start time.
        this._watchdogCts?.Cancel();
        this._watchdogCts?.Dispose();
        this._watchdogCts = new CancellationTokenSource();
        this._watchdogTrackedStartMs = startTimeMs;
        var ct = this._watchdogCts.Token;
        // Cancellation after the delay still runs the continuation; CheckStartWatchdog tests the
        // token before and after taking the lock for that reason.
        _ = Task.Delay(PlaybackConstants.PlaybackWatchdogStartCheckMs, ct).ContinueWith(_ => this.CheckStartWatchdog(ct), TaskScheduler.Default);
    }

    private void CheckStartWatchdog(CancellationToken ct)
    {
        if (ct.IsCancellationRequested)
        {
            return;
        }

        lock (this.mutex)
        {
            if (ct.IsCancellationRequested)
            {
                return;
            }

            if (!this.IsPlaying)
            {
                return; // Stop happened first, nothing to recover.
            }

            // The 0.5 ms margin makes any rendered block count as progress; one 100 ms buffer
            // moves the clock far past it.
            if (this.currentTimeMs > this._watchdogTrackedStartMs + PlaybackConstants.PlaybackWatchdogProgressEpsilonMs)
            {
                return; // Audio advanced normally.
            }

            Diagnostics.Log.Write($"PlaybackEngine.Watchdog: WasapiOut silently frozen " +
                $"(currentMs={this.currentTimeMs:F1} startMs={this._watchdogTrackedStartMs:F1} " +
                $"outputState={this.output?.PlaybackState.ToString() ?? "null"}). Recovering...");

            // Tear the current output down and re-init under the same lock.
            this._outputDead = true;
            try
            {
                // With _outputDead set, EnsureOutput disposes the frozen output and opens a new
                // one; failures are only logged because no caller is waiting.
                this.EnsureOutput();
                Diagnostics.Log.Write($"PlaybackEngine.Watchdog: recovery done");
            }
            catch (Exception ex)
            {
                Diagnostics.Log.Error("PlaybackEngine.Watchdog.EnsureOutput", ex);
            }
        }
    }

    /// <summary>
    /// Opens the output before the user hits Play. Safe to call repeatedly;
    /// no-op if already opened.
    /// </summary>
    public void Prewarm()
    {
        lock (this.mutex)
        {
            this.EnsureOutput();
        }
    }

    /// <summary>
    /// Open or re-open the WasapiOut device. Disposes a prior instance if the
    /// previous PlaybackStopped fired with a non-null exception (the prior
    /// output is dead). Uses Shared share mode.
    /// </summary>
    private void EnsureOutput()
    {
        // An output is torn down only when flagged dead; a live one is kept across Start and Stop
        // calls.
        if (this._outputDead && this.output != null)
        {
            Diagnostics.Log.Write($"EnsureOutput: disposing dead output (recovering from device invalidation)");
            try
            {
                // Detached before Dispose so the disposal's own PlaybackStopped cannot set the
                // flag again for the fresh output.
                this.output.PlaybackStopped -= this.OnWasapiPlaybackStopped;
            }
            catch
            {
                // Handler not registered on this instance; nothing to do.
            }

            try
            {
                this.output.Dispose();
            }
            catch (Exception ex)
            {
                Diagnostics.Log.Error("EnsureOutput.DisposeDead", ex);
            }

            this.output = null;
            this._outputDead = false;
        }

        if (this.output != null)
        {
            return;
        }

        LogDefaultAudioDevice();
        try
        {
            this.output = new WasapiOut(
                AudioClientShareMode.Shared,
                WasapiLatencyMs);

            // Watch for the device-invalidation case so the next Play picks up
            // a fresh device instead of trying to feed a dead one.
            this.output.PlaybackStopped += this.OnWasapiPlaybackStopped;

            // Init binds this engine as the sample source; Play starts pulling right away, which
            // is why Read must always return full buffers.
            this.output.Init(this);
            this.output.Play();

            Diagnostics.Log.Write($"EnsureOutput: WasapiOut OK share=Shared latencyMs={WasapiLatencyMs} " +
                $"format={this.output.OutputWaveFormat.SampleRate}Hz/{this.output.OutputWaveFormat.BitsPerSample}bit/{this.output.OutputWaveFormat.Channels}ch encoding={this.output.OutputWaveFormat.Encoding} " +
                $"state={this.output.PlaybackState}");
        }
        catch (Exception ex)
        {
            Diagnostics.Log.Error("EnsureOutput", ex);
            // Disposal errors are swallowed so the original failure is the one reported.
            try { this.output?.Dispose(); } catch { /* Already in recovery */ }
            this.output = null;

            // Wrap the underlying exception in a self-describing
            // AudioOutputException so the UI can show what failed.
            throw new AudioOutputException(
                "Audio output device unavailable: " + ex.Message, ex);
        }
    }

    private void OnWasapiPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        // An exception means the device is unusable; the flag triggers a
        // fresh init on the next Play.
        if (e.Exception != null)
        {
            Diagnostics.Log.Error("WasapiOut.PlaybackStopped", e.Exception);
            // Set from NAudio's callback thread without the lock, hence the volatile field; only
            // the next EnsureOutput acts on it.
            this._outputDead = true;
        }
        else
        {
            Diagnostics.Log.Write($"WasapiOut.PlaybackStopped (no exception, normal end)");
        }
    }

    /// <summary>
    /// Log the system default audio device name + mix format at output init.
    /// </summary>
    private static void LogDefaultAudioDevice()
    {
        try
        {
            // Diagnostic only: every failure is logged and swallowed so it never blocks opening
            // the output.
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(
                DataFlow.Render,
                Role.Multimedia);
            var fmt = device.AudioClient.MixFormat;
            Diagnostics.Log.Write($"DefaultAudioDevice: name=\"{device.FriendlyName}\" state={device.State} " +
                $"mixFormat={fmt.SampleRate}Hz/{fmt.BitsPerSample}bit/{fmt.Channels}ch " +
                $"encoding={fmt.Encoding}");
        }
        catch (Exception ex)
        {
            Diagnostics.Log.Error("LogDefaultAudioDevice", ex);
        }
    }

    /// <summary>
    /// Convenience: single-channel preview (default velocity 96, 800 ms).
    /// No-op while <see cref="IsPlaying"/> is true or when no SoundFont is loaded.
    /// </summary>
    public void PreviewNote(int channel, int program, int midiKey,
        int? velocity = null, int? durationMs = null)
    {
        this.PreviewNoteOnChannels(
            new[] { channel },
            EmptyBoostedSet,
            program, midiKey,
            velocity ?? PlaybackConstants.PreviewNoteVelocity, durationMs ?? PlaybackConstants.PreviewNoteDurationMs);
    }

    /// <summary>
    /// Layered preview: programs every channel in <paramref name="channels"/>
    /// with the same preset, fires NoteOn for the same MIDI key on each,
    /// and the deferred-NoteOff task closes them all together so the
    /// preview ends as a unit. Channels in <paramref name="boostedChannels"/>
    /// get CC7 = 127 (max) before NoteOn.
    /// </summary>
    public void PreviewNoteLayered(
        IReadOnlyList<int> channels,
        IReadOnlySet<int> boostedChannels,
        int program, int midiKey,
        int velocity, int durationMs)
    {
        this.PreviewNoteOnChannels(channels, boostedChannels,
            program, midiKey,
            velocity, durationMs);
    }

    private static readonly IReadOnlySet<int> EmptyBoostedSet = new HashSet<int>();

    private void PreviewNoteOnChannels(
        IReadOnlyList<int> channels,
        IReadOnlySet<int> boostedChannels,
        int program, int midiKey,
        int velocity, int durationMs)
    {
        long mySeq;
        lock (this.mutex)
        {
            // Previews are ignored during song playback so they cannot change the song's channel
            // programs or notes.
            if (this.synthesizer == null || this.IsPlaying)
            {
                return;
            }

            // Bump the sequence FIRST so any deferred NoteOff from a prior
            // preview whose seq is now stale will see the mismatch and skip
            // its release; the layered NoteOns below take over the keys.
            mySeq = ++this._previewSeq;

            // Reset every channel so a previous preview's hold doesn't
            // bleed into this one.
            for (var ch = 0; ch < 16; ch++)
            {
                // CC 120 cuts sound immediately, including release tails, unlike the CC 123 used
                // by Start and Stop.
                this.synthesizer.ProcessMidiMessage(ch, 0xB0, 120, 0); // All Sound Off
            }

            ResetAllChannelsPitchBend();
            this.EnsureOutput();

            // Pass 1: program every channel + boost gain BEFORE any
            // NoteOn so every note starts on the intended voice.
            foreach (int ch in channels)
            {
                this.synthesizer.ProcessMidiMessage(ch, 0xC0, program, 0); // Program Change
                if (boostedChannels.Contains(ch))
                {
                    // CC7 (channel volume) = 127.
                    this.synthesizer.ProcessMidiMessage(ch, 0xB0, PlaybackConstants.CcChannelVolumeMsb, PlaybackConstants.ChannelVolumeDeadBoost);
                }
            }

            // Pass 2: all NoteOns now hit voices with the correct preset.
            foreach (int ch in channels)
            {
                // All channels get the same key and velocity so the layers sound as one note.
                this.synthesizer.NoteOn(ch, midiKey, velocity);
            }
        }

        // The delay runs outside the lock; the captured mySeq decides whether this release still
        // belongs to the latest preview.
        _ = Task.Delay(durationMs).ContinueWith(_ =>
        {
            lock (this.mutex)
            {
                // Dispose sets the synthesizer to null, so a release that fires after disposal
                // does nothing.
                if (this.synthesizer == null)
                {
                    return;
                }

                // Only fire NoteOff if no newer preview took over.
                if (this._previewSeq == mySeq)
                {
                    foreach (int ch in channels)
                    {
                        this.synthesizer.NoteOff(ch, midiKey);
                    }
                }
            }
        });
    }

    public void Stop()
    {
        lock (this.mutex)
        {
            Diagnostics.Log.Write($"PlaybackEngine.Stop: wasPlaying={this.IsPlaying} currentMs={this.currentTimeMs:F1} " +
                $"outputState={this.output?.PlaybackState.ToString() ?? "null"}");
            this.IsPlaying = false;
            // Clearing the sequence makes Read render only idle synthesizer output from the next
            // block.
            this.sequence = null;
            this._watchdogCts?.Cancel();
            this._watchdogCts?.Dispose();
            this._watchdogCts = null;

            if (this.synthesizer == null)
            {
                return;
            }

            for (var ch = 0; ch < 16; ch++)
            {
                this.synthesizer.ProcessMidiMessage(ch, 0xB0, 123, 0); // All Notes Off
            }

            ResetAllChannelsPitchBend();
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        lock (this.mutex)
        {
            if (this.synthesizer == null)
            {
                Array.Clear(buffer, offset, count);
                AddKeepAliveNoise(buffer, offset, count);
                return count;
            }

            if (this.IsPlaying && this.sequence != null)
            {
                // count covers both channels: 882 floats are 441 frames, which is 441 * 1000 /
                // 44100 = 10 ms.
                double blockDurationMs = count / Channels * 1000d / SampleRate;
                double newTime = this.currentTimeMs + blockDurationMs;

                // Events up to the end of the block are applied before rendering, so timing is
                // only as fine as one block.
                while (this.nextEventIndex < this.sequence.Events.Count &&
                       this.sequence.Events[this.nextEventIndex].TimeMs <= newTime)
                {
                    MidiEvent ev = this.sequence.Events[this.nextEventIndex++];
                    this.ApplyEvent(ev);
                }

                this.EmitBeatChangedIfNeeded(newTime);

                this.currentTimeMs = newTime;

                // The song ends only when every event is applied and the clock passes
                // TotalDurationMs, so trailing release time still plays.
                if (this.nextEventIndex >= this.sequence.Events.Count &&
                    this.currentTimeMs >= this.sequence.TotalDurationMs)
                {
                    this.IsPlaying = false;
                    this.sequence = null;
                    // Raised on the audio thread while holding the lock; handlers must marshal to
                    // the UI and not call back in a way that blocks.
                    this.PlaybackEnded?.Invoke(this, EventArgs.Empty);
                }
            }

            // Rendering runs even when idle so previews and release tails stay audible.
            AudioRendererEx.RenderInterleaved(this.synthesizer!, buffer.AsSpan(offset, count));

            // Always return the requested length without blocking.
            if (!this.IsPlaying)
            {
                AddKeepAliveNoise(buffer, offset, count);
            }

            return count;
        }
    }

    /// <summary>
    /// Add inaudible random noise (amplitude up to +/-0.0001) to every sample
    /// so the output stream never carries pure digital silence while idle.
    /// </summary>
    private void AddKeepAliveNoise(float[] buffer, int offset, int count)
    {
        for (int i = 0; i < count; i++)
        {
            // Each sample moves by at most 0.0001 in either direction, about -80 dBFS.
            buffer[offset + i] += (float)((this.keepAliveRandom.NextDouble() * 2d - 1d) * PlaybackConstants.KeepAliveNoisePeak);
        }
    }

    private void ResetAllChannelsPitchBend()
    {
        // Pitch bend 0 = center = 8192 (2 bytes: LSB then MSB).
        const int Center = PlaybackConstants.PitchBendCenter;
        // Splits 8192 into two 7-bit values: lsb = 0, msb = 64.
        int lsb = Center & 0x7F;
        int msb = (Center >> 7) & 0x7F;
        for (int ch = 0; ch < 16; ch++)
        {
            // Called after the null checks in Start, Stop and preview, so the synthesizer is
            // present here.
            this.synthesizer!.ProcessMidiMessage(ch, 0xE0, lsb, msb);
        }
    }

    private void ApplyEvent(MidiEvent ev)
    {
        switch (ev.Kind)
        {
            case MidiEventKind.NoteOn:
                this.synthesizer!.NoteOn(ev.Channel, ev.Data1, ev.Data2);
                break;
            case MidiEventKind.NoteOff:
                this.synthesizer!.NoteOff(ev.Channel, ev.Data1);
                break;
            case MidiEventKind.ProgramChange:
                this.synthesizer!.ProcessMidiMessage(ev.Channel, 0xC0, ev.Data1, 0);
                break;
            case MidiEventKind.PitchBend:
                this.synthesizer!.ProcessMidiMessage(ev.Channel, 0xE0, ev.Data1, ev.Data2);
                break;
            case MidiEventKind.ControlChange:
                this.synthesizer!.ProcessMidiMessage(ev.Channel, 0xB0, ev.Data1, ev.Data2);
                break;
        }
    }

    /// <summary>
    /// Replay the Program Change and Control Change events up to
    /// <paramref name="upToTimeMs"/> so each channel has the correct preset
    /// before playback resumes, and move the event cursor to that time.
    /// </summary>
    private void ApplyPriorProgramChanges(double upToTimeMs)
    {
        if (this.sequence == null)
        {
            return;
        }

        for (var i = 0; i < this.sequence.Events.Count; i++)
        {
            MidiEvent ev = this.sequence.Events[i];
            // Assumes events are sorted by TimeMs; the first later event ends the replay.
            if (ev.TimeMs > upToTimeMs)
            {
                break;
            }

            // Notes are skipped so jumping into a song does not fire every earlier note at once.
            if (ev.Kind == MidiEventKind.ProgramChange || ev.Kind == MidiEventKind.ControlChange)
            {
                this.ApplyEvent(ev);
            }

            // An event exactly at upToTimeMs is applied here and also stays pending, so Read
            // applies it again.
            if (ev.TimeMs >= upToTimeMs)
            {
                this.nextEventIndex = i;
                break;
            }
        }

        // Covers the case where every event is earlier than the start time: the cursor then moves
        // past the end.
        while (this.nextEventIndex < this.sequence.Events.Count &&
               this.sequence.Events[this.nextEventIndex].TimeMs < upToTimeMs)
        {
            this.nextEventIndex++;
        }
    }

    private void EmitBeatChangedIfNeeded(double timeMs)
    {
        if (this.sequence == null)
        {
            return;
        }

        // The search starts at the last emitted beat, so the cursor only moves forward and each
        // step is cheap.
        for (int i = Math.Max(this.lastEmittedBeatIndex, 0); i < this.sequence.BeatTimestamps.Count; i++)
        {
            BeatTimestamp bt = this.sequence.BeatTimestamps[i];
            // Intervals are half-open, so a time on a boundary belongs to the later beat.
            if (bt.StartTimeMs <= timeMs && timeMs < bt.EndTimeMs)
            {
                if (i != this.lastEmittedBeatIndex)
                {
                    this.lastEmittedBeatIndex = i;
                    this.BeatChanged?.Invoke(this, new BeatChangedEventArgs(bt));
                }
                return;
            }
        }
    }

    public void Dispose()
    {
        WasapiOut? toStop = null;
        lock (this.mutex)
        {
            Diagnostics.Log.Write($"PlaybackEngine.Dispose: outputState={this.output?.PlaybackState.ToString() ?? "null"}");
            this.IsPlaying = false;
            this._watchdogCts?.Cancel();
            this._watchdogCts?.Dispose();
            this._watchdogCts = null;

            if (this.output != null)
            {
                // Detach the dead-device handler first so we don't trip it
                // with a graceful disposal.
                this.output.PlaybackStopped -= this.OnWasapiPlaybackStopped;
                toStop = this.output;
            }

            this.output = null;
            // With the synthesizer null, a late Read renders noise only and pending previews exit.
            this.synthesizer = null;
            this.loadedSoundFontPath = null;
        }

        // Stopping joins the audio thread, which may be waiting for the lock in Read, so it runs
        // after the lock is released.
        // Stop is called before Dispose because the handler is already detached, so the
        // output can be shut down without marking it dead.
        toStop?.Stop();
        toStop?.Dispose();
    }
}

public sealed class BeatChangedEventArgs : EventArgs
{
    public BeatTimestamp Beat { get; }
    public BeatChangedEventArgs(BeatTimestamp beat) { this.Beat = beat; }
}
