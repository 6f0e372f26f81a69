/*
 * Keeps each batch of paths in a thread-safe queue and also raises FilesReceived immediately.
 */
using System;
using System.Collections.Concurrent;

namespace LorraTix.Services.IO
{
    public class FileActivationService
    {
        private readonly ConcurrentQueue<string[]> _pendingFiles = new();
        public event Action<string[]>? FilesReceived;

        public void EnqueueFiles(string[] paths)
        {
            _pendingFiles.Enqueue(paths);
            FilesReceived?.Invoke(paths); // If the page is already bound
        }

        /// <summary>
        /// Returns the oldest queued batch, or null when empty.
        /// </summary>
        public string[]? DequeueFiles()
        {
            return _pendingFiles.TryDequeue(out var files) ? files : null;
        }
    }
}
