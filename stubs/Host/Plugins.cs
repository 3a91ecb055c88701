// Stand-in for the host application's plug-in SDK (not the real host).
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    /// <summary>Run by the host before the plug-in's [Plugin] classes are created.</summary>
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks a class that the host creates through its container once the plug-in is loaded.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public record PluginSpec(string Name);

    /// <summary>Where a loaded plug-in lives.</summary>
    public class PluginContext
    {
        public PluginSpec Spec { get; init; }
        public string AssemblyDir { get; init; }
        public string ContentDir { get; init; }
    }
}
