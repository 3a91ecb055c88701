/*
 * Drives the Google calendar plug-in against the fixture's HTTP server, set through
 * GoogleCalendarService.CalendarUrlVariable. Timeline() gives each timeline a fresh key and, when
 * a token is given, stores a TokenResponse under that key in the plug-in's data folder as its
 * sign-in. Without a token, the day view reports "not authorized". The tests cover registration,
 * per-calendar groups in the day view, ordering and expanded recurring events in the fetcher, and
 * how the importer picks all-day events under a day-start shift.
 */
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;

namespace PluginTests;

// The stand-in reads the data file's times without offset as this machine's local times, so these are local times.
public class GoogleCalendarTests : IClassFixture<StubServerFixture>
{
    private const string TypeName = GoogleCalendarPlugin.TimelineTypeName;

    public GoogleCalendarTests(StubServerFixture server) =>
        Environment.SetEnvironmentVariable(GoogleCalendarService.CalendarUrlVariable, server.Url + "/calendar/v3/");

    // A saved timeline; with a token, the sign-in stored under its key in the content folder, as the wizard's Authorize leaves it.
    private static GoogleCalendarTimeline Timeline(PluginLoader host, string token, params string[] calendars)
    {
        var timeline = (GoogleCalendarTimeline)host.Timelines.Create(TypeName, TypeName);
        // A fresh key keeps each timeline's stored sign-in apart from the others.
        timeline.TimelineKey = Guid.NewGuid().ToString();
        timeline.CalendarsToShow = calendars;
        if (token != null)
        {
            // Passing true makes FileDataStore take the path as a full path, so the token lands
            // under the host's data folder rather than the user's application data.
            new FileDataStore(Path.Combine(host.DataDir, "Plugins", typeof(GoogleCalendarPlugin).Assembly.GetName().Name!), true)
                .StoreAsync(timeline.TimelineKey, new TokenResponse { AccessToken = token, TokenType = "Bearer", ExpiresInSeconds = 3600, IssuedUtc = DateTime.UtcNow })
                .Wait();
        }
        return timeline;
    }

    private static DateTime May(int day, int hour = 0, int minute = 0) => new(2026, 5, day, hour, minute, 0);

    [Fact]
    public void PluginStartRegistersTimelineSourceLoaderWizardAndFetcher()
    {
        using var host = TestHost.Load(typeof(GoogleCalendarPlugin).Assembly);
        var registry = host.Timelines;

        Assert.True(registry.TimelineTypes[TypeName].AllowMultipleInstances);
        var timeline = Assert.IsType<GoogleCalendarTimeline>(registry.Create(TypeName, TypeName));
        Assert.IsType<SingleGroupActivity>(registry.Create<Activity>(timeline));
        Assert.Equal(WebTopics.HelpAddGoogleTimeline, registry.SourceTypes[GoogleCalendarPlugin.SourceTypeName].HelpTopic);
        Assert.IsType<GoogleCalendarDayViewLoader>(registry.DayViewLoaders[TypeName]);
        Assert.IsType<GoogleCalendarActivityFetcher>(registry.ActivityFetchers[TypeName]);
        Assert.IsType<AddGoogleCalendarTimelineViewModel>(registry.AddTimelineViewModelFactories[TypeName]());
    }

    [Fact]
    public void DayViewGivesTheDaysEventsOfTheShownCalendarsAGroupEach()
    {
        using var host = TestHost.Load(typeof(GoogleCalendarPlugin).Assembly);

        // Each shown calendar becomes its own group, and the expected list is sorted by group,
        // start and name before it is compared.
        var (result, error) = TestHost.DayView(host, Timeline(host, "test-token", "main@example.com", "side"), May(11));

        Assert.Null(error);
        Assert.Equal(
            [
                ("Offsite", May(11), May(12), "Main", 0x336699, false),
                ("Trip", May(11), May(12), "Main", 0x336699, false),
                ("Standup", May(11, 9), May(11, 9, 15), "Main", 0x336699, true),
                ("Budget (Room A)", May(11, 10), May(11, 11), "Main", 0x336699, true),
                ("Night", May(11, 22), May(12), "Main", 0x336699, true),
                ("Review (Hall)", May(11, 12), May(11, 12, 30), "Side", 0xCC0000, true)
            ],
            result.Activities.Select(a => (a.DisplayName, a.StartTime, a.EndTime, a.Group.DisplayName, a.Group.Color, a.IsActive))
                .OrderBy(a => a.Item4).ThenBy(a => a.Item2).ThenBy(a => a.Item1));
        // The details text is the display name, a new line, and then the event's description.
        Assert.Equal($"Budget (Room A){Environment.NewLine}Numbers", result.Activities.Single(a => a.DisplayName == "Budget (Room A)").DetailsDescription);
    }

    [Fact]
    public void DayViewReportsATimelineWithoutStoredSignInThroughItsCallback()
    {
        using var host = TestHost.Load(typeof(GoogleCalendarPlugin).Assembly);

        var (result, error) = TestHost.DayView(host, Timeline(host, null, "main@example.com"), May(11));

        Assert.Null(result);
        Assert.Contains("not authorized", error.GetBaseException().Message);
    }

    [Fact]
    public void ActivityFetchGivesEachDayNewestFirstWithRecurringEventsExpanded()
    {
        using var host = TestHost.Load(typeof(GoogleCalendarPlugin).Assembly);

        // The fetcher is asked for days 10 through 12 by DateOnly day numbers.
        var activities = host.Timelines.ActivityFetchers[TypeName]
            .Enumerate(Timeline(host, "test-token", "main@example.com"), DateOnly.FromDateTime(May(10)).DayNumber, DateOnly.FromDateTime(May(12)).DayNumber, null, default)
            .ToArray();

        // Standup recurs, so it appears once on each of the three days, giving ten activities in
        // all.
        Assert.Equal(10, activities.Length);
        Assert.Equal(activities.OrderByDescending(a => a.EndTime), activities);
        Assert.Equal([("Trip", May(12)), ("Standup", May(12, 9)), ("Night", May(12))], activities.Take(3).Select(a => (a.DisplayName, a.StartTime)));
        Assert.Equal([May(12, 9), May(11, 9), May(10, 9)], activities.Where(a => a.DisplayName == "Standup").Select(a => a.StartTime));
    }

    // An all-day event counts only when its dates cover the whole range, read in days shifted by the day-start shift.
    [Fact]
    public void AllDayEventsCountOnlyWhenTheyCoverTheShiftedRange()
    {
        using var host = TestHost.Load(typeof(GoogleCalendarPlugin).Assembly);
        var timeline = Timeline(host, "test-token", "main@example.com");
        var importer = host.GetServices<GoogleCalendarImporter>().Single();
        // Returns the sorted names of the all-day (inactive) events the importer gives for [from,
        // to).
        string[] AllDay(DateTime from, DateTime to)
        {
            var activities = importer.GetEvents(timeline.TimelineKey, () => host.Timelines.Create<Group>(timeline), () => host.Timelines.Create<Activity>(timeline),
                timeline.CalendarsToShow, from, to);
            // At least one timed event must be present, so an empty answer cannot pass as "no
            // all-day events".
            Assert.Contains(activities, a => a.IsActive);
            // All-day events are stretched to exactly the requested range.
            Assert.All(activities.Where(a => !a.IsActive), a => Assert.Equal((from, to), (a.StartTime, a.EndTime)));
            return activities.Where(a => !a.IsActive).Select(a => a.DisplayName).Order().ToArray();
        }

        // Without a shift, the 11th to 13th is covered only by Trip.
        Assert.Equal(["Trip"], AllDay(May(11), May(13)));
        // The importer reads the shift on each call, so it applies to the calls after this line.
        host.Settings.Set(AppSettingsKeys.DayStartShiftStartTime, "06:00:00");
        Assert.Equal(["Trip"], AllDay(May(10, 6), May(11, 6)));
        // With a 06:00 shift, 06:00 on the 11th to 06:00 on the 12th reads as the 11th, which
        // Offsite also covers.
        Assert.Equal(["Offsite", "Trip"], AllDay(May(11, 6), May(12, 6)));
    }
}
