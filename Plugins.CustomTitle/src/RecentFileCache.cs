using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

/// <summary>
/// The document last found for a window, forgotten when that window's title changes, and the count of
/// jump list file reads that did not find the window's file.
/// </summary>
public class RecentFileCache
{
    private const int MaxJumpListFileRetries = 3;

    private (int? ProcessId, string ProcessName, string WindowTitle) window;
    private DocumentInfo document;
    private int jumpListFileRetries;

    /// <summary>
    /// Gets the document cached for the window, or forgets it (and the retries) when the window or its title changed.
    /// </summary>
    public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
    {
        if (window == WindowOf(application))
        {
            return document;
        }
        window = WindowOf(application);
        document = null;
        jumpListFileRetries = 0;
        return null;
    }

    public void Cache(ApplicationInfo application, DocumentInfo document)
    {
        window = WindowOf(application);
        this.document = document;
    }

    /// <summary>
    /// Counts a retry when <paramref name="increment"/> is set; true once there were more than the allowed retries.
    /// </summary>
    public bool CheckJumpListFileRetryExceeded(bool increment)
    {
        if (increment)
        {
            jumpListFileRetries++;
        }
        return jumpListFileRetries > MaxJumpListFileRetries;
    }

    private static (int?, string, string) WindowOf(ApplicationInfo application) =>
        (application.ProcessId, application.ProcessName, application.WindowTitle);
}
