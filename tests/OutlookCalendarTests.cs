/*
 * Checks the Outlook calendar plug-in's registrations and its OutlookGroups helper. The day view
 * test only expects the loader to pass an error to its callback when Outlook cannot be reached.
 * The group and colour tests use OutlookGroups directly.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;

namespace PluginTests;

public class OutlookCalendarTests
{
    private const string TypeName = OutlookCalendarPlugin.TimelineTypeName;

    [Fact]
    public void PluginStartRegistersTimelineSourceLoaderWizardAndFetcher()
    {
        using var host = TestHost.Load(typeof(OutlookCalendarPlugin).Assembly);
        var registry = host.Timelines;

        Assert.True(registry.TimelineTypes[TypeName].AllowMultipleInstances);
        var timeline = Assert.IsType<OutlookCalendarTimeline>(registry.Create(TypeName, TypeName));
        // Both the display name and the source name come back as the plain resource key.
        Assert.Equal("ManicTime.Plugin.OutlookCalendar.Name", timeline.DisplayName);
        Assert.Equal("ManicTime.Plugin.OutlookCalendar.Name", registry.SourceTypes[OutlookCalendarPlugin.SourceTypeName].Name);
        Assert.IsType<OutlookCalendarDayViewLoader>(registry.DayViewLoaders[TypeName]);
        Assert.IsType<OutlookCalendarActivityFetcher>(registry.ActivityFetchers[TypeName]);
        Assert.IsType<AddOutlookCalendarSourceTimelineViewModel>(registry.AddTimelineViewModelFactories[TypeName]());
    }

    [Fact]
    public void DayViewReportsThatOutlookCannotBeReachedThroughItsCallback()
    {
        using var host = TestHost.Load(typeof(OutlookCalendarPlugin).Assembly);
        var timeline = (OutlookCalendarTimeline)host.Timelines.Create(TypeName, TypeName);
        timeline.OutlookCalendars = [new OutlookCalendar { Name = "Calendar", OutlookCalendarId = "00AB" }];

        var (result, error) = TestHost.DayView(host, timeline, new DateTime(2026, 5, 11));

        Assert.Null(result);
        // Only the presence of an error is checked, not its text.
        Assert.NotNull(error);
    }

    private static Group Group(string name) => new() { DisplayName = name };

    [Fact]
    public void GetGroupTakesThePrimaryCategoryElseTheDefaultGroup()
    {
        var groups = new OutlookGroups { Group("Work"), Group("Home") };
        // GetGroup throws until a default group has been set.
        Assert.Equal("Default group isn't set.", Assert.Throws<Exception>(() => groups.GetGroup("Work")).Message);

        groups.SetDefaultGroup(Group("Calendar"));
        groups.SetDefaultGroup(Group("Other calendar"));

        // Only the first category counts, trimmed, so "Home" is chosen over Work.
        Assert.Equal("Home", groups.GetGroup(" Home ; Work").DisplayName);
        Assert.Equal("Other calendar", groups.GetGroup("").DisplayName);
        // The first category "Travel" is no group, so the default is returned even though "Work"
        // is one.
        Assert.Equal("Other calendar", groups.GetGroup("Travel; Work").DisplayName);
        Assert.DoesNotContain(groups, g => g.DisplayName == "Calendar");
    }

    [Fact]
    public void MapOutlookColorToColorKnowsTheOutlookCategoryColours()
    {
        Assert.Equal(0x99CC34, OutlookGroups.MapOutlookColorToColor(18));
        // Colour numbers outside the known table throw ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
    }
}
