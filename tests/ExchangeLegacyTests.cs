/*
 * Imports a legacy Exchange timeline through ExchangeCalendarImporter.GetEvents against the
 * fixture's HTTPS server, whose EWS endpoint answers from the "ews" part of its data file. Each
 * import loads a fresh host, fills the timeline's ExchangeUrl and ExchangePostData properties, and
 * reads the range [from, to) into the default group.
 */
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace PluginTests;

public class ExchangeLegacyTests : IClassFixture<StubServerFixture>
{
    /// <summary>
    /// EWS is reached over HTTPS, so this uses the fixture's HTTPS address, which needs the trusted
    /// development certificate.
    /// </summary>
    public ExchangeLegacyTests(StubServerFixture server) =>
        Environment.SetEnvironmentVariable(ExchangeCalendarService.EwsUrlVariable, server.HttpsUrl + "/EWS/Exchange.asmx");

    // A legacy timeline (its user name in ExchangeUrl, its stored password in ExchangePostData) imported over [from, to).
    private static Activity[] Import(string password, DateTime from, DateTime to)
    {
        using var host = TestHost.Load(typeof(ExchangeCalendarPlugin).Assembly);
        var timeline = (ExchangeCalendarTimeline)host.Timelines.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, "legacy");
        timeline.Properties["ExchangeUrl"] = "kim@example.com";
        timeline.Properties["ExchangePostData"] = password;
        // The stored password is passed through unchanged, so the server receives it as written.
        return ExchangeCalendarImporter.GetEvents(timeline, () => host.Timelines.Create<Group>(timeline), () => host.Timelines.Create<Activity>(timeline),
            from, to, host.GetServices<Office365CalendarService>().Single(), stored => stored, TimeSpan.Zero);
    }

    private static DateTime May(int day, int hour = 0) => new(2026, 5, day, hour, 0, 0);

    [Fact]
    public void LegacyImportGivesTheDaysItemsInTheDefaultGroup()
    {
        // Categories are appended in square brackets. The Night shift is cut at the end of the
        // range, at midnight.
        var activities = Import("test-password", May(11), May(12));

        Assert.Equal(
            [
                ("Offsite", May(11), May(12), false),
                ("Budget (Room A) [Money, Plan]", May(11, 10), May(11, 11), true),
                ("Night shift", May(11, 22), May(12), true)
            ],
            activities.Select(a => (a.DisplayName, a.StartTime, a.EndTime, a.IsActive)));
        Assert.All(activities, a => Assert.Equal(("ManicTime/ExchangeCalendar", 0xBED2FF), (a.Group.DisplayName, a.Group.Color)));
    }

    [Fact]
    public void LegacyImportSkipsAllDayItemsOfOtherDaysAndItemsOutsideTheRangeAndClipsAtItsStart()
    {
        // On the 12th, the Night shift starts at the range start and ends at 02:00. Offsite, an
        // all-day item of the 11th, is left out.
        var activities = Import("test-password", May(12), May(13));

        Assert.Equal([("Night shift", May(12), May(12, 2)), ("Next day", May(12, 9), May(12, 10))],
            activities.Select(a => (a.DisplayName, a.StartTime, a.EndTime)));
    }

    [Fact]
    public void LegacyImportWithAWrongPasswordFails()
    {
        // The server rejects the password, and the import throws an exception whose message holds
        // "unauthorized".
        var error = Assert.ThrowsAny<Exception>(() => Import("wrong-password", May(11), May(12)));

        Assert.Contains("unauthorized", error.Message);
    }
}
