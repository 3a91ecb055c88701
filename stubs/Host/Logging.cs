// Stand-in for the host application's log (not the real host): writes to standard error.
namespace Finkit.ManicTime.Shared.Logging;

public static class ApplicationLog
{
    public static void WriteInfo(string message) => Console.Error.WriteLine($"INFO {message}");

    public static void WriteInfo(string message, string detail) => WriteInfo($"{message}: {detail}");

    public static void WriteError(string message) => Console.Error.WriteLine($"ERROR {message}");

    public static void WriteError(Exception exception) => WriteError(exception.ToString());

    public static void WriteError(string message, Exception exception) => WriteError($"{message}: {exception}");
}
