/*
 * Registers the Visio retriever as a singleton document retriever, so one instance and its cache
 * serve every request.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Visio;

public class VisioPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IDocumentRetreiver, VisioRetriever>();
    }
}
