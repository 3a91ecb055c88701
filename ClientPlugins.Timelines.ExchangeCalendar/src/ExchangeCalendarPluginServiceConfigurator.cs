/*
 * Registers the calendar plugin's services with the dependency injection container; all are
 * singletons except the add-source wizard view model, which is created anew on each request.
 */
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<Office365Authentication>();
        services.AddSingleton<Office365CalendarService>();
        // As a singleton, this one credentials instance is shared by Office365Authentication and
        // every other consumer that receives it.
        services.AddSingleton<Office365Credentials>();
        services.AddSingleton<ExchangeCalendarDayViewLoader>();
        services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
        services.AddSingleton<ExchangeCalendarActivityFetcher>();
        services.AddSingleton<DataAccessApi>();
    }
}
