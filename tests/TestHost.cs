using System.Reflection;
using System.Runtime.CompilerServices;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace PluginTests;

/// <summary>Loads plug-ins through the host stand-in's loader, each test in a data folder of its own.</summary>
public static class TestHost
{
    // The application-data folder (XDG_CONFIG_HOME here) is a folder of the test run's own.
    [ModuleInitializer]
    internal static void UseOwnApplicationData() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());

    public static string NewFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "plugin-tests", Guid.NewGuid().ToString("N"))).FullName;

    public static PluginLoader Load(params Assembly[] assemblies)
    {
        var loader = new PluginLoader(NewFolder());
        foreach (var assembly in assemblies)
        {
            loader.Load(assembly);
        }
        return loader;
    }
}
