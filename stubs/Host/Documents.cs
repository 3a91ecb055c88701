// Stand-in for the host application's document constants and URI helper (not the real host).
namespace Finkit.ManicTime.Shared
{
    /// <summary>Document types that a retriever may answer.</summary>
    public static class Constants
    {
        public const string DOCTYPE_URL = "Url";
        public const string DOCTYPE_FILE = "File";
        public const string DOCTYPE_APP_VIRTUAL = "AppVirtual";
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class UriParserHelper
    {
        /// <summary>The absolute URI that the text holds, or null when it holds none.</summary>
        public static Uri TryParse(string text) => Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
    }
}
