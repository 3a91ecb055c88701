using System.Reflection;
using System.Runtime.CompilerServices;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Timelines;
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

    /// <summary>Loads a day of a timeline through the day-view loader registered for its type, as the host's day view does.</summary>
    public static (DayViewLoadResult Result, Exception Error) DayView(PluginLoader host, Timeline timeline, DateTime day)
    {
        var loaded = new TaskCompletionSource<(DayViewLoadResult, Exception)>();
        host.Timelines.DayViewLoaders[timeline.TypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, day, day.AddDays(1),
            (results, error) => loaded.SetResult((results[timeline], error)));
        return loaded.Task.WaitAsync(TimeSpan.FromSeconds(30)).Result;
    }
}
