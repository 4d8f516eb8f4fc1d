using System.Text.Json.Nodes;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace FreeSoundRecorder;

// One WASAPI capture per chosen input, each written to its own file. Every
// device keeps its own rate and format and is never resampled.

sealed class Recorder : IDisposable
{
    private sealed class Slot
    {
        public MMDevice? Device;
        public WasapiCapture? Capture;
        public WaveFileWriter? Writer;
        public float Peak;
        public long Frames;
        public int PeakSent;
        public DateTime StartedUtc;
        public byte[]? Scratch;
        public readonly List<float> Peaks = new();
        public string DeviceId = "";
        public string Path = "";
        public string Kind = "capture";
        public string Name = "";
        public float Gain = 1f;
        public int SampleRate = 48000;
        public int Channels = 2;
        public ManualResetEventSlim Stopped = new(true);
    }

    // Plays a capture lane back on the default output while Headphones is on.
    sealed class Tap : IDisposable
    {
        public BufferedWaveProvider Buffer = null!;
        public WasapiOut Output = null!;

        public void Dispose()
        {
            try { Output.Stop(); } catch { }
            try { Output.Dispose(); } catch { }
        }
    }

    private readonly string _dir;
    private readonly object _gate = new();
    private readonly object _tapGate = new();
    private readonly List<Slot> _slots = new();
    private readonly Dictionary<Slot, Tap> _taps = new();

    private string _state = "idle"; // idle | recording | stopping
    private int _paused;            // 0 / 1
    private int _accept = 1;        // 0 while a device is still arming
    private int _listen;            // 0 / 1, the Headphones toggle
    private int _epoch;             // bumped by Start and Cancel so a stale Start stands down
    private string? _playbackId;    // the default output device, cached once a second
    private long _playbackTick;
    private DateTime _pausedUtc;    // when the current pause began
    private string? _listenError;

    public Recorder()
    {
        _dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FreeSoundRecorder", "takes");
        Directory.CreateDirectory(_dir);
    }

    public JsonArray ListDevices()
    {
        var arr = new JsonArray();
        using var en = new MMDeviceEnumerator();
        Add(en, DataFlow.Render, "loopback", arr);
        Add(en, DataFlow.Capture, "capture", arr);
        return arr;
    }

    private static void Add(MMDeviceEnumerator en, DataFlow flow, string kind, JsonArray arr)
    {
        string? def = null;
        // If no default endpoint exists, def stays null and every device reports isDefault false.
        try { using var d = en.GetDefaultAudioEndpoint(flow, Role.Multimedia); def = d.ID; } catch { }
        foreach (var d in en.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            try
            {
                arr.Add(new JsonObject
                {
                    ["id"] = d.ID,
                    ["name"] = d.FriendlyName,
                    ["kind"] = kind,
                    ["isDefault"] = def != null && string.Equals(d.ID, def, StringComparison.OrdinalIgnoreCase),
                });
            }
            finally { d.Dispose(); }
        }
    }

    // ---- start / stop ----

    public JsonObject Start(JsonArray devices, bool warmup, bool listen)
    {
        // Any failure closes everything opened here. During warm-up the engine
        // only arms; nothing is counted or written until Commit.
        int epoch;
        lock (_gate)
        {
            if (_state == "recording")
            {
                throw new InvalidOperationException("Already recording.");
            }
            TearDown(cancel: true);
            // TearDown runs under _gate and clears any stopping or leftover take before the new
            // epoch is taken.
            epoch = ++_epoch;
        }

        // A fresh look at the default output before the taps are decided.
        CachePlayback(force: true);

        var opened = new List<Slot>();
        try
        {
            foreach (var n in devices)
            {
                if (n is not JsonObject o)
                {
                    continue;
                }
                var id = o["id"]?.ToString() ?? "";
                var kind = o["kind"]?.ToString() ?? "capture";
                if (string.IsNullOrWhiteSpace(id))
                {
                    continue;
                }
                var gain = 1f;
                if (o["gain"] is JsonValue gv && gv.TryGetValue(out double g))
                {
                    gain = ClampGain(g);
                }
                var slot = Open(id, kind);
                // Set before StartRecording, so the first block already uses the requested gain.
                slot.Gain = gain; // before any data lands
                opened.Add(slot);
            }

            if (opened.Count == 0)
            {
                throw new InvalidOperationException("Choose at least one input.");
            }

            bool stale;
            lock (_gate)
            {
                // The epoch is compared only after every device has opened, because opening can
                // take a while. If Cancel or another Start ran meanwhile, these slots are closed
                // here and never published.
                if (epoch != _epoch)
                {
                    stale = true; // a Cancel landed meanwhile; stand down
                }
                else
                {
                    stale = false;
                    _slots.AddRange(opened);
                    _state = "recording";
                    _paused = 0;
                    // With warm-up on, _accept stays 0 until Commit. Blocks feed the meter and the
                    // taps but are never written.
                    _accept = warmup ? 0 : 1;
                    _listen = listen ? 1 : 0;
                    _listenError = null;
                }
            }

            if (stale)
            {
                foreach (var s in opened)
                {
                    Close(s, cancel: true);
                }
                return Status();
            }

            // Open the taps before the captures start, so the first block already
            // has somewhere to go.
            RefreshTaps();
            // The captures start only after the slots are published, so OnData finds the state
            // "recording" and does not drop the first blocks.
            foreach (var s in opened)
            {
                s.Capture!.StartRecording();
            }
        }
        catch
        {
            foreach (var s in opened)
            {
                Close(s, cancel: true);
            }

            lock (_gate)
            {
                if (epoch == _epoch)
                {
                    _slots.Clear();
                    _state = "idle";
                    _accept = 1;
                }
            }

            if (epoch == _epoch)
            {
                DisposeTaps();
            }

            throw;
        }

        return Status();
    }

    // Ends the warm-up: from here on the audio is written to the files.
    public JsonObject Commit()
    {
        lock (_gate)
        {
            if (_state != "recording")
            {
                throw new InvalidOperationException("Not recording.");
            }

            _accept = 1;
            // Count from here, not from Start: the file only begins now.
            foreach (var s in _slots)
            {
                // Frames, peaks and the clock restart here, so elapsed and the waveform describe
                // the file alone and leave out the warm-up.
                s.StartedUtc = DateTime.UtcNow;
                s.Frames = 0;
                s.Peak = 0;
                s.Peaks.Clear();
                s.PeakSent = 0;
            }
        }
        // Taps are opened outside the lock.
        RefreshTaps();
        return Status();
    }

    public JsonObject Cancel()
    {
        List<Slot> slots;
        lock (_gate)
        {
            // Bump first: any Start still opening devices sees the new epoch and
            // stands down instead of resurrecting a capture Cancel never closed.
            _epoch++;
            slots = _slots.ToList();
            _slots.Clear();
            _state = "idle";
            _paused = 0;
            _accept = 1;
        }

        DisposeTaps();
        foreach (var s in slots)
        {
            try { s.Capture?.StopRecording(); } catch { }
        }
        foreach (var s in slots)
        {
            // This waits at most 2 s per lane. Close below also sets Stopped, so no later wait can
            // hang on a cancelled slot.
            s.Stopped.Wait(2000);
        }
        foreach (var s in slots)
        {
            Close(s, cancel: true);
        }

        return Status();
    }

    public void Pause()
    {
        lock (_gate)
        {
            // Ignore Pause while a device is still arming or stopping.
            if (_state != "recording" || _accept == 0)
            {
                return;
            }
            // Pause toggles, so calling it twice resumes the take.
            _paused = _paused == 0 ? 1 : 0;
            if (_paused == 1)
            {
                _pausedUtc = DateTime.UtcNow;
            }
            else
            {
                // The clock's base moves on by the paused span, so elapsed leaves the pause out.
                foreach (var s in _slots)
                {
                    s.StartedUtc += DateTime.UtcNow - _pausedUtc;
                }
            }
        }
    }

    public JsonObject SetGain(string id, double gain)
    {
        var g = ClampGain(gain);
        lock (_gate)
        {
            foreach (var s in _slots)
            {
                // Every lane of the same device id gets the gain, matched case-insensitively like
                // the default-device check.
                if (string.Equals(s.DeviceId, id, StringComparison.OrdinalIgnoreCase))
                {
                    s.Gain = g;
                }
            }
        }
        return Status();
    }

    public JsonObject SetListen(bool on)
    {
        lock (_gate)
        {
            _listen = on ? 1 : 0;
        }
        RefreshTaps();
        return Status();
    }

    public JsonObject Stop(Func<string, string> register)
    {
        List<Slot> slots;
        lock (_gate)
        {
            // "stopping", not yet "idle": the page reads this to mean "wait, do not Record yet"
            if (_state != "recording")
            {
                throw new InvalidOperationException("Not recording.");
            }
            _state = "stopping";
            _accept = 0;
            slots = _slots.ToList();
        }

        // Close the taps before the engines stop.
        DisposeTaps();

        // Stop every engine first, then pull the writers out.
        foreach (var s in slots)
        {
            try { s.Capture?.StopRecording(); } catch { }
        }
        foreach (var s in slots)
        {
            // Stopped is set by RecordingStopped or by Close. Without that signal the writers
            // could be flushed while a callback is still writing.
            if (!s.Stopped.Wait(8000))
            {
                // Flushing under a live engine gives a file that is missing its
                // last words. Fail loudly and let Cancel reset.
                throw new InvalidOperationException("Recording did not stop.");
            }
        }

        var tracks = new JsonArray();
        lock (_gate)
        {
            foreach (var s in slots)
            {
                try { s.Writer?.Flush(); } catch { }
                try { s.Writer?.Dispose(); } catch { }
                s.Writer = null;

                // A take shorter than 1/20 s counts as empty and its folder is removed. At 48000
                // Hz that is anything under 2400 frames.
                if (s.Frames < Math.Max(1, s.SampleRate / 20) || !File.Exists(s.Path))
                {
                    TryDelete(s.Path);
                    continue;
                }
                var token = register(s.Path);
                // Characters that are invalid in file names split the device name and are joined
                // back with "_". A name that is left blank falls back to a generic label by kind.
                var name = string.Join("_", s.Name.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Trim();
                if (string.IsNullOrWhiteSpace(name))
                {
                    name = s.Kind == "loopback" ? "Speakers" : "Microphone";
                }
                tracks.Add(new JsonObject
                {
                    ["token"] = token,
                    ["name"] = name + ".wav",
                    ["kind"] = s.Kind,
                });
            }
            foreach (var s in slots)
            {
                // This runs with cancel false, so the registered files stay on disk. Only the
                // capture and the device handles are released.
                Close(s, cancel: false);
            }
            _slots.Clear();
            _state = "idle";
            _paused = 0;
            _accept = 1;
        }

        if (tracks.Count == 0)
        {
            throw new InvalidOperationException("The recording was empty.");
        }

        return new JsonObject { ["tracks"] = tracks, ["state"] = "idle" };
    }

    public JsonObject Status()
    {
        lock (_gate)
        {
            // Refreshed at most once a second, so a changed default output is picked up.
            CachePlayback(force: false);

            var lanes = new JsonArray();
            double elapsed = 0;
            // The clock only advances while frames are being written. During warm-up and pause
            // elapsed reads 0.
            bool running = _state == "recording" && _accept == 1 && _paused == 0;
            if (_slots.Count > 0 && running)
            {
                // The wall clock from the first lane is the base. The frame count of any lane can
                // only raise it.
                elapsed = (DateTime.UtcNow - _slots[0].StartedUtc).TotalSeconds;
            }

            foreach (var s in _slots)
            {
                // PeakSent can exceed Count after Commit clears the list, so it is clamped before
                // the unsent tail is taken.
                var from = Math.Min(s.PeakSent, s.Peaks.Count);
                var tail = new JsonArray();
                for (int i = from; i < s.Peaks.Count; i++)
                {
                    tail.Add(Math.Round(s.Peaks[i], 4));
                }
                s.PeakSent = s.Peaks.Count;
                lanes.Add(new JsonObject
                {
                    ["id"] = s.DeviceId,
                    ["name"] = s.Name,
                    ["kind"] = s.Kind,
                    ["peak"] = Math.Round(s.Peak, 4),
                    ["gain"] = Math.Round(s.Gain, 3),
                    ["peaks"] = tail,
                });
                if (running)
                {
                    // The frames written count too, so the clock never reads short of the file.
                    elapsed = Math.Max(elapsed, (double)s.Frames / Math.Max(1, s.SampleRate));
                }
            }

            // Warm-up reads as "arming", a paused take as "paused".
            var state = _state;
            if (_state == "recording" && _accept == 0)
            {
                state = "arming";
            }
            else if (_paused == 1)
            {
                state = "paused";
            }

            return new JsonObject
            {
                ["state"] = state,
                ["elapsed"] = Math.Round(Math.Max(0, elapsed), 2),
                ["listen"] = _listen == 1,
                ["listenBlocked"] = MonitorBlockedLocked(),
                ["listenError"] = _listenError,
                ["lanes"] = lanes,
            };
        }
    }

    // ---- engines ----

    private Slot Open(string id, string kind)
    {
        MMDevice device;
        using (var en = new MMDeviceEnumerator())
        {
            device = en.GetDevice(id);
        }

        kind = string.Equals(kind, "loopback", StringComparison.OrdinalIgnoreCase) ? "loopback" : "capture";

        WasapiCapture? cap = null;
        var path = "";
        try
        {
            // Shared mode. Odd rates are fine: nothing is resampled and nothing is
            // mixed, so no device ever inherits another device's rate.
            cap = kind == "loopback" ? new WasapiLoopbackCapture(device) : new WasapiCapture(device);
            cap.ShareMode = AudioClientShareMode.Shared;
            var fmt = cap.WaveFormat;

            // Each take gets its own folder, so TryDelete can remove the folder whole.
            var dir = Path.Combine(_dir, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            path = Path.Combine(dir, "take.wav");
            // The file keeps at most two channels. For example, a 6-channel device is written as
            // stereo and a mono one stays mono.
            var channels = Math.Min(2, Math.Max(1, fmt.Channels));
            // Every file is 32-bit float at the device's own rate, whatever the device delivers.
            // ToFloat and the clipping loop produce that format.
            var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(fmt.SampleRate, channels));

            var slot = new Slot
            {
                Device = device,
                DeviceId = device.ID,
                Capture = cap,
                Writer = writer,
                Path = path,
                Kind = kind,
                Name = device.FriendlyName,
                SampleRate = Math.Max(1, fmt.SampleRate),
                Channels = channels,
                StartedUtc = DateTime.UtcNow,
            };

            // Stopped starts signalled; reset it so waiting for the stop really waits.
            slot.Stopped.Reset();
            cap.DataAvailable += (_, e) => OnData(slot, e);
            cap.RecordingStopped += (_, _) => slot.Stopped.Set();
            return slot;
        }
        catch
        {
            // A device that fails to open leaves no handle, capture or take folder behind.
            Close(new Slot { Device = device, Capture = cap, Path = path }, cancel: true);
            throw;
        }
    }

    /// <summary>
    /// Runs on the capture engine's own thread for every block. Shared fields are read under _gate,
    /// and the heavy work (conversion, gain, monitor feed) runs outside it so Status and the
    /// controls are not held up.
    /// </summary>
    private void OnData(Slot slot, WaveInEventArgs e)
    {
        if (e.BytesRecorded <= 0)
        {
            return;
        }

        WaveFormat fmt;
        WaveFileWriter? writer;
        float gain;
        int accept, paused;
        lock (_gate)
        {
            // Late callbacks after the take has closed must not touch a new one.
            if (slot.Capture == null || (_state != "recording" && _state != "stopping"))
            {
                return;
            }
            fmt = slot.Capture.WaveFormat;
            writer = slot.Writer;
            gain = slot.Gain;
            accept = _accept;
            paused = _paused;
        }
        if (fmt == null)
        {
            return;
        }

        float[] floats;
        try
        {
            floats = ToFloat(e.Buffer, e.BytesRecorded, fmt);
        }
        catch
        {
            return;
        }
        if (floats.Length == 0)
        {
            return;
        }

        var inCh = Math.Max(1, fmt.Channels);
        if (inCh > slot.Channels)
        {
            // Downmix only reduces channels. A device with fewer channels than the slot is not
            // reached here, because the slot's count comes from the device.
            floats = Downmix(floats, inCh, slot.Channels);
        }

        // Apply the gain, measure the peak and clip to [-1, 1].
        var peak = 0f;
        for (var i = 0; i < floats.Length; i++)
        {
            var v = floats[i] * gain;
            var a = v < 0 ? -v : v;
            if (a > peak)
            {
                peak = a;
            }
            if (v > 1f)
            {
                v = 1f;
            }
            else if (v < -1f)
            {
                v = -1f;
            }
            floats[i] = v;
        }

        if (slot.Kind == "capture")
        {
            Feed(slot, floats);
        }

        if (accept == 0 || paused == 1 || writer == null)
        {
            // Warm-up and pause keep the meter alive without counting a single frame.
            lock (_gate)
            {
                // The meter decays by 0.72 per block unless a louder block arrives. For example, a
                // peak of 1.0 falls to 0.72, then 0.52, over two quiet blocks.
                slot.Peak = Math.Max(peak, slot.Peak * 0.72f);
            }
            return;
        }

        // The second lock re-checks the writer, warm-up and pause, because Stop, Pause or Commit
        // may have run while this block was converted. Writing with the earlier snapshot could add
        // audio to a closed file or to a paused take.
        lock (_gate)
        {
            // The take may have moved on since the values above were read.
            if (slot.Writer != writer || _accept == 0 || _paused == 1)
            {
                return;
            }
            writer.WriteSamples(floats, 0, floats.Length);
            // Frames count per channel. For example, 960 floats on a stereo lane add 480 frames,
            // which is 10 ms at 48000 Hz.
            slot.Frames += floats.Length / Math.Max(1, slot.Channels);
            slot.Peak = Math.Max(peak, slot.Peak * 0.72f);
            // The history is capped at 1.5 so the page's waveform stays bounded even when gain
            // pushes the raw peak past full scale. The written samples are clipped to 1 above.
            slot.Peaks.Add(Math.Min(peak, 1.5f));
            // Peaks keeps at most 2400 entries. Removing the oldest entry shifts every index down
            // by one, so PeakSent moves down with it and Status still sends only entries the page
            // has not seen.
            if (slot.Peaks.Count > 2400)
            {
                slot.Peaks.RemoveAt(0);
                if (slot.PeakSent > 0)
                {
                    slot.PeakSent--;
                }
            }
        }
    }

    // ---- headphone monitoring ----

    // Hands a capture block to its headphone tap, if there is one.
    private void Feed(Slot slot, float[] floats)
    {
        // This is read without _gate because it runs on the capture thread for every block. A
        // stale value only changes whether one block reaches the headphones.
        if (Volatile.Read(in _listen) == 0)
        {
            return;
        }
        Tap? tap;
        lock (_tapGate)
        {
            if (!_taps.TryGetValue(slot, out tap))
            {
                return;
            }
        }
        // Four bytes per float. Scratch belongs to this slot and is reused from block to block,
        // growing only when a block is larger than any before it.
        var need = floats.Length * 4;
        if (slot.Scratch == null || slot.Scratch.Length < need)
        {
            slot.Scratch = new byte[need];
        }
        Buffer.BlockCopy(floats, 0, slot.Scratch, 0, need);
        try
        {
            // Overflow is discarded by the buffer. Any other failure drops just this block, so
            // monitoring never breaks the recording.
            tap.Buffer.AddSamples(slot.Scratch, 0, need);
        }
        catch
        {
        }
    }

    // Only capture lanes get a tap: a loopback tap would play back the very
    // output it captures.
    private void RefreshTaps()
    {
        List<Slot> want;
        bool live;
        lock (_gate)
        {
            // Taps are built only while recording, with Headphones on and no loopback lane on the
            // default output. In any other state every tap is closed and the last error is
            // cleared.
            live = _listen == 1 && _state == "recording" && !MonitorBlockedLocked();
            want = live ? _slots.Where(s => s.Kind == "capture").ToList() : new List<Slot>();
            if (!live)
            {
                _listenError = null;
            }
        }

        lock (_tapGate)
        {
            if (!live)
            {
                DisposeTapsLocked();
                return;
            }

            var keep = new HashSet<Slot>(want);
            // Taps for slots that are no longer wanted are closed before new ones open, so no slot
            // ever holds two outputs.
            foreach (var s in _taps.Keys.Where(k => !keep.Contains(k)).ToList())
            {
                _taps[s].Dispose();
                _taps.Remove(s);
            }
            foreach (var s in want)
            {
                if (_taps.ContainsKey(s))
                {
                    continue;
                }
                // One output that fails to open must not stop the others.
                try
                {
                    _taps[s] = OpenTap(s);
                }
                catch (Exception ex)
                {
                    lock (_gate)
                    {
                        _listenError = ex.Message;
                    }
                }
            }
        }
    }

    private static Tap OpenTap(Slot slot)
    {
        var buf = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(slot.SampleRate, slot.Channels))
        {
            // Drop overflow rather than let a stalled output fall behind.
            DiscardOnBufferOverflow = true,
            BufferDuration = TimeSpan.FromMilliseconds(180),
        };
        // The default output, shared mode, 40 ms latency.
        var output = new WasapiOut(AudioClientShareMode.Shared, 40);
        output.Init(buf);
        output.Play();
        return new Tap { Buffer = buf, Output = output };
    }

    private void DisposeTaps()
    {
        lock (_tapGate)
        {
            DisposeTapsLocked();
        }
    }

    private void DisposeTapsLocked()
    {
        foreach (var t in _taps.Values)
        {
            t.Dispose();
        }
        _taps.Clear();
    }

    // Monitoring is blocked while a loopback lane records the default output:
    // the taps play there and would end up in that take.
    private bool MonitorBlockedLocked()
    {
        var playbackId = _playbackId;
        if (string.IsNullOrEmpty(playbackId))
        {
            return false;
        }
        foreach (var s in _slots)
        {
            if (s.Kind == "loopback" && string.Equals(s.DeviceId, playbackId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    // Cached for a second, because the page polls Status often. A new enumerator
    // is made each time so a default device that changes is seen rather than remembered.
    private void CachePlayback(bool force)
    {
        var now = Environment.TickCount64;
        // A null id is always refreshed, so a failed lookup is retried on the next Status rather
        // than a second later.
        if (!force && now - _playbackTick < 1000 && _playbackId != null)
        {
            return;
        }
        _playbackTick = now;
        try
        {
            using var en = new MMDeviceEnumerator();
            using var d = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            _playbackId = d.ID;
        }
        catch
        {
            _playbackId = null;
        }
    }

    // ---- conversion ----

    // Gains run from 0 to 3; NaN counts as 0.
    private static float ClampGain(double gain)
    {
        // Negative input counts as 0. Anything above 3 is capped at 3, so a value of 2.5 is kept
        // and 10 becomes 3.
        if (double.IsNaN(gain) || gain < 0)
        {
            return 0f;
        }
        return gain > 3 ? 3f : (float)gain;
    }

    private static float[] ToFloat(byte[] buffer, int bytes, WaveFormat fmt)
    {
        var block = Math.Max(1, fmt.BlockAlign);
        var frames = bytes / block;
        var ch = Math.Max(1, fmt.Channels);
        var outv = new float[frames * ch];
        if (fmt.Encoding == WaveFormatEncoding.IeeeFloat)
        {
            // The copy is bounded by the output array, so a trailing partial frame is left out.
            Buffer.BlockCopy(buffer, 0, outv, 0, Math.Min(bytes, outv.Length * 4));
            return outv;
        }
        if (fmt.BitsPerSample == 16)
        {
            for (var i = 0; i < outv.Length; i++)
            {
                var o = i * 2;
                if (o + 1 >= bytes)
                {
                    break;
                }
                // Little-endian signed 16-bit sample scaled into [-1, 1). For example, 0x8000
                // becomes -1.0 and 0x4000 becomes 0.5.
                var raw = (short)(buffer[o] | (buffer[o + 1] << 8));
                outv[i] = raw / 32768f;
            }
        }
        return outv;
    }

    private static float[] Downmix(float[] src, int inCh, int outCh)
    {
        var frames = src.Length / inCh;
        var outv = new float[frames * outCh];
        for (var f = 0; f < frames; f++)
        {
            for (var c = 0; c < outCh; c++)
            {
                // Output channel c copies input channel c. For example, 6 channels become 2 by
                // keeping the first two, and the rest are dropped, not mixed.
                outv[f * outCh + c] = src[f * inCh + Math.Min(c, inCh - 1)];
            }
        }
        return outv;
    }

    // ---- teardown ----

    private void TearDown(bool cancel)
    {
        var slots = _slots.ToList();
        _slots.Clear();
        _state = "idle";
        _paused = 0;
        _accept = 1;

        DisposeTaps();
        foreach (var s in slots)
        {
            Close(s, cancel);
        }
    }

    private static void Close(Slot slot, bool cancel)
    {
        var cap = slot.Capture;
        // Capture is cleared first, so a late OnData on this slot returns at its null check.
        slot.Capture = null;
        if (cap != null)
        {
            try { cap.StopRecording(); } catch { }
            try { cap.Dispose(); } catch { }
        }
        try { slot.Writer?.Dispose(); } catch { }
        slot.Writer = null;
        try { slot.Device?.Dispose(); } catch { }
        slot.Device = null;
        if (cancel)
        {
            TryDelete(slot.Path);
        }
        // Set last, so anyone waiting on Stopped sees a slot whose capture and writer are already
        // gone.
        slot.Stopped.Set();
    }

    private static void TryDelete(string path)
    {
        // An empty path would make the folder lookup below meaningless, so it is skipped.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        try
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            {
                // This removes the take's own folder, including take.wav.
                Directory.Delete(dir, recursive: true);
            }
        }
        catch { }
    }

    public void Dispose()
    {
        List<Slot> slots;
        lock (_gate)
        {
            // Dispose takes the slots the same way Cancel does but does not wait for Stopped.
            // Close sets it for every slot.
            slots = _slots.ToList();
            _slots.Clear();
            _state = "idle";
        }
        DisposeTaps();
        foreach (var s in slots)
        {
            Close(s, cancel: true);
        }
    }
}
