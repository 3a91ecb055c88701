namespace Plugins.BluebeamRevu;

/// <summary>
/// Holds the Bluebeam Revu process names supported by this plugin.
/// </summary>
internal static class BluebeamRevuProcessNames
{
    public const string X64 = "Revu-x64";
    public const string Arm = "Revu-ARM";
}

// Title patterns keep the document/tab detail in capture group 1.
internal static class BluebeamRevuDocumentTitlePatterns
{
    public const string RecentDocumentTitle = @"(.+) - Revu \d+";
    public const string CompactRecentDocumentTitle = @"(.+)Revu$";
}
