/*
 * Registers the Exchange calendar timeline with ManicTime when the plugin object is constructed.
 * The constructor defines a timeline type that allows several instances, and tells the registry
 * how to create those timelines and their activities. It also registers a source type with a help
 * topic, icon and description. Finally it ties the day-view loader, the add-timeline view model
 * factory and the activity fetcher to the same type name. All the work happens in the constructor,
 * and the class keeps no state afterwards.
 */
using Exchange365WS;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Shared.Plugins;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using System;
using Finkit.ManicTime.Shared.DayStartShifting;
using Microsoft.Identity.Client;
using System.Collections.Concurrent;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using ManicTime.Office365Calendar.Models;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Shared;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    public class ExchangeCalendarPlugin
    {
        /// <summary>
        /// Resource key for the timeline type name, read through a lambda rather than once, so the
        /// translation is looked up when the name is asked for.
        /// </summary>
        private const string NameResourceKey = "ManicTime.Plugin.ExchangeCalendar.Name";

        public ExchangeCalendarPlugin(

            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            ExchangeCalendarDayViewLoader loader,
            Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
            ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
        {
            var exchangeCalendarTimelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName,() => translator.GetTranslation(NameResourceKey))
                .WithAllowMultipleInstances(true);
            timelineTypeRegistry.RegisterTimeline(exchangeCalendarTimelineType);
            // New timelines get the registered type plus the source and timeline type names, and
            // take the type's default display name as their own.
            timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => new ExchangeCalendarTimeline(
                    exchangeCalendarTimelineType, ExchangeCalendarLoaderPluginConstants.SourceTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, tl => tl.TimelineType.GetDefaultDisplayName()));
            
            // Activities on this timeline are created as SingleGroupActivity instances.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => new SingleGroupActivity());

            // The source type is keyed by TimelineTypeName; both constants hold the same string,
            // so this key equals SourceTypeName.
            sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.AddExchangeCalendarSourceTimelineView.MessageText1"), 4)
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path("Images/ExchangeCalendar32.png")
                .WithGetDescription(()=>translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.AddExchangeCalendarSourceTimelineView.Description")));
            // The loader, view model factory and activity fetcher are all registered under the
            // same type name as the timeline itself.
            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, loader);
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,  createAddExchangeCalendarSourceTimelineViewModel);
            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName
            , exchangeCalendarActivityFetcher);
            }
    }
}
