using System.IO;

namespace Plugins.CustomTitle;

/// <summary>
/// The plug-in's resources.
/// </summary>
internal static class Resource
{
    /// <summary>
    /// The default local rules file (src/Resource.txt).
    /// </summary>
    public static string Text { get; } =
        new StreamReader(typeof(Resource).Assembly.GetManifestResourceStream("Plugins.CustomTitle.Resource.txt")!).ReadToEnd();
}
