/*
 * Registers IllustratorRetriever as the single shared IDocumentRetreiver, so each resolution of
 * that interface from the container returns the same instance.
 */
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Illustrator;

namespace Plugins.Illustrator
{
    public class IllustratorPluginServiceConfigurator : IServiceConfigurator {
        public void ConfigureServices(IServiceCollection services) {
            services.AddSingleton<IDocumentRetreiver, IllustratorRetriever>();
        }
    }
}
