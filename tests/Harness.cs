using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using NAudio.Wave;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FreeSoundRecorder.Tests;

// Runs the main window as the program does, on a stand-in device folder that the tests write, and
// acts as its page: messages go in through the WebView2 stand-in and replies come back on stdout.
public abstract class Harness
{
    private protected static readonly string Root = Path.Combine(Path.GetTempPath(), "fsr-tests-" + Guid.NewGuid().ToString("N"));
    private protected static readonly HttpClient Http = new();
    private static readonly BlockingCollection<JsonObject> Posted = new();
    private static int _id;

    static Harness()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("FSR_DEVICES", Path.Combine(Root, "devices"));
        Console.SetOut(new Lines(line => { if (JsonNode.Parse(line) is JsonObject o) Posted.Add(o); }));
    }

    // A device file: a sine of the given frequency, 16-bit PCM or 32-bit float.
    private protected static void Device(string id, int rate, int channels, double seconds, double hz, bool pcm16 = false)
    {
        var path = Path.Combine(Root, "devices", id + ".wav");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var format = pcm16 ? new WaveFormat(rate, 16, channels) : WaveFormat.CreateIeeeFloatWaveFormat(rate, channels);
        using var writer = new WaveFileWriter(path, format);
        for (var i = 0; i < rate * seconds; i++)
            for (var c = 0; c < channels; c++)
                writer.WriteSample((float)(0.5 * Math.Sin(2 * Math.PI * hz * (c + 1) * i / rate)));
    }

    // One UI thread for the whole run, as in the program: every window lives on it.
    private static readonly Control Ui = StartUi();

    private static Control StartUi()
    {
        Control? pump = null;
        var ready = new ManualResetEventSlim();
        var ui = new Thread(() =>
        {
            pump = new Control();
            _ = pump.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        ready.Wait();
        return pump!;
    }

    private protected static MainWindow Open()
    {
        MainWindow? window = null;
        var shown = new ManualResetEventSlim();
        Ui.Invoke(new Action(() =>
        {
            window = new MainWindow();
            window.Shown += (_, _) => shown.Set();
            window.Show();
        }));
        Assert.True(shown.Wait(20000), "The window did not show.");
        Until(() => window!.Web.CoreWebView2?.DocumentTitle is { Length: > 0 });
        return window!;
    }

    private protected static void Close(Form form) => form.Invoke(new Action(form.Close));

    private protected static void Until(Func<bool> done, int milliseconds = 10000)
    {
        for (var clock = System.Diagnostics.Stopwatch.StartNew(); !done(); Thread.Sleep(20))
            Assert.True(clock.ElapsedMilliseconds < milliseconds, "Timed out.");
    }

    // What the page's next post says, skipping others, within ten seconds.
    private protected static JsonObject Next(Func<JsonObject, bool> match)
    {
        while (true)
        {
            Assert.True(Posted.TryTake(out var message, 10000), "No message from the window.");
            if (match(message)) return message;
        }
    }

    // Sends a command as the page does and returns the window's answer to it.
    private protected static JsonObject Ask(MainWindow window, string cmd, JsonObject? args = null)
    {
        var message = args ?? new JsonObject();
        var id = Interlocked.Increment(ref _id);
        message["id"] = id;
        message["cmd"] = cmd;
        window.Web.CoreWebView2.Receive(message.ToJsonString());
        return Next(m => (int?)m["id"] == id);
    }

    private sealed class Lines(Action<string> add) : TextWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
        public override void WriteLine(string? value) => add(value ?? "");
    }
}
