namespace LorraTix.Services.Workpack
{
    /// <summary>
    /// Service for coordinating save operations between pages and popups.
    /// </summary>
    public class SaveCompletionNotifier : ISaveCompletionNotifier
    {
        /// <summary>
        /// Guards every read and write of _currentSave.
        /// </summary>
        private readonly object _lock = new();
        private TaskCompletionSource<bool>? _currentSave;

        /// <summary>
        /// Gets a task that completes when the current save operation finishes.
        /// </summary>
        public TaskCompletionSource<bool> SaveCompleted
        {
            get
            {
                lock (_lock)
                {
                    // With no save pending, each read returns a fresh source already completed
                    // with true, so awaiting it continues at once.
                    if (_currentSave == null)
                    {
                        // No pending save, return a completed task
                        var completed = new TaskCompletionSource<bool>();
                        completed.SetResult(true);
                        return completed;
                    }
                    return _currentSave;
                }
            }
        }

        /// <summary>
        /// Signals that a save operation has started.
        /// </summary>
        public void NotifySaveStarted()
        {
            lock (_lock)
            {
                _currentSave = new TaskCompletionSource<bool>();
            }
        }

        /// <summary>
        /// Signals that a save operation has completed.
        /// </summary>
        /// <param name="success">True if save was successful, false otherwise.</param>
        public void NotifySaveCompleted(bool success)
        {
            lock (_lock)
            {
                // A completion without a started save is ignored.
                if (_currentSave != null)
                {
                    // TrySetResult does not throw if the exposed source was already completed
                    // elsewhere.
                    _currentSave.TrySetResult(success);
                    // Cleared so that later reads report no pending save.
                    _currentSave = null;
                }
            }
        }
    }
}
