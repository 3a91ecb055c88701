// Stand-in for the host application's shared helpers (not the real host).
namespace Finkit.ManicTime.Shared.Helpers;

public static class StringExtensions
{
    public static bool IsAnyOfIgnoringCase(this string value, IEnumerable<string> candidates) =>
        candidates.Any(candidate => string.Equals(value, candidate, StringComparison.OrdinalIgnoreCase));

    public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);
}
