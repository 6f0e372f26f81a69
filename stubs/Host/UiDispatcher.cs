// Stand-in for the MAUI platform's main-thread dispatcher: one UI thread that runs queued work, with
// a synchronization context so awaits resume on it, and dispatcher timers.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace LorraTix.Host;

internal sealed class UiDispatcher : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = new();
    private Thread? _thread;

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action)
    {
        try { _queue.Add(action); return true; }
        catch (InvalidOperationException) { return false; }
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    /// <summary>
    /// Every thread gets this dispatcher here, whereas MAUI's GetForCurrentThread gives null on a
    /// thread that has no dispatcher of its own.
    /// </summary>
    public IDispatcher? GetForCurrentThread() => this;

    public override void Post(SendOrPostCallback callback, object? state) => Dispatch(() => callback(state));

    public override void Send(SendOrPostCallback callback, object? state)
    {
        if (!IsDispatchRequired)
            callback(state);
        else
            this.DispatchAsync(() => callback(state)).GetAwaiter().GetResult();
    }

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Makes the calling thread the UI thread and runs work there until <see cref="Quit"/>.</summary>
    public void Run(Action start)
    {
        _thread = Thread.CurrentThread;
        SetSynchronizationContext(this);
        Dispatch(start);
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try { action(); }
            catch (Exception e) { Console.Error.WriteLine($"Unhandled exception on the UI thread: {e}"); }
        }
    }

    public void Quit() => _queue.CompleteAdding();

    private sealed class Timer(IDispatcher dispatcher) : IDispatcherTimer
    {
        private System.Threading.Timer? _timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new System.Threading.Timer(_ => dispatcher.Dispatch(OnTick), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void OnTick()
        {
            if (!IsRunning)
                return;
            if (!IsRepeating)
                Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
