using System.Runtime.InteropServices;
using LorraTix.Services.Device;

namespace LorraTix;

/// <summary>
/// Reference-counted: system sleep is blocked while at least one handle from RequestActive is
/// undisposed.
/// </summary>
public class KeepAwakeService : IKeepAwakeService
{
    // Windows: SetThreadExecutionState flags
    private const uint ES_CONTINUOUS = 0x80000000;
    /// <summary>
    /// No display flag is set, so the screen may still turn off.
    /// </summary>
    private const uint ES_SYSTEM_REQUIRED = 0x00000001;

    private readonly object _lock = new();
    private int _refCount;

    public bool IsActive
    {
        get { lock (_lock) return _refCount > 0; }
    }

    public IDisposable RequestActive()
    {
        lock (_lock)
        {
            _refCount++;
            // Only the 0→1 transition calls Windows; later requests just count. The state belongs
            // to the calling thread, so each change is queued, in order, to the UI thread, which
            // lives as long as the app: a handle disposed on another thread still clears it.
            if (_refCount == 1)
                Application.Current?.Dispatcher.Dispatch(() => SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED));
        }

        return new Handle(this);
    }

    private void Release()
    {
        lock (_lock)
        {
            // Clamped so the count never goes below zero.
            _refCount = Math.Max(0, _refCount - 1);
            if (_refCount == 0)
                Application.Current?.Dispatcher.Dispatch(() => SetThreadExecutionState(ES_CONTINUOUS));
        }
    }

    [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState")]
    private static extern uint SetThreadExecutionState(uint esFlags);

    private sealed class Handle : IDisposable
    {
        private KeepAwakeService _owner;
        private int _disposed;

        public Handle(KeepAwakeService owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // Exchange makes Dispose idempotent, so a second call releases nothing.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                _owner.Release();
        }
    }
}
