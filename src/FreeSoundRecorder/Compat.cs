/*
 * Members that newer .NET has and net48 lacks, beyond what the Polyfill package gives, so that the
 * program's calls compile unchanged.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// SetHighDpiMode ignores its argument, and this enum has one member, so every call asks for
/// per-monitor awareness v2.
/// </summary>
internal enum HighDpiMode { PerMonitorV2 }

internal static class Compat
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(nint value);

    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            // -4 is DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2; systems without it keep their default.
            try { return SetProcessDpiAwarenessContext(-4); }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    extension(Environment)
    {
        // Stopwatch ticks become milliseconds, multiplied before dividing so no precision is lost:
        // at a frequency of 10,000,000, a timestamp of 25,000,000 gives 2500.
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
    }

    extension(Volatile)
    {
        // The full barrier after the read stops later reads and writes from moving ahead of it,
        // which gives the acquire order that Volatile.Read promises.
        public static int Read(in int location)
        {
            var value = location;
            Thread.MemoryBarrier();
            return value;
        }
    }

    extension(string text)
    {
        // Matches are found left to right and never overlap, and the rest of the text is copied
        // after the last one: "Hello hello" with "HELLO" → "hi" under OrdinalIgnoreCase gives "hi
        // hi".
        public string Replace(string oldValue, string newValue, StringComparison comparison)
        {
            var result = new System.Text.StringBuilder();
            var start = 0;
            for (int at; (at = text.IndexOf(oldValue, start, comparison)) >= 0; start = at + oldValue.Length)
                result.Append(text, start, at - start).Append(newValue);
            return result.Append(text, start, text.Length - start).ToString();
        }
    }
}
