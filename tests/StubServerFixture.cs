using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace PluginTests;

/// <summary>Runs the stand-in server (stubs/Server, built with the solution) on free ports of 127.0.0.1 (HTTP and HTTPS), serving tests/Data/stub-server.json.</summary>
public sealed class StubServerFixture : IDisposable
{
    private readonly Process _server;

    public StubServerFixture()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "PluginSuite.slnx")))
        {
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
        }
        var serverDll = Directory.GetFiles(Path.Combine(root, "stubs", "Server", "bin"), "StubServer.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        var httpsListener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        httpsListener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        HttpsUrl = $"https://127.0.0.1:{((IPEndPoint)httpsListener.LocalEndpoint).Port}";
        listener.Stop();
        httpsListener.Stop();
        _ = DevelopmentCertificate.Value;

        var start = new ProcessStartInfo("dotnet") { ArgumentList = { serverDll, new Uri(Url).Port.ToString(), Path.Combine(root, "tests", "Data", "stub-server.json"), new Uri(HttpsUrl).Port.ToString() } };
        start.Environment["Logging__LogLevel__Default"] = "Warning";
        _server = Process.Start(start)!;
        using var client = new HttpClient();
        for (var waited = Stopwatch.StartNew(); ; Thread.Sleep(100))
        {
            try
            {
                client.GetAsync(Url).Wait();
                return;
            }
            catch (AggregateException) when (waited.Elapsed < TimeSpan.FromSeconds(30) && !_server.HasExited)
            {
            }
        }
    }

    public string Url { get; }

    public string HttpsUrl { get; }

    // The server's HTTPS certificate: the ASP.NET Core development certificate, made when missing and trusted in the
    // current user's Root store, which .NET honours here (its exit code also reports OpenSSL trust, which .NET needs not).
    private static readonly Lazy<bool> DevelopmentCertificate = new(() =>
    {
        using var trust = Process.Start(new ProcessStartInfo("dotnet", "dev-certs https --trust") { RedirectStandardOutput = true, RedirectStandardError = true })!;
        trust.WaitForExit();
        return true;
    });

    public void Dispose()
    {
        _server.Kill(true);
        _server.Dispose();
    }
}
