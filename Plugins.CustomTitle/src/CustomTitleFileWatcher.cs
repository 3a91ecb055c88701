/*
 * Raises Changed whenever one specific file is changed, created, deleted or renamed, or when its
 * containing directory is renamed away from or into place while the file exists there. Both
 * FileSystemWatcher instances watch the parent of the file's directory. Start replaces any
 * existing watchers, and Stop disposes them. Both methods, and the change handler, share _locker.
 */
using System;
using System.IO;

using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle;

public class CustomTitleFileWatcher
{
    /// <summary>
    /// Serialises Start, Stop and WatcherChanged, so a watcher is never swapped or disposed while
    /// its event is being handled.
    /// </summary>
    private readonly object _locker = new object();

    /// <summary>
    /// The empty default delegate means Changed can be invoked without a null check, even with no
    /// subscribers.
    /// </summary>
    public event EventHandler Changed = delegate { };

    private FileSystemWatcher? _createdOrDeletedWatcher = null;
    private FileSystemWatcher? _renamedWatcher = null;

    // Monitored file path
    private readonly string _monitoredPath;
    // Monitored file name
    private readonly string _filename;
    // Monitored path directory name
    private readonly string _monitoredPathDirectoryName;
    // Monitored path parent directory name
    private readonly string _monitoredPathParentDirectoryName;

    public CustomTitleFileWatcher(string path)
    {
        _monitoredPath = path;
        // For "C:\a\b\title.txt" this yields "C:\a\b" and then "C:\a". The null-forgiving
        // operators assume the path is not a root.
        _monitoredPathDirectoryName = Path.GetDirectoryName(path)!;
        _monitoredPathParentDirectoryName = Path.GetDirectoryName(_monitoredPathDirectoryName)!;

        _filename = Path.GetFileName(path);
    }

    public void Start()
    {
        lock (_locker)
        {
            try
            {
                // Disposes any watchers from an earlier Start, so calling Start repeatedly leaves
                // exactly one pair running.
                Stop();

                // Watch the target file name anywhere below the parent directory for changes, creation, deletion and renames
                _createdOrDeletedWatcher = new FileSystemWatcher(_monitoredPathParentDirectoryName, _filename);
                // This filter matches the file name in every subfolder, so WatcherChanged narrows
                // events to the exact monitored path.
                _createdOrDeletedWatcher.Changed += WatcherChanged;
                _createdOrDeletedWatcher.Created += WatcherChanged;
                _createdOrDeletedWatcher.Deleted += WatcherChanged;
                _createdOrDeletedWatcher.Renamed += WatcherChanged;
                _createdOrDeletedWatcher.IncludeSubdirectories = true;
                _createdOrDeletedWatcher.EnableRaisingEvents = true;

                // Watch the parent directory for renames of the target file or its directory
                _renamedWatcher = new FileSystemWatcher(_monitoredPathParentDirectoryName);
                _renamedWatcher.Renamed += renamedWatcher_Renamed;
                _renamedWatcher.IncludeSubdirectories = true;
                _renamedWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                // Failures, such as a parent directory that does not exist, are logged rather than
                // thrown, leaving the watchers unset.
                ApplicationLog.WriteError(ex);
            }
        }
    }

    public void Stop()
    {
        lock (_locker)
        {
            if (_createdOrDeletedWatcher != null)
            {
                // Raising is turned off before unsubscribing and disposing, so no further events
                // reach the handlers.
                _createdOrDeletedWatcher.EnableRaisingEvents = false;
                _createdOrDeletedWatcher.Changed -= WatcherChanged;
                _createdOrDeletedWatcher.Deleted -= WatcherChanged;
                _createdOrDeletedWatcher.Created -= WatcherChanged;
                _createdOrDeletedWatcher.Renamed -= WatcherChanged;
                _createdOrDeletedWatcher.Dispose();
                _createdOrDeletedWatcher = null;
            }

            if (_renamedWatcher != null)
            {
                _renamedWatcher.EnableRaisingEvents = false;
                _renamedWatcher.Renamed -= renamedWatcher_Renamed;
                _renamedWatcher.Dispose();
                _renamedWatcher = null;
            }
        }
    }

    private void WatcherChanged(object sender, FileSystemEventArgs e)
    {
        lock (_locker)
        {
            // Events queued before Stop are dropped once the watcher has been cleared.
            if (_createdOrDeletedWatcher != null)
            {
                if (string.Compare(e.FullPath, _monitoredPath, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    DoOnChanged();
                }
            }
        }
    }

    private void renamedWatcher_Renamed(object sender, RenamedEventArgs e)
    {
        // The three cases are: directory "C:\a\b" renamed to "C:\a\c" with "C:\a\c\title.txt"
        // present; another directory renamed to "C:\a\b" containing title.txt; or title.txt itself
        // renamed to another name.
        if ((string.Compare(e.OldFullPath, _monitoredPathDirectoryName, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _filename))) ||
            (string.Compare(e.FullPath, _monitoredPathDirectoryName, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _filename))) ||
            string.Compare(e.OldFullPath, _monitoredPath, StringComparison.OrdinalIgnoreCase) == 0)
        {
            DoOnChanged();
        }
    }

    private void DoOnChanged()
    {
        Changed(this, EventArgs.Empty);
    }
}
