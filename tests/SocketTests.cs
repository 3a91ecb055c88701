using System.Net.WebSockets;
using System.Text;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Newtonsoft.Json;
using Plugins.Socket;

namespace PluginTests;

/// <summary>The socket plug-in, loaded once: nothing stops its server on port 9350, so its tests share it.</summary>
public sealed class SocketHostFixture : IDisposable
{
    /// <summary>
    /// Created once for the collection and shared by every test class in the "socket server"
    /// collection.
    /// </summary>
    public PluginLoader Host { get; } = TestHost.Load(typeof(SocketDocumentRetreiver).Assembly);

    public void Dispose() => Host.Dispose();
}

/// <summary>
/// xUnit gives the classes of this collection one SocketHostFixture instance and runs their tests
/// one after another.
/// </summary>
[CollectionDefinition("socket server")]
public class SocketServerCollection : ICollectionFixture<SocketHostFixture>;

[Collection("socket server")]
public class SocketTests(SocketHostFixture fixture)
{
    /// <summary>
    /// Interlocked.Increment hands out the ids, so parallel callers still each get a distinct one;
    /// the first is 70001.
    /// </summary>
    private static int nextProcessId = 70000;
    private readonly PluginLoader host = fixture.Host;

    private static int NewProcessId() => Interlocked.Increment(ref nextProcessId);

    private DocumentInfo Document(string process, int? processId) =>
        host.GetDocument(new ApplicationInfo { ProcessName = process, ProcessId = processId });

    private ApplicationStatus[] Statuses(string process, int? processId) =>
        host.GetApplicationStatuses(new ActiveProcess { ProcessName = process, ProcessId = processId }).ToArray();

    // Sends the messages on one connection as the browser extension does, then a marker, and waits for the marker.
    // The WebSocket library drops a connection whose messages come in while it still opens it (it calls
    // Delegate.BeginInvoke, which .NET doesn't support), so a batch whose marker isn't seen goes again on a new connection.
    private async Task Send(params BrowserMessage[] messages)
    {
        var marker = NewProcessId();
        // Tries up to 10 connections, and the condition is rechecked after each one, so the loop
        // ends as soon as the marker's status exists. If every attempt fails, Send returns without
        // error and the test's own assertions fail instead.
        for (var attempt = 0; attempt < 10 && Statuses(null, marker).Length == 0; attempt++)
        {
            using var client = new ClientWebSocket();
            await client.ConnectAsync(new Uri("ws://127.0.0.1:9350/"), CancellationToken.None);
            // The marker goes after the batch on the same connection, so Send takes its status
            // showing as the sign that the batch arrived.
            foreach (var message in messages.Append(new BrowserMessage { ProcessId = marker, IsPrivate = false }))
            {
                await client.SendAsync(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            // Polls up to 40 times at 50 ms each, so about two seconds per attempt.
            for (var i = 0; i < 40 && Statuses(null, marker).Length == 0; i++)
            {
                await Task.Delay(50);
            }
            if (Statuses(null, marker).Length > 0)
            {
                // Closes only after a success; after a miss the connection is disposed at the end
                // of the iteration and a new one is tried.
                await client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
        }
    }

    [Fact]
    public async Task LoadingStartsTheServerAndRegistersTheStatusProvider()
    {
        // Exactly one status provider must be registered, and it must be the socket one.
        Assert.IsType<SocketStatusProvider>(Assert.Single(host.GetServices<IApplicationStatusProvider>()));
        using var client = new ClientWebSocket();
        await client.ConnectAsync(new Uri("ws://127.0.0.1:9350/"), CancellationToken.None);
        Assert.Equal(WebSocketState.Open, client.State);
    }

    [Fact]
    public async Task BrowserMessageIsTheDocumentByProcessIdElseByMappedName()
    {
        var id = NewProcessId();
        await Send(new BrowserMessage { ProcessName = "chrome", ProcessId = id, Title = "Example", Url = "HTTPS://Example.com/a?b=1" },
            new BrowserMessage { ProcessName = "Firefox", Title = "Plan", DocumentType = Constants.DOCTYPE_FILE, Document = "/docs/Plan.pdf" });

        var byId = Document("chrome", id);
        // The URL is lowercased for both name and group, and a message with a URL is typed as a
        // URL document.
        Assert.Equal(("https://example.com/a?b=1", "https://example.com/a?b=1", Constants.DOCTYPE_URL, "Example"),
            (byId.DocumentGroupName, byId.DocumentName, byId.DocumentType, byId.Title));
        // Without a process id the lookup matches by name, ignoring case.
        Assert.Equal("/docs/Plan.pdf", Document("firefox", null).DocumentName);
        // An id that no message used falls back to the name, and chrome maps to the same name as
        // Firefox, so Plan.pdf comes back.
        Assert.Equal("/docs/Plan.pdf", Document("Chrome", NewProcessId()).DocumentName);
        // A name with no mapping and an unknown id give no document.
        Assert.Null(Document("notepad", NewProcessId()));
    }

    [Fact]
    public async Task NameMapJoinsProcessNamesOfOneBrowser()
    {
        await Send(new BrowserMessage { ProcessName = "Gather", Url = "https://example.org/" });

        Assert.Equal("https://example.org/", Document("GatherProxyBrowser", null).DocumentName);
        Assert.Equal("https://example.org/", Document("gather", null).DocumentName);
        // A name that only starts with a mapped name does not match.
        Assert.Null(Document("gatherproxyx", null));
    }

    /// <summary>
    /// Each row gives type, url, document, name and group, then the expected name and group. A
    /// file's group is its file name. An app-virtual document's group is its URL host, or none when
    /// it isn't a URL. An unknown type uses the document for both name and group. A given name and
    /// group win. A file type with only a URL gives no document.
    /// </summary>
    [Theory]
    [InlineData(null, "not a url", null, null, null, null, null)]
    [InlineData(Constants.DOCTYPE_FILE, null, "/docs/Floor Plan.pdf", null, null, "/docs/Floor Plan.pdf", "Floor Plan.pdf")]
    [InlineData(Constants.DOCTYPE_APP_VIRTUAL, null, "https://app.example.com/doc/7", null, null, "https://app.example.com/doc/7", "app.example.com")]
    [InlineData(Constants.DOCTYPE_APP_VIRTUAL, null, "doc 7", null, null, "doc 7", null)]
    [InlineData("Sheet", null, "Budget", null, null, "Budget", "Budget")]
    [InlineData(Constants.DOCTYPE_FILE, null, "/raw.pdf", "Given", "Group", "Given", "Group")]
    [InlineData(Constants.DOCTYPE_FILE, "https://example.com/", null, null, null, null, null)]
    public async Task DocumentTypeGivesNameAndGroup(string? type, string? url, string? document, string? name, string? group, string? expectedName, string? expectedGroup)
    {
        var id = NewProcessId();
        await Send(new BrowserMessage { ProcessId = id, DocumentType = type, Url = url, Document = document, DocumentName = name, DocumentGroup = group });

        // A null name leaves the process id as the only key.
        var answer = Document(null, id);
        // The null-conditional lets rows that expect no document compare as (null, null).
        Assert.Equal((expectedName, expectedGroup), (answer?.DocumentName, answer?.DocumentGroupName));
    }

    [Fact]
    public async Task PrivateMessageMakesTheBrowserIncognito()
    {
        int incognito = NewProcessId(), normal = NewProcessId();
        await Send(new BrowserMessage { ProcessId = incognito, IsPrivate = true, Url = "https://example.com/" },
            new BrowserMessage { ProcessId = normal, IsPrivate = false, Url = "https://example.com/" });

        // The lookup goes by id, so the process name passed here need not match any message.
        Assert.Equal([ApplicationStatus.IncognitoBrowser], Statuses("brave", incognito));
        Assert.Equal([ApplicationStatus.Active], Statuses("brave", normal));
        Assert.Empty(Statuses("notepad", NewProcessId()));
    }
}
