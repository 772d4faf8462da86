/*
 * Combines one GTFO-API live edit listener per filter into a single set of events, forwarding each
 * file change, creation, deletion or rename as a FileEventArgs carrying the file's full path.
 * Create builds and wires the listeners, and Dispose releases them.
 */
using System;
using System.Collections.Generic;
using GTFO.API.Utilities;

namespace AldeTor
{
    internal sealed class FileEventArgs
    {
        public string FullPath { get; init; } = string.Empty;
    }

    /// <summary>
    /// Watches a folder for files matching any of the filters. Changes are reported through
    /// GTFO-API's live edit listeners, so handlers run on the game thread, never on the watcher's.
    /// </summary>
    internal sealed class SafeFileSystemWatcher : IDisposable
    {
        /// <summary>
        /// Kept only so Dispose can release every listener that Create made.
        /// </summary>
        private readonly List<LiveEditListener> _listeners = new();

        public event Action<FileEventArgs>? OnChanged;
        public event Action<FileEventArgs>? OnCreated;
        public event Action<FileEventArgs>? OnDeleted;
        public event Action<FileEventArgs>? OnRenamed;

        public static SafeFileSystemWatcher Create(string folder, string[] filters)
        {
            var watcher = new SafeFileSystemWatcher();
            // An empty filters array gives a watcher that never raises any event.
            foreach (var filter in filters)
            {
                var listener = LiveEdit.CreateListener(folder, filter, false);
                // The lambdas read the watcher's events when a file event arrives, so handlers
                // subscribed after Create returns still receive it.
                listener.FileChanged += e => watcher.OnChanged?.Invoke(new FileEventArgs { FullPath = e.FullPath });
                listener.FileCreated += e => watcher.OnCreated?.Invoke(new FileEventArgs { FullPath = e.FullPath });
                listener.FileDeleted += e => watcher.OnDeleted?.Invoke(new FileEventArgs { FullPath = e.FullPath });
                listener.FileRenamed += e => watcher.OnRenamed?.Invoke(new FileEventArgs { FullPath = e.FullPath });
                watcher._listeners.Add(listener);
            }
            return watcher;
        }

        public void Dispose() => _listeners.ForEach(l => l.Dispose());
    }
}
