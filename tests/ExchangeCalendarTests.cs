/*
 * Drives the Exchange calendar plug-in against the fixture's HTTP server, which answers Graph
 * requests from the "graph" part of its data file. Tests first check what the plug-in registers.
 * They then read events through the day view loader, the activity fetcher and
 * ExchangeCalendarImporter.GetEvents, each given a timeline from Timeline() whose token and
 * selected calendars decide what is returned. Day view and fetcher times come out in local time,
 * while importer times follow the mailbox time zone.
 */
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace PluginTests;

public class ExchangeCalendarTests : IClassFixture<StubServerFixture>
{
    private const string TypeName = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test sets the Graph URL to the fixture's
    /// server before loading the plug-in.
    /// </summary>
    public ExchangeCalendarTests(StubServerFixture server) =>
        Environment.SetEnvironmentVariable(DataAccessApi.GraphUrlVariable, server.Url + "/v1.0");

    // A saved timeline with its sign-in, handed to the plug-in as the host does on opening it.
    private static ExchangeCalendarTimeline Timeline(PluginLoader host, string token, params string[] calendars)
    {
        var timeline = (ExchangeCalendarTimeline)host.Timelines.Create(TypeName, TypeName);
        timeline.AccessToken = token;
        timeline.ValidUntilUtc = "2099-01-01T00:00:00Z";
        timeline.SerializedTokenCache = [];
        // With no calendars given, the selection stays null, and the fetcher and importer then use
        // the default calendar.
        timeline.SelectedCalendars = calendars.Length > 0 ? calendars : null;
        // Credentials are taken from the finished timeline, so token and validity must be set
        // before this call.
        host.GetServices<Office365Credentials>().Single().SetGlobalCredentialsFromTimelineOptions(timeline);
        return timeline;
    }

    /// <summary>
    /// The password decoder passes its input through unchanged. The importer's TimeSpan argument is
    /// zero.
    /// </summary>
    private static Activity[] Import(PluginLoader host, ExchangeCalendarTimeline timeline, DateTime from, DateTime to) =>
        ExchangeCalendarImporter.GetEvents(timeline, () => host.Timelines.Create<Group>(timeline), () => host.Timelines.Create<Activity>(timeline),
            from, to, host.GetServices<Office365CalendarService>().Single(), password => password, TimeSpan.Zero);

    private static DateTime May(int day, int hour = 0, int minute = 0) => new(2026, 5, day, hour, minute, 0);

    /// <summary>
    /// Reads May(day, hour) as UTC and converts it to local time, matching how the day view and
    /// fetcher report the server's times.
    /// </summary>
    private static DateTime Local(int day, int hour) => DateTime.SpecifyKind(May(day, hour), DateTimeKind.Utc).ToLocalTime();

    [Fact]
    public void PluginStartRegistersTimelineSourceLoaderWizardAndFetcher()
    {
        using var host = TestHost.Load(typeof(ExchangeCalendarPlugin).Assembly);
        var registry = host.Timelines;

        Assert.True(registry.TimelineTypes[TypeName].AllowMultipleInstances);
        var timeline = Assert.IsType<ExchangeCalendarTimeline>(registry.Create(TypeName, TypeName));
        Assert.IsType<SingleGroupActivity>(registry.Create<Activity>(timeline));
        var source = registry.SourceTypes[TypeName];
        Assert.Equal((WebTopics.HelpAddExchangeTimeline, "Images/ExchangeCalendar32.png"), (source.HelpTopic, source.Icon32Path));
        Assert.Equal("ManicTime.Plugin.ExchangeCalendar.AddExchangeCalendarSourceTimelineView.Description", source.GetDescription());
        Assert.IsType<ExchangeCalendarDayViewLoader>(registry.DayViewLoaders[TypeName]);
        Assert.IsType<ExchangeCalendarActivityFetcher>(registry.ActivityFetchers[TypeName]);
        Assert.IsType<AddExchangeCalendarSourceTimelineViewModel>(registry.AddTimelineViewModelFactories[TypeName]());
    }

    [Fact]
    public void DayViewGivesTheDaysEventsOfTheSelectedCalendarsNewestFirst()
    {
        using var host = TestHost.Load(typeof(ExchangeCalendarPlugin).Assembly);

        // Local(11, 12).Date is the local day holding noon UTC of the 11th.
        var (result, error) = TestHost.DayView(host, Timeline(host, "test-token", "main", "side"), Local(11, 12).Date);

        Assert.Null(error);
        var activities = result.Activities;
        // The result is ordered newest end first.
        Assert.Equal(activities.OrderByDescending(a => a.EndTime), activities);
        // The comparison leaves out topics starting with Offsite or Night. Topics join title,
        // importance in brackets, location and organizer.
        Assert.Equal(["Call, Phone", "Review (Low), Hall", "Budget (High), Room A, Organizer(Kim)"],
            activities.Select(a => a.Topic).Where(topic => !topic.StartsWith("Offsite") && !topic.StartsWith("Night")));
        var budget = activities.Single(a => a.Title == "Budget");
        Assert.Equal((Local(11, 10), Local(11, 11), true), (budget.StartTime, budget.EndTime, budget.BoolProperty1));
        // "Later" lies on another day and is left out.
        Assert.DoesNotContain(activities, a => a.Title == "Later");
    }

    [Fact]
    public void DayViewReportsAWrongTokenThroughItsCallback()
    {
        using var host = TestHost.Load(typeof(ExchangeCalendarPlugin).Assembly);

        // The server rejects the wrong token. The loader returns no result and passes an exception
        // whose base message holds "401".
        var (result, error) = TestHost.DayView(host, Timeline(host, "wrong-token", "main"), Local(11, 12).Date);

        Assert.Null(result);
        Assert.Contains("401", error.GetBaseException().Message);
    }

    [Fact]
    public void ActivityFetchGivesTheDefaultCalendarsEventsOverTheDays()
    {
        using var host = TestHost.Load(typeof(ExchangeCalendarPlugin).Assembly);
        var timeline = Timeline(host, "test-token");

        // The range is given as DateOnly day numbers. Only the default calendar is read, so
        // "Review" from the side calendar is absent.
        var activities = host.Timelines.ActivityFetchers[TypeName]
            .Enumerate(timeline, DateOnly.FromDateTime(Local(11, 12)).DayNumber, DateOnly.FromDateTime(Local(13, 12)).DayNumber, null, default)
            .ToArray();

        Assert.Equal("Later", activities[0].Topic);
        Assert.Contains(activities, a => a.Topic == "Budget (High), Room A, Organizer(Kim)" && a.StartTime == Local(11, 10));
        Assert.DoesNotContain(activities, a => a.Title == "Review");
    }

    [Fact]
    public void ImportGivesAGroupPerSelectedCalendarInTheMailboxTimeZone()
    {
        using var host = TestHost.Load(typeof(ExchangeCalendarPlugin).Assembly);

        // Each selected calendar becomes a group with its own colour. Times follow the mailbox
        // zone, so the Budget event shown at Local(11, 10) in the day view comes out at May(11,
        // 19) here.
        var activities = Import(host, Timeline(host, "test-token", "main", "side"), May(11), May(12));

        Assert.Equal(
            [
                ("Offsite", May(11), May(12), "Main", 0x336699, false),
                ("Budget (Room A)", May(11, 19), May(11, 20), "Main", 0x336699, true),
                ("Call (Phone)", May(11, 21), May(11, 21, 30), "Main", 0x336699, true),
                ("Night run", May(11), May(11, 3), "Side", 0xCC0000, true),
                ("Review (Hall)", May(11, 20), May(11, 20, 45), "Side", 0xCC0000, true)
            ],
            activities.Select(a => (a.DisplayName, a.StartTime, a.EndTime, a.Group.DisplayName, a.Group.Color, a.IsActive)).OrderBy(a => a.Item4).ThenBy(a => a.Item2));
    }

    [Fact]
    public void ImportWithoutSelectionTakesTheDefaultCalendarAndAnAllDayEventOnlyOnItsOwnDay()
    {
        using var host = TestHost.Load(typeof(ExchangeCalendarPlugin).Assembly);

        // Offsite, an all-day event on the 11th, is excluded from a range on the 12th to 14th. The
        // single event falls into the default group with its default colour.
        var activities = Import(host, Timeline(host, "test-token"), May(12), May(14));

        var later = Assert.Single(activities);
        Assert.Equal(("Later", "ManicTime/ExchangeCalendar", 0xBED2FF), (later.DisplayName, later.Group.DisplayName, later.Group.Color));
    }

    [Fact]
    public void GetTimesClipsToTheIntervalInTheTimeZone()
    {
        // Tokyo is nine hours ahead of UTC, so the item from 12:00 to 18:00 UTC runs from 21:00 on
        // the 10th to 03:00 on the 11th.
        var tokyo = TimeZoneInfo.FindSystemTimeZoneById("Tokyo Standard Time");
        var item = new CalendarItem
        {
            Start = new DateTimeTimeZone { DateTime = May(10, 12), TimeZone = "UTC" },
            End = new DateTimeTimeZone { DateTime = May(10, 18), TimeZone = "UTC" }
        };

        Assert.Equal(new CalendarItemTimes(May(10, 21), May(11, 3)), CalendarItemService.GetTimes(item, tokyo, May(10), May(12)));
        // A narrower interval clips both ends: 21:00–03:00 becomes 22:00–02:00.
        Assert.Equal(new CalendarItemTimes(May(10, 22), May(11, 2)), CalendarItemService.GetTimes(item, tokyo, May(10, 22), May(11, 2)));
        // An interval that only touches the item at one end gives null.
        Assert.Null(CalendarItemService.GetTimes(item, tokyo, May(11, 3), May(12)));
        Assert.Null(CalendarItemService.GetTimes(item, tokyo, May(10), May(10, 21)));
    }
}
