/*
 * Stand-in for the Windows WASAPI audio devices of NAudio.Wasapi, which can't run here. Each device
 * is a WAV file in a folder: capture/ holds the microphones, render/ the outputs. The folder is
 * named by the FSR_DEVICES environment variable, else "devices" beside the exe. A device's id and
 * name come from its file name, and the first by name is the default. Only the members that the
 * program calls exist. WAV files are read and written by the real NAudio.Core.
 */
using System.Diagnostics;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture }
    public enum Role { Multimedia }
    public enum DeviceState { Active = 1 }
    public enum AudioClientShareMode { Shared }
    public struct PropertyKey { }

    public sealed class MMDevice : IDisposable
    {
        internal MMDevice(string path) => FilePath = path;
        internal string FilePath { get; }
        public string ID => Path.GetFileName(Path.GetDirectoryName(FilePath)) + "/" + FriendlyName;
        public string FriendlyName => Path.GetFileNameWithoutExtension(FilePath);
        public void Dispose() { }
    }

    public sealed class MMDeviceEnumerator : IDisposable
    {
        private FileSystemWatcher? _watcher;

        internal static string Root => Environment.GetEnvironmentVariable("FSR_DEVICES") is { Length: > 0 } root
            ? root : Path.Combine(AppContext.BaseDirectory, "devices");

        private static string Folder(DataFlow flow) => flow == DataFlow.Render ? "render" : "capture";

        public List<MMDevice> EnumerateAudioEndPoints(DataFlow flow, DeviceState state)
        {
            var folder = Path.Combine(Root, Folder(flow));
            if (!Directory.Exists(folder)) return new();
            return Directory.GetFiles(folder, "*.wav").OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .Select(f => new MMDevice(f)).ToList();
        }

        public MMDevice GetDefaultAudioEndpoint(DataFlow flow, Role role) =>
            EnumerateAudioEndPoints(flow, DeviceState.Active).FirstOrDefault()
            ?? throw new InvalidOperationException("No " + Folder(flow) + " device.");

        public MMDevice GetDevice(string id)
        {
            var file = Path.Combine(Root, id + ".wav");
            if (!id.StartsWith("capture/", StringComparison.Ordinal) && !id.StartsWith("render/", StringComparison.Ordinal) || !File.Exists(file))
                throw new ArgumentException("No device " + id + ".");
            return new MMDevice(file);
        }

        // A WAV file added to or removed from capture/ or render/ is a device plugged in or out.
        public void RegisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            Directory.CreateDirectory(Root);
            _watcher = new FileSystemWatcher(Root, "*.wav") { IncludeSubdirectories = true };
            string? Id(string path) => Path.GetFileName(Path.GetDirectoryName(path)) is "capture" or "render"
                ? new MMDevice(path).ID : null;
            _watcher.Created += (_, e) => { if (Id(e.FullPath) is { } id) client.OnDeviceAdded(id); };
            _watcher.Deleted += (_, e) => { if (Id(e.FullPath) is { } id) client.OnDeviceRemoved(id); };
            _watcher.Renamed += (_, e) =>
            {
                if (Id(e.OldFullPath) is { } old) client.OnDeviceRemoved(old);
                if (Id(e.FullPath) is { } id) client.OnDeviceAdded(id);
            };
            _watcher.EnableRaisingEvents = true;
        }

        public void UnregisterEndpointNotificationCallback(IMMNotificationClient client) => Dispose();

        public void Dispose()
        {
            _watcher?.Dispose();
            _watcher = null;
        }
    }
}

namespace NAudio.CoreAudioApi.Interfaces
{
    public interface IMMNotificationClient
    {
        void OnDeviceStateChanged(string deviceId, DeviceState newState);
        void OnDeviceAdded(string pwstrDeviceId);
        void OnDeviceRemoved(string deviceId);
        void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId);
        void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key);
    }
}

namespace NAudio.Wave
{
    using NAudio.CoreAudioApi;

    // Delivers the device file's audio in its own format, in real time, in blocks of about 10 ms,
    // then silence, until StopRecording.
    public class WasapiCapture : IDisposable
    {
        private readonly string _file;
        private volatile bool _stop = true;

        public WasapiCapture(MMDevice device)
        {
            _file = device.FilePath;
            using var reader = new WaveFileReader(_file);
            // As the real capture does, an extensible format is given in its plain form.
            WaveFormat = reader.WaveFormat is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : reader.WaveFormat;
        }

        public AudioClientShareMode ShareMode { get; set; }
        public WaveFormat WaveFormat { get; }
        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public void StartRecording()
        {
            _stop = false;
            new Thread(Run) { IsBackground = true }.Start();
        }

        public void StopRecording() => _stop = true;

        private void Run()
        {
            Exception? error = null;
            try
            {
                using var reader = new WaveFileReader(_file);
                var block = Math.Max(1, WaveFormat.AverageBytesPerSecond / 100 / WaveFormat.BlockAlign) * WaveFormat.BlockAlign;
                var clock = Stopwatch.StartNew();
                for (long sent = 0; !_stop; sent += block)
                {
                    var due = sent * 1000 / WaveFormat.AverageBytesPerSecond - clock.ElapsedMilliseconds;
                    if (due > 0) Thread.Sleep((int)due);
                    if (_stop) break;
                    var buffer = new byte[block];
                    // Past the end of the file Read returns nothing and the zeroed block is silence.
                    for (int got = 0, n; got < block && (n = reader.Read(buffer, got, block - got)) > 0; got += n) { }
                    DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, block));
                }
            }
            catch (Exception ex) { error = ex; }
            RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
        }

        public void Dispose() => StopRecording();
    }

    // Captures what an output plays: here the output's own file.
    public class WasapiLoopbackCapture : WasapiCapture
    {
        public WasapiLoopbackCapture(MMDevice device) : base(device) { }
    }

    // Plays on the default output: pulls its provider in real time and appends what it played to
    // "<output> played <n>.wav" in the device folder, beside capture/ and render/.
    public sealed class WasapiOut : IDisposable
    {
        private static int _count;
        private IWaveProvider? _source;
        private Thread? _thread;
        private volatile bool _stop;

        public WasapiOut(AudioClientShareMode shareMode, int latency) { }

        public void Init(IWaveProvider waveProvider) => _source = waveProvider;

        public void Play()
        {
            var source = _source ?? throw new InvalidOperationException("Not initialised.");
            using var enumerator = new MMDeviceEnumerator();
            using var output = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var name = $"{output.FriendlyName} played {Interlocked.Increment(ref _count)}.wav";
            var writer = new WaveFileWriter(Path.Combine(MMDeviceEnumerator.Root, name), source.WaveFormat);
            _thread = new Thread(() =>
            {
                var format = source.WaveFormat;
                var clock = Stopwatch.StartNew();
                long played = 0;
                using (writer)
                {
                    while (!_stop)
                    {
                        Thread.Sleep(10);
                        var due = clock.ElapsedMilliseconds * format.AverageBytesPerSecond / 1000 / format.BlockAlign * format.BlockAlign;
                        var buffer = new byte[due - played];
                        var n = source.Read(buffer, 0, buffer.Length);
                        writer.Write(buffer, 0, n);
                        played = due;
                    }
                }
            }) { IsBackground = true };
            _thread.Start();
        }

        public void Stop()
        {
            _stop = true;
            _thread?.Join();
        }

        public void Dispose() => Stop();
    }
}
