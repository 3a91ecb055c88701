// The example host: loads every plug-in beside it through the host stand-in's loader, then runs the
// commands it reads from standard input, one a line, until end of input.
using System.Globalization;
using System.Text.Json;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

// The first argument, when given, names the data folder (otherwise host-data). The loader is
// disposed when the top-level statements end, which disposes the plug-ins and their containers.
using var host = new PluginLoader(args.Length > 0 ? args[0] : "host-data");
// FindPluginAssemblies orders the paths, so plug-ins load and register in file-name order.
foreach (var assembly in PluginLoader.FindPluginAssemblies(AppContext.BaseDirectory))
{
    host.Load(assembly);
    Console.WriteLine($"loaded {assembly.GetName().Name}");
}

string line;
while ((line = Console.ReadLine()) != null)
{
    // Runs of spaces count as one separator. A blank line gives no words, so FirstOrDefault
    // answers null and the line is skipped.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (words.FirstOrDefault())
        {
            case null:
                break;
            // The form is document <process> <pid or -> <major or -> <title words>, and the title
            // is the remaining words joined by single spaces, so it may be empty; "document
            // notepad - 10 a  b" asks with no process id, major version 10 and title "a b".
            case "document" when words.Length >= 4:
                Document(words[1], ParseOptional(words[2]), ParseOptional(words[3]), string.Join(' ', words.Skip(4)));
                break;
            case "setting" when words.Length == 3:
                host.Settings.Set(words[1], words[2]);
                Console.WriteLine($"setting: {words[1]}={words[2]}");
                break;
            case "dayview" when words.Length == 3:
                DayView(LoadTimeline(words[1]), ParseDate(words[2]));
                break;
            case "activities" when words.Length == 4:
                Activities(LoadTimeline(words[1]), ParseDate(words[2]), ParseDate(words[3]));
                break;
            case "import" when words.Length == 4:
                Import(LoadTimeline(words[1]), ParseDate(words[2]), ParseDate(words[3]));
                break;
            default:
                Console.WriteLine($"unknown command: {line}");
                break;
        }
    }
    catch (Exception ex)
    {
        // Any failure in a command, such as a bad number or a missing file, is printed and reading
        // goes on.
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
    // Each status provider is asked too, and OfType drops answers that are null or not an
    // ApplicationStatus.
    foreach (var status in host.GetApplicationStatuses(new ActiveProcess { ProcessName = processName, ProcessId = processId }))
    {
        Console.WriteLine($"status: {status}");
    }
}

// A timeline file: {"type": <timeline type name>, "properties": {...}}, made through the registered timeline factory.
Timeline LoadTimeline(string path)
{
    using var file = JsonDocument.Parse(File.ReadAllText(path));
    var typeName = file.RootElement.GetProperty("type").GetString();
    var timeline = host.Timelines.Create(typeName, typeName);
    foreach (var property in file.RootElement.GetProperty("properties").EnumerateObject())
    {
        // Strings are stored as .NET strings and other values as JsonElement. Those are cloned
        // because the parsed document is disposed when this method returns.
        timeline.Properties[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.Clone();
    }
    // As the wizard does when it opens a saved timeline: the timeline's stored sign-in becomes the plug-in's.
    if (timeline is ExchangeCalendarTimeline { AccessToken: not null } exchangeTimeline)
    {
        host.GetServices<Office365Credentials>().Single().SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);
    }
    return timeline;
}

void DayView(Timeline timeline, DateTime day)
{
    var loaded = new TaskCompletionSource<(Dictionary<Timeline, DayViewLoadResult> Results, Exception Error)>();
    // The loader answers through a callback, and the task completion source turns that into a
    // result this thread blocks on. It is asked for one day, from the given day to the next.
    host.Timelines.DayViewLoaders[timeline.TimelineType.TypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null },
        day, day.AddDays(1), (results, error) => loaded.SetResult((results, error)));
    var (results, error) = loaded.Task.Result;
    if (error != null)
    {
        Console.WriteLine($"dayview error: {error.Message} ({error.GetBaseException().Message})");
    }
    // A null result for the timeline prints zero activities, while a timeline absent from the
    // results throws, which the command loop reports.
    Print(results[timeline]?.Activities ?? []);
}

void Activities(Timeline timeline, DateTime firstDay, DateTime lastDay) =>
    Print(host.Timelines.ActivityFetchers[timeline.TimelineType.TypeName].Enumerate(timeline,
        DateOnly.FromDateTime(firstDay).DayNumber, DateOnly.FromDateTime(lastDay).DayNumber, null, default));

// The import of [from, to), each shifted by the host's day-start shift. Timeline files hold a stored password
// as written (the host stand-in encrypts nothing), so decrypting gives it back.
void Import(Timeline timeline, DateTime from, DateTime to)
{
    var dayStartShift = host.Settings.Calendar.DayStartShiftStartTime;
    // Both bounds move by the shift: with a six-hour shift, a from of midnight becomes 06:00. The
    // identity lambda is the password decryption.
    Print(ExchangeCalendarImporter.GetEvents((ExchangeCalendarTimeline)timeline,
        () => host.Timelines.Create<Group>(timeline), () => host.Timelines.Create<Activity>(timeline),
        from + dayStartShift, to + dayStartShift, host.GetServices<Office365CalendarService>().Single(),
        password => password, dayStartShift));
}

void Print(IEnumerable<Activity> activities)
{
    var count = 0;
    foreach (var activity in activities)
    {
        count++;
        // Prints one line per activity. Details are left out when they repeat the display name,
        // their line breaks become " / ", and the group colour prints as six hex digits.
        Console.WriteLine($"{activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm} {activity.DisplayName ?? activity.Title}"
            + (activity.Topic == null ? "" : $" | topic: {activity.Topic}")
            + (activity.Group == null ? "" : $" | group: {activity.Group.DisplayName} #{activity.Group.Color:X6}")
            + (activity.DetailsDescription == null || activity.DetailsDescription == activity.DisplayName ? "" : $" | details: {activity.DetailsDescription.ReplaceLineEndings(" / ")}")
            + (activity.IsActive ? "" : " | inactive"));
    }
    Console.WriteLine($"{count} activities");
}

static DateTime ParseDate(string word) => DateTime.Parse(word, CultureInfo.InvariantCulture);

// "-" leaves the value unset. Any other word must be an integer, or int.Parse throws and the loop
// reports it.
static int? ParseOptional(string word) => word == "-" ? null : int.Parse(word);
