/*
 * Listens for audio endpoint changes and collapses each burst into a single callback, run on a
 * thread-pool thread about 350 ms after the first event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace FreeSoundRecorder;

// One debounced callback for endpoint changes: a removal plus default-device
// switch would otherwise fire two reloads.
internal sealed class DeviceWatch : IMMNotificationClient, IDisposable
{
    private readonly MMDeviceEnumerator _enum = new();
    private readonly Action _changed;
    /// <summary>
    /// This is 0 when idle and 1 while a callback is pending. It is swapped atomically because
    /// notifications arrive on other threads.
    /// </summary>
    private int _queued;

    public DeviceWatch(Action changed)
    {
        _changed = changed;
        _enum.RegisterEndpointNotificationCallback(this);
    }

    public void OnDeviceStateChanged(string deviceId, DeviceState newState) => Ping();
    public void OnDeviceAdded(string pwstrDeviceId) => Ping();
    public void OnDeviceRemoved(string deviceId) => Ping();
    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId) => Ping();
    public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }

    private void Ping()
    {
        // Only the event that flips 0 to 1 schedules work, and the rest of the burst returns here.
        if (Interlocked.Exchange(ref _queued, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            await Task.Delay(350);
            // The flag is cleared before invoking so a change during the callback schedules a
            // fresh one. Exceptions from the callback are swallowed.
            Interlocked.Exchange(ref _queued, 0);
            try { _changed(); } catch { }
        });
    }

    public void Dispose()
    {
        try { _enum.UnregisterEndpointNotificationCallback(this); } catch { }
        _enum.Dispose();
    }
}
