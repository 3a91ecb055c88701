using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;

namespace Plugins.CustomTitle;

/// <summary>
/// Finds the full path of a recent file in the jump list of a process's application.
/// </summary>
public class JumpListRecentFileRetriever
{
    // The jump lists read so far, by file path, with the file's last write time when read.
    private readonly Dictionary<string, AutomaticDestinationWithTimestamp> jumpLists = new();

    public bool IsEnabled { get; private set; }

    public void SetIsEnabled(bool isEnabled)
    {
        IsEnabled = isEnabled;
    }

    /// <summary>
    /// Gets the newest recent file named <paramref name="documentGroup"/> (with or without its extension) in the
    /// jump list of the application of <paramref name="processId"/>.
    /// </summary>
    /// <returns>The file's full path or null; retried: whether the jump list file was read (again) for this answer,
    /// which it is the first time and whenever the file changed since.</returns>
    public (string? path, bool retried) GetRecentFilePathDocument(string documentGroup, int processId)
    {
        try
        {
            var jumpListPath = GetJumpListFilePath(processId);
            if (!File.Exists(jumpListPath))
            {
                return (null, false);
            }

            var retried = false;
            var timestamp = File.GetLastWriteTimeUtc(jumpListPath);
            if (!jumpLists.TryGetValue(jumpListPath, out var jumpList) || jumpList.Timestamp != timestamp)
            {
                byte[] rawBytes = null;
                IOHelper.PerformIOActionWithRetry(() => rawBytes = File.ReadAllBytes(jumpListPath));
                jumpList = new AutomaticDestinationWithTimestamp(new AutomaticDestination(rawBytes, jumpListPath), timestamp);
                jumpLists[jumpListPath] = jumpList;
                retried = true;
            }

            var entry = jumpList.AutomaticDestination.DestListEntries
                .Where(e => string.Equals(Path.GetFileName(e.Path), documentGroup, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetFileNameWithoutExtension(e.Path), documentGroup, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(e => e.LastModified)
                .FirstOrDefault();
            return (entry?.Path, retried);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
            return (null, false);
        }
    }

    // The user's jump lists (%APPDATA%\Microsoft\Windows\Recent\AutomaticDestinations), one for each application,
    // named after the application's executable.
    private static string GetJumpListFilePath(int processId)
    {
        using var process = Process.GetProcessById(processId);
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "Recent", "AutomaticDestinations", process.ProcessName + ".automaticDestinations-ms");
    }
}
