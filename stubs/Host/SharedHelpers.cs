// Stand-in for the host application's shared helpers (not the real host): colours, collections, threads,
// and the descriptions of imported activities.
namespace Finkit.ManicTime.Shared.Helpers
{
    /// <summary>Colours as ints: 0xRRGGBB, or 0xAARRGGBB for ARGB; strings as "#RRGGBB" or "#AARRGGBB".</summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;

        public static int ToRgb(string color) => ToArgb(color) & 0xFFFFFF;

        public static int ToArgb(string color)
        {
            var hex = color.TrimStart('#');
            var value = Convert.ToInt32(hex, 16);
            return hex.Length == 6 ? value | unchecked((int)0xFF000000) : value;
        }
    }

    public static class EnumerableHelper
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class PluginDescriptionExtensions
    {
        public static string GetPluginTooltipDescription(this string displayName, string title) => Describe(displayName, title);

        public static string GetPluginDetailsDescription(this string displayName, string title) => Describe(displayName, title);

        // The display name, then the title on a line of its own when it adds to it.
        private static string Describe(string displayName, string title) =>
            string.IsNullOrEmpty(title) || title == displayName ? displayName : $"{displayName}{Environment.NewLine}{title}";
    }
}
