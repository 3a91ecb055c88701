/*
 * Builds and registers the Outlook calendar integration with the host when the plugin is
 * constructed. The constructor registers a timeline type, a factory for that timeline, a source
 * type, a day view loader, an add-timeline wizard factory and an activity fetcher. The service
 * configurator adds the loader, view model and fetcher to the container, and the constructor
 * receives them from it.
 */
using System.Collections.Concurrent;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        private const string NameTranslationKey = "ManicTime.Plugin.OutlookCalendar.Name";

        /// <summary>
        /// Has the same string value as TimelineTypeName, so either constant names this
        /// integration.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";

        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

        public OutlookCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            OutlookCalendarDayViewLoader loader,
            Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
            OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
        {
            // The display name goes through a delegate, so the translator is called when the name
            // is read rather than once here. Allowing multiple instances lets a user add more than
            // one calendar timeline.
            var outlookCalendarTimelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(NameTranslationKey))
                .WithAllowMultipleInstances(true);
            timelineTypeRegistry.RegisterTimeline(outlookCalendarTimelineType);
            // The factory captures the TimelineType instance registered just above, so every
            // created timeline shares that one type object.
            timelineTypeRegistry.RegisterTimelineFactory<OutlookCalendarTimeline>(TimelineTypeName,
                () => new OutlookCalendarTimeline(
                    outlookCalendarTimelineType, SourceTypeName, TimelineTypeName, tl => tl.TimelineType.GetDefaultDisplayName()));

            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(NameTranslationKey), 5));
            // The loader, wizard factory and fetcher are keyed by TimelineTypeName, not
            // SourceTypeName.
            sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddOutlookCalendarSourceTimelineViewModel);
            sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, outlookCalendarActivityFetcher);
        }
    }

    public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // These are singletons, so one loader and one fetcher instance serve every timeline of
            // this type.
            services.AddSingleton<OutlookCalendarDayViewLoader>();
            // Transient, so each resolution creates a new wizard view model instead of reusing
            // state from a previous run.
            services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
            services.AddSingleton<OutlookCalendarActivityFetcher>();
        }
    }
}
