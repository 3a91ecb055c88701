/*
 * Registers the Google Calendar timeline with the host when the plugin is constructed. It adds a
 * timeline type that allows multiple instances, plus factories for the timeline and for its
 * SingleGroupActivity entities. It also adds a matching source type with a help topic. The day
 * view loader, the add-timeline view model factory and the activity fetcher are registered under
 * the timeline type name, which is the same string as the source type name.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.GoogleCalendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";

    private const string NameKey = "ManicTime.Plugin.GoogleCalendar.Name";

    public GoogleCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        GoogleCalendarDayViewLoader loader,
        Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
        GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
    {
        // The name is passed as a delegate, so the translation is looked up when the name is
        // needed rather than at registration.
        var googleCalendarTimelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(NameKey))
            .WithAllowMultipleInstances(true);
        timelineTypeRegistry.RegisterTimeline(googleCalendarTimelineType);
        // Each created timeline takes its display name from its type's default display name.
        timelineTypeRegistry.RegisterTimelineFactory<GoogleCalendarTimeline>(TimelineTypeName,
            () => new GoogleCalendarTimeline(googleCalendarTimelineType, SourceTypeName, TimelineTypeName, tl => tl.TimelineType.GetDefaultDisplayName()));
        timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, () => new SingleGroupActivity());

        sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(NameKey), 5)
            .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));
        sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
        // Registers a factory rather than a single instance, so a new view model can be created
        // each time one is needed.
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddGoogleCalendarTimelineViewModel);
        sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, googleCalendarActivityFetcher);
    }
}
