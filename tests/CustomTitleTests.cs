/*
 * Exercises the CustomTitle plug-in through a PluginLoader. Each test loads it into a fresh data
 * folder, writes rule lines or a jump list file, and asks for the document of a window given by
 * process name and title. Rules are tab-separated lines, read from CommonRules.txt beside the
 * plug-in assembly and from LocalRules.txt in the data folder. The answers show three things:
 * local rules are tried before common ones, answers are cached until the title changes, and the
 * jump list, when enabled, replaces the title's name with a path listed there.
 */
using System.Diagnostics;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.CustomTitle;

namespace PluginTests;

public class CustomTitleTests
{
    /// <summary>
    /// The plug-in assembly. Its location decides where CommonRules.txt is written, and the same
    /// assembly is handed to every PluginLoader.
    /// </summary>
    private static readonly System.Reflection.Assembly Plugin = typeof(CustomTitlePlugin).Assembly;

    // The jump list of this process's application (named after its executable).
    private static readonly string JumpList = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Microsoft", "Windows", "Recent", "AutomaticDestinations", Process.GetCurrentProcess().ProcessName + ".automaticDestinations-ms");

    /// <summary>
    /// Runs before any test in the class loads the plug-in, so the common rules are already in
    /// place. By the test cases, a line holds the process, a title pattern, an optional document
    /// pattern, and then replacements for the group and the document name. For example, "Plan -
    /// Word" gives "Plan (Word)" and "/docs/Plan.docx".
    /// </summary>
    static CustomTitleTests() => File.WriteAllLines(Path.Combine(Path.GetDirectoryName(Plugin.Location)!, "CommonRules.txt"),
        ["notepad\t^(.+) - Notepad$", "word\t^(.+) - Word$\t^(.+) - Word$\t$1 (Word)\t/docs/$1.docx"]);

    /// <summary>
    /// The setting is stored before host.Load so the plug-in sees it from its start. The caller
    /// owns the returned host and disposes it.
    /// </summary>
    private static PluginLoader Load(string dataDir, bool jumpList = false)
    {
        var host = new PluginLoader(dataDir);
        if (jumpList)
        {
            host.Settings.Set("JumpListSettings", "true");
        }
        host.Load(Plugin);
        return host;
    }

    /// <summary>
    /// The plug-in creates the default rules at this path and reads the local rules from it.
    /// </summary>
    private static string LocalRules(PluginLoader host) => Path.Combine(host.DataDir, "Plugins", "Plugins.CustomTitle", "LocalRules.txt");

    /// <summary>
    /// Flattens the answer to "group|name|type", or null when the plug-in finds no document, so a
    /// case can be compared with one string.
    /// </summary>
    private static string Ask(PluginLoader host, string process, string title) =>
        host.GetDocument(new ApplicationInfo { ProcessName = process, ProcessId = Environment.ProcessId, WindowTitle = title }) is { } d
            ? $"{d.DocumentGroupName}|{d.DocumentName}|{d.DocumentType}" : null;

    private static void WriteJumpList(int version, params string[] paths)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(JumpList)!);
        File.WriteAllLines(JumpList, paths.Select((path, i) => $"2026-01-{i + 1:00}T00:00:00Z\t{path}"));
        File.SetLastWriteTimeUtc(JumpList, new DateTime(2026, 1, 1).AddMinutes(version));
    }

    [Fact]
    public void StartCreatesTheRulesFileOrMigratesTheOldOne()
    {
        // There are three loads into one folder: the first creates the default rules, the second
        // migrates an old file holding the same text, and the third migrates an old file holding a
        // custom rule.
        var dataDir = TestHost.NewFolder();
        var old = Path.Combine(dataDir, @"Scripts\actions.cs");
        string defaultText;
        using (var host = Load(dataDir))
        {
            defaultText = File.ReadAllText(LocalRules(host));
            Assert.StartsWith("#", defaultText);
        }
        // An old file with the default text is consumed on the next load and leaves the local
        // rules unchanged.
        File.WriteAllText(old, defaultText);
        using (var host = Load(dataDir))
        {
            Assert.False(File.Exists(old));
            Assert.Equal(defaultText, File.ReadAllText(LocalRules(host)));
        }
        // A custom old rule is moved into the local rules, so "a.txt [old] - Notepad" then
        // resolves through it.
        File.WriteAllText(old, "notepad\t^(.+) \\[old\\] - Notepad$");
        using (var host = Load(dataDir))
        {
            Assert.False(File.Exists(old));
            Assert.Equal("a.txt|a.txt|CustomTitle", Ask(host, "notepad", "a.txt [old] - Notepad"));
        }
    }

    [Theory]
    [InlineData("notepad", "a.txt [local] - Notepad", "a.txt|a.txt|CustomTitle")] // local rule before common
    [InlineData("notepad", "a.txt - Notepad", "a.txt|a.txt|CustomTitle")] // next rule when one does not match
    [InlineData("edit", "notes - Edit", "notes||CustomTitle")] // first non-empty group; document pattern unmatched
    [InlineData("edit", "[Project] main.c - Edit", "Project|main.c|CustomTitle")] // document pattern
    [InlineData("word", "Plan - Word", "Plan (Word)|/docs/Plan.docx|CustomTitle")] // replacements
    [InlineData("word", "Plan - Notepad", null)] // replacement without a match
    [InlineData("wordpad", "Plan - Word", null)] // rule of another process
    [InlineData("#notepad", "a.txt - Notepad", null)] // comment line
    public void DocumentComesFromTheFirstMatchingRuleOfTheProcess(string process, string title, string? expected)
    {
        using var host = Load(TestHost.NewFolder());
        // The first line is commented out. The edit rule has two alternatives and a document
        // pattern. "[Project] main.c - Edit" takes "Project" from the first alternative and
        // "main.c" from the document pattern. "notes - Edit" fills only the second group, and its
        // document pattern finds nothing.
        File.WriteAllLines(LocalRules(host), ["#notepad\t(.+)", "notepad\t^(.+) \\[local\\] - Notepad$",
            "edit\t^\\[(.+)\\] .+ - Edit$|^(.+) - Edit$\t\\] (.+) - Edit$"]);

        Assert.Equal(expected, Ask(host, process, title));
    }

    [Fact]
    public void EditedRulesAnswerOnceTheTitleChanges()
    {
        using var host = Load(TestHost.NewFolder());
        Assert.Equal("a.txt|a.txt|CustomTitle", Ask(host, "notepad", "a.txt - Notepad"));

        File.WriteAllLines(LocalRules(host), ["notepad\t^(.+)\\.txt - Notepad$"]);
        // The old answer is still cached for this title, even though the rules changed.
        Assert.Equal("a.txt|a.txt|CustomTitle", Ask(host, "notepad", "a.txt - Notepad"));
        string answer;
        // The new rules do not answer at once. Each pass asks about another title to break the
        // cache and then asks again, for at most ten seconds. The new rule strips ".txt", giving
        // "a".
        var deadline = DateTime.UtcNow.AddSeconds(10);
        do
        {
            Thread.Sleep(50);
            Ask(host, "other", "b");
            answer = Ask(host, "notepad", "a.txt - Notepad");
        }
        while (answer != "a|a|CustomTitle" && DateTime.UtcNow < deadline);
        Assert.Equal("a|a|CustomTitle", answer);
    }

    [Fact]
    public void JumpListGivesTheRecentFilePath()
    {
        // Both entries end in a.txt, and the later-stamped "/new/a.txt" is the one returned.
        WriteJumpList(1, "/old/a.txt", "/new/a.txt");
        using var host = Load(TestHost.NewFolder(), jumpList: true);
        Assert.Equal("a.txt|/new/a.txt|CustomTitle", Ask(host, "notepad", "a.txt - Notepad"));

        // Found: cached until the title changes.
        WriteJumpList(2, "/moved/a.txt");
        Assert.Equal("a.txt|/new/a.txt|CustomTitle", Ask(host, "notepad", "a.txt - Notepad"));
        // Asking about another title drops the cached a.txt answer, so the next ask reads version
        // 2 and finds "/moved/a.txt".
        Assert.Equal("b|b|CustomTitle", Ask(host, "notepad", "b - Notepad"));
        Assert.Equal("a.txt|/moved/a.txt|CustomTitle", Ask(host, "notepad", "a.txt - Notepad"));

        // Not found: the title's name, cached once the changed jump list was read more than three times in vain.
        for (var version = 3; version <= 5; version++)
        {
            WriteJumpList(version, "/other.txt");
            Assert.Equal("c|c|CustomTitle", Ask(host, "notepad", "c - Notepad"));
            Assert.Equal("c|c|CustomTitle", Ask(host, "notepad", "c - Notepad")); // unchanged: not read again
        }
        // Three vain reads (versions 3 to 5) still allow a fourth read, which finds c.
        WriteJumpList(6, "/docs/c.txt");
        Assert.Equal("c|/docs/c.txt|CustomTitle", Ask(host, "notepad", "c - Notepad"));
        // Here d is read in vain four times (versions 7 to 10). After that its name is fixed, and
        // version 11 is never read.
        for (var version = 7; version <= 10; version++)
        {
            WriteJumpList(version, "/other.txt");
            Assert.Equal("d|d|CustomTitle", Ask(host, "notepad", "d - Notepad"));
        }
        WriteJumpList(11, "/docs/d.txt");
        Assert.Equal("d|d|CustomTitle", Ask(host, "notepad", "d - Notepad"));

        // Switching the setting off while the host runs takes effect at once, and a.txt falls back
        // to the title's name.
        host.Settings.Set("JumpListSettings", "false");
        Assert.Equal("a.txt|a.txt|CustomTitle", Ask(host, "notepad", "a.txt - Notepad"));
    }
}
