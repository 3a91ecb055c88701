/*
 * Registers the plugin's services for dependency injection. One shared GoogleCalendarService is
 * built from the plugin's content directory. The day view loader, importer and activity fetcher
 * are singletons, and the add-timeline view model is transient.
 */
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext _pluginContext;

    public GoogleCalendarPluginServiceConfigurator(
        PluginContext pluginContext)
    {
        _pluginContext = pluginContext;
    }

    public void ConfigureServices(
        IServiceCollection services)
    {
        // Built explicitly because it takes the plugin's content directory; every consumer shares
        // this one instance.
        services.AddSingleton(new GoogleCalendarService(_pluginContext.ContentDir));
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        // Transient, so each resolution yields a new view model.
        services.AddTransient<AddGoogleCalendarTimelineViewModel>();
    }
}
