using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.BluebeamRevu;

/// <summary>
/// Registers Bluebeam Revu document retrieval services in the ManicTime service container.
/// </summary>
public class BluebeamRevuPluginServiceConfigurator : IServiceConfigurator
{

    /// <summary>
    /// Adds plugin-specific services to the ManicTime dependency injection container.
    /// </summary>
    /// <param name="services">The service collection used to register tracker services.</param>
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IDocumentRetreiver, BluebeamRevuRetriever>();
    }
}
