// The example host: loads every plug-in beside it through the host stand-in's loader, then runs the
// commands it reads from standard input, one a line, until end of input.
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

using var host = new PluginLoader(args.Length > 0 ? args[0] : "host-data");
foreach (var assembly in PluginLoader.FindPluginAssemblies(AppContext.BaseDirectory))
{
    host.Load(assembly);
    Console.WriteLine($"loaded {assembly.GetName().Name}");
}

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (words.FirstOrDefault())
        {
            case null:
                break;
            case "document" when words.Length >= 4:
                Document(words[1], ParseOptional(words[2]), ParseOptional(words[3]), string.Join(' ', words.Skip(4)));
                break;
            case "setting" when words.Length == 3:
                host.Settings.Set(words[1], words[2]);
                Console.WriteLine($"setting: {words[1]}={words[2]}");
                break;
            default:
                Console.WriteLine($"unknown command: {line}");
                break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine($"error: {ex.Message}");
    }
}

void Document(string processName, int? processId, int? majorVersion, string title)
{
    var document = host.GetDocument(new ApplicationInfo
    {
        ProcessName = processName, ProcessId = processId, ProductMajorPart = majorVersion, WindowTitle = title
    });
    Console.WriteLine(document == null
        ? "document: none"
        : $"document: group={document.DocumentGroupName} name={document.DocumentName} type={document.DocumentType} title={document.Title}");
    foreach (var status in host.GetApplicationStatuses(new ActiveProcess { ProcessName = processName, ProcessId = processId }))
    {
        Console.WriteLine($"status: {status}");
    }
}

static int? ParseOptional(string word) => word == "-" ? null : int.Parse(word);
