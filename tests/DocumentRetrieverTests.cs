/*
 * Checks the document retrievers for Bluebeam Revu, Illustrator, MS Project and Visio through a
 * PluginLoader. The Revu tests write RevuAppCache.db into a folder under the application data
 * folder, named after a major version unique to the test. They then ask with a Revu process name,
 * that version and a window title. The COM-based retrievers are asked only while their
 * applications are not running, and each must answer null.
 */
using System.Text;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.BluebeamRevu;
using Plugins.Illustrator;
using Plugins.MsProject;
using Plugins.Visio;

namespace PluginTests;

public class DocumentRetrieverTests
{
    /// <summary>
    /// Each test increments this with Interlocked, so tests running in parallel each get their own
    /// `_&lt;version&gt;` folder and cache file.
    /// </summary>
    private static int nextMajorVersion = 100;

    // Writes RevuAppCache.db in the layout that DocumentSerializer reads: (folder, file, ticks) rows.
    private static void WriteRevuCache(int majorVersion, params (string Folder, string File, DateTime LastWrite)[] rows)
    {
        var folder = Directory.CreateDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), $"_{majorVersion}")).FullName;
        // BinaryWriter writes its strings length-prefixed in UTF-8. The header (a uint, a long and
        // a uint row count) and the constants in each row are written exactly as the reader
        // expects.
        using var writer = new BinaryWriter(File.Create(Path.Combine(folder, "RevuAppCache.db")), Encoding.UTF8);
        writer.Write(1u);
        writer.Write(0L);
        writer.Write((uint)rows.Length);
        foreach (var row in rows)
        {
            writer.Write(0L);
            writer.Write(true);
            writer.Write(row.Folder);
            writer.Write(row.File);
            writer.Write(row.LastWrite.Ticks);
            writer.Write(3);
            writer.Write("Drawings");
            writer.Write(" subject ");
        }
    }

    /// <summary>
    /// ProductMajorPart picks the `_&lt;version&gt;` cache folder. The process id is fixed because
    /// these retrievers are not shown to use it.
    /// </summary>
    private static DocumentInfo Ask(Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager.PluginLoader host,
        string process, int? majorVersion, string title) =>
        host.GetDocument(new ApplicationInfo { ProcessName = process, ProcessId = 42, ProductMajorPart = majorVersion, WindowTitle = title });

    [Fact]
    public void RevuTabTitleResolvesToTheCachedFile()
    {
        var version = Interlocked.Increment(ref nextMajorVersion);
        WriteRevuCache(version, ("/plans", "Floor Plan.pdf", new DateTime(2026, 1, 1)), ("/specs", "Spec.pdf", new DateTime(2026, 1, 2)));
        using var host = TestHost.Load(typeof(BluebeamRevuRetriever).Assembly);

        // The title "Floor Plan - Revu 21" matches the cached file "Floor Plan.pdf". The group is
        // the file name, and the document name joins folder and file.
        var document = Ask(host, "Revu-x64", version, "Floor Plan - Revu 21");
        Assert.Equal("Floor Plan.pdf", document.DocumentGroupName);
        Assert.Equal(Path.Combine("/plans", "Floor Plan.pdf"), document.DocumentName);
        Assert.Equal("Application document", document.DocumentType);
        // A trailing asterisk after the name and an ARM process name still resolve to the cached
        // row.
        Assert.Equal("/specs/Spec.pdf", Ask(host, "Revu-ARM", version, "Spec*Revu").DocumentName);
        Assert.Equal("/specs/Spec.pdf", Ask(host, "Revu-x64", version, "Spec* - Revu 21").DocumentName);
    }

    [Fact]
    public void RevuAnswersNothingWithoutAMatch()
    {
        var version = Interlocked.Increment(ref nextMajorVersion);
        WriteRevuCache(version, ("/plans", "Floor Plan.pdf", new DateTime(2026, 1, 1)));
        using var host = TestHost.Load(typeof(BluebeamRevuRetriever).Assembly);

        // Each call returns null for a different reason: an unknown title, a version with no cache
        // folder, no version at all, and a non-Revu process.
        Assert.Null(Ask(host, "Revu-x64", version, "Other - Revu 21"));
        Assert.Null(Ask(host, "Revu-x64", version + 1000, "Floor Plan - Revu 21"));
        Assert.Null(Ask(host, "Revu-x64", null, "Floor Plan - Revu 21"));
        Assert.Null(Ask(host, "AcroRd32", version, "Floor Plan - Revu 21"));
    }

    [Fact]
    public void RevuTakesTheNewestRowAndRereadsARewrittenCache()
    {
        var version = Interlocked.Increment(ref nextMajorVersion);
        WriteRevuCache(version, ("/old", "Plan.pdf", new DateTime(2025, 1, 1)), ("/new", "Plan.pdf", new DateTime(2026, 1, 1)));
        using var host = TestHost.Load(typeof(BluebeamRevuRetriever).Assembly);
        // Both rows name Plan.pdf, and the one with the later LastWrite wins.
        Assert.Equal("/new/Plan.pdf", Ask(host, "Revu-x64", version, "Plan - Revu 21").DocumentName);

        WriteRevuCache(version, ("/moved", "Plan.pdf", new DateTime(2026, 2, 1)));
        // Moving the file time a minute ahead makes the rewritten cache differ from the one read
        // first, and the retriever rereads it.
        File.SetLastWriteTimeUtc(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), $"_{version}", "RevuAppCache.db"), DateTime.UtcNow.AddMinutes(1));
        Assert.Equal("/moved/Plan.pdf", Ask(host, "Revu-x64", version, "Plan - Revu 21").DocumentName);
    }

    [Theory]
    [InlineData("Ai01", 27)]
    [InlineData("WinProj", 16)]
    [InlineData("visio", 16)]
    public void ComApplicationThatIsNotRunningAnswersNothing(string process, int majorVersion)
    {
        using var host = TestHost.Load(typeof(IllustratorRetriever).Assembly, typeof(MsProjectRetriever).Assembly, typeof(VisioRetriever).Assembly);

        // All three retrievers register as IDocumentRetreiver services.
        Assert.Equal(3, host.GetServices<IDocumentRetreiver>().Count());
        Assert.Null(Ask(host, process, majorVersion, "Drawing.ai"));
    }
}
