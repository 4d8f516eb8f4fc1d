/*
 * Tests recording through the window and through Recorder directly, on three-second device files:
 * Mic A is 44.1 kHz mono 16-bit, Mic B is 48 kHz stereo float, and render/Out is 32 kHz stereo.
 * Window tests fetch takes over HTTP by token from BaseUrl, which each OpenWindow sets, so Take
 * must follow OpenWindow. Direct tests pass an identity function to Stop, so each token is the
 * take's file path. Each sine has peak 0.5, and channel c runs at (c+1) times the base frequency.
 */
using System.Text.Json.Nodes;
using NAudio.Wave;

namespace FreeSoundRecorder.Tests;

public class RecordTests : Harness
{
    private static readonly string Devices = Path.Combine(Root, "devices");

    static RecordTests()
    {
        Device("capture/Mic A", 44100, 1, 3, 300, pcm16: true);
        Device("capture/Mic B", 48000, 2, 3, 500);
        Device("render/Out", 32000, 2, 3, 700);
    }

    /// <summary>
    /// An id under render/ is recorded as a loopback of that output, and any other id as a capture.
    /// </summary>
    private static JsonArray Lanes(params string[] ids) =>
        new(ids.Select(id => (JsonNode)new JsonObject { ["id"] = id, ["kind"] = id.StartsWith("render/") ? "loopback" : "capture" }).ToArray());

    private static (WaveFormat Format, float[] Samples) Read(Stream wav)
    {
        using var reader = new WaveFileReader(wav);
        // SampleCount counts frames, so it is multiplied by the channel count to hold every
        // interleaved float.
        var samples = new float[reader.SampleCount * reader.WaveFormat.Channels];
        reader.ToSampleProvider().Read(samples, 0, samples.Length);
        return (reader.WaveFormat, samples);
    }

    private static async Task<(WaveFormat Format, float[] Samples)> Take(JsonNode track) =>
        Read(new MemoryStream(await Http.GetByteArrayAsync(BaseUrl + "/take?token=" + track["token"])));

    private static string BaseUrl = "";

    private static MainWindow OpenWindow()
    {
        var window = Open();
        // Only the scheme, host and port of the page's URL are kept, for the /take requests.
        BaseUrl = new Uri(window.Web.CoreWebView2.Source).GetLeftPart(UriPartial.Authority);
        return window;
    }

    [Fact]
    public void ListsMicrophonesAndOutputs()
    {
        var window = OpenWindow();
        try
        {
            var devices = Ask(window, "devices")["result"]!.AsArray();
            // Outputs come first, then microphones. The first file by name in each folder is the
            // default: Out is the only output, and Mic A sorts before Mic B.
            Assert.Equal(new[] { "render/Out loopback true", "capture/Mic A capture true", "capture/Mic B capture false" },
                devices.Select(d => $"{d!["id"]} {d["kind"]} {d["isDefault"]}"));
        }
        finally { Close(window); }
    }

    [Fact]
    public async Task RecordsTwoInputsIntoTakesAtTheirOwnRates()
    {
        var window = OpenWindow();
        try
        {
            Assert.True((bool)Ask(window, "start", new JsonObject { ["devices"] = Lanes("capture/Mic A", "capture/Mic B") })["ok"]!);
            Thread.Sleep(600);
            var tracks = Ask(window, "stop")["result"]!["tracks"]!.AsArray();
            Assert.Equal(new[] { "Mic A.wav", "Mic B.wav" }, tracks.Select(t => (string)t!["name"]!));
            var (a, aSamples) = await Take(tracks[0]!);
            var (b, bSamples) = await Take(tracks[1]!);
            Assert.Equal((44100, 1, 48000, 2), (a.SampleRate, a.Channels, b.SampleRate, b.Channels));
            // Mic A is a 0.5-peak sine, and 16-bit rounding keeps its maximum within 0.01 of 0.5.
            Assert.InRange(aSamples.Max(), 0.49f, 0.51f);
            // About 600 ms at 48 kHz stereo plus the time Stop takes should give 24,000 to 48,000
            // frames.
            Assert.InRange(bSamples.Length / 2, 48000 / 2, 48000);
        }
        finally { Close(window); }
    }

    [Fact]
    public async Task WarmUpWritesNothingUntilCommit()
    {
        var window = OpenWindow();
        try
        {
            // A warm-up start reports arming, and audio before commit is not kept.
            var armed = Ask(window, "start", new JsonObject { ["devices"] = Lanes("capture/Mic B"), ["warmup"] = true })["result"]!;
            Assert.Equal("arming", (string)armed["state"]!);
            Thread.Sleep(700);
            Assert.Equal("recording", (string)Ask(window, "commit")["result"]!["state"]!);
            Thread.Sleep(300);
            var (format, samples) = await Take(Ask(window, "stop")["result"]!["tracks"]![0]!);
            // Only the roughly 300 ms after commit may be kept, which is 9,600 to 28,800 frames;
            // keeping the 700 ms of warm-up would go past that.
            Assert.InRange(samples.Length / format.Channels, 48000 * 0.2, 48000 * 0.6);
        }
        finally { Close(window); }
    }

    [Fact]
    public void CancelLeavesNoTakeAndErrorsComeBackAsText()
    {
        var window = OpenWindow();
        try
        {
            // There must be exactly one takes folder under the data directory; its take count is
            // checked again after each failure.
            var takes = Directory.GetDirectories(Path.Combine(Root, "data"), "takes", SearchOption.AllDirectories).Single();
            var before = Directory.GetDirectories(takes).Length;
            Ask(window, "start", new JsonObject { ["devices"] = Lanes("capture/Mic A") });
            Thread.Sleep(200);
            Assert.Equal("idle", (string)Ask(window, "cancel")["result"]!["state"]!);
            Assert.Equal(before, Directory.GetDirectories(takes).Length);

            // IsType returns the bool, so a reply with ok true gives "" and any other reply gives
            // its error text.
            string Error(JsonObject reply) => Assert.IsType<bool>((bool)reply["ok"]!) ? "" : (string)reply["error"]!;
            Assert.Equal("Not recording.", Error(Ask(window, "stop")));
            Assert.Equal("Choose at least one input.", Error(Ask(window, "start", new JsonObject { ["devices"] = new JsonArray() })));
            Ask(window, "start", new JsonObject { ["devices"] = Lanes("capture/Mic A"), ["warmup"] = true });
            // A warm-up that is never committed records nothing, so stop fails and leaves no take
            // folder.
            Assert.Equal("The recording was empty.", Error(Ask(window, "stop")));
            Assert.Equal(before, Directory.GetDirectories(takes).Length);
        }
        finally { Close(window); }
    }

    [Fact]
    public void AWavAddedToTheFolderPushesANewDeviceList()
    {
        var window = OpenWindow();
        try
        {
            // Writing the file is a device being plugged in; Next skips any other posts until a
            // devices push arrives.
            Device("capture/Mic New", 16000, 1, 1, 400);
            var pushed = Next(m => (string?)m["event"] == "devices");
            Assert.Contains(pushed["result"]!.AsArray(), d => (string)d!["id"]! == "capture/Mic New");
        }
        finally
        {
            // The file is deleted so that later device lists hold only the three files from the
            // static constructor.
            File.Delete(Path.Combine(Devices, "capture", "Mic New.wav"));
            Close(window);
        }
    }

    [Fact]
    public void GainIsClampedAndPauseCountsNoFrames()
    {
        using var recorder = new Recorder();
        var lanes = Lanes("capture/Mic B");
        lanes[0]!["gain"] = 10.0;
        // A requested gain of 10 is clamped down to 3.
        Assert.Equal(3, (double)recorder.Start(lanes, false, false)["lanes"]![0]!["gain"]!);
        // A gain of -1 is clamped to 0, and the device id is matched regardless of case.
        Assert.Equal(0, (double)recorder.SetGain("CAPTURE/mic b", -1)["lanes"]![0]!["gain"]!);
        recorder.SetGain("capture/Mic B", 1);
        Thread.Sleep(300);
        // Pause toggles. There are 300 ms of recording, 700 ms paused, then 300 ms more, about 0.6
        // s in all; the 0.4–0.9 s range leaves out the paused 0.7 s.
        recorder.Pause();
        Assert.Equal("paused", (string)recorder.Status()["state"]!);
        Thread.Sleep(700);
        recorder.Pause();
        Thread.Sleep(300);
        var path = (string)recorder.Stop(p => p)["tracks"]![0]!["token"]!;
        var (format, samples) = Read(File.OpenRead(path));
        Assert.InRange(samples.Length / format.Channels, 48000 * 0.4, 48000 * 0.9);
    }

    [Fact]
    public void MoreThanTwoChannelsKeepTheFirstTwo()
    {
        // A six-channel 8 kHz file whose channel c is a sine at 100·(c+1) Hz.
        Device("capture/Six", 8000, 6, 1, 100);
        try
        {
            using var recorder = new Recorder();
            recorder.Start(Lanes("capture/Six"), false, false);
            Thread.Sleep(300);
            var path = (string)recorder.Stop(p => p)["tracks"]![0]!["token"]!;
            var (format, samples) = Read(File.OpenRead(path));
            var (_, source) = Read(File.OpenRead(Path.Combine(Devices, "capture", "Six.wav")));
            Assert.Equal(2, format.Channels);
            // The first two channels are copied exactly, with nothing mixed in from channels 3 to
            // 6.
            for (var frame = 0; frame < 100; frame++)
                Assert.Equal((source[frame * 6], source[frame * 6 + 1]), (samples[frame * 2], samples[frame * 2 + 1]));
        }
        finally { File.Delete(Path.Combine(Devices, "capture", "Six.wav")); }
    }

    [Fact]
    public void HeadphonesPlayTheMicrophonesUnlessTheDefaultOutputIsRecorded()
    {
        using var recorder = new Recorder();
        // Each playback on the default output, Out, writes its own "Out played <n>.wav" into the
        // device folder.
        string[] Played() => Directory.GetFiles(Devices, "Out played *.wav");
        var before = Played().Length;
        // Out is both the default output and a recorded lane, so listening is blocked and no
        // playback file appears.
        Assert.True((bool)recorder.Start(Lanes("capture/Mic B", "render/Out"), false, true)["listenBlocked"]!);
        Assert.Equal(before, Played().Length);
        recorder.Cancel();

        // With only a microphone recorded, listening plays it on Out, which adds one file holding
        // audible signal above 0.1.
        Assert.False((bool)recorder.Start(Lanes("capture/Mic B"), false, true)["listenBlocked"]!);
        Thread.Sleep(500);
        recorder.Cancel();
        var played = Played().OrderBy(File.GetLastWriteTimeUtc).Last();
        Assert.Equal(before + 1, Played().Length);
        Assert.True(Read(File.OpenRead(played)).Samples.Max() > 0.1f);
    }
}
