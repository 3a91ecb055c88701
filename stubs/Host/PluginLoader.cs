// Stand-in for the host application's start (not the real host): loads plug-in assemblies the way the
// host does, so that the example host and the tests join the plug-ins as the host would.
using System.IO;
using System.Reflection;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

public sealed class PluginLoader : IDisposable
{
    private readonly List<ServiceProvider> _providers = new();
    private readonly ServiceCollection _hostServices = new();

    /// <param name="dataDir">The host's data folder; each plug-in gets a content folder under it.</param>
    public PluginLoader(string dataDir)
    {
        DataDir = Directory.CreateDirectory(dataDir).FullName;
        Settings = new GlobalAppSettings(DataDir);
        _hostServices.AddSingleton(Settings);
        Timelines.AddHostServices(_hostServices);
    }

    public GlobalAppSettings Settings { get; }

    /// <summary>What the plug-ins registered: timeline and source types, loaders, fetchers, wizards.</summary>
    public TimelineRegistry Timelines { get; } = new();

    public string DataDir { get; }

    public List<object> Plugins { get; } = new();

    /// <summary>The plug-in assemblies (Plugins.*, ClientPlugins.*) in a folder.</summary>
    public static IEnumerable<Assembly> FindPluginAssemblies(string folder) =>
        Directory.GetFiles(folder, "*Plugins.*.dll")
            .Where(path => Path.GetFileName(path).StartsWith("Plugins.") || Path.GetFileName(path).StartsWith("ClientPlugins."))
            .Order()
            .Select(Assembly.LoadFrom);

    /// <summary>Runs the assembly's configurators in one container beside the host's services, then creates its [Plugin] classes.</summary>
    public void Load(Assembly assembly)
    {
        var name = assembly.GetName().Name!;
        var context = new PluginContext
        {
            Spec = new PluginSpec(name),
            AssemblyDir = Path.GetDirectoryName(assembly.Location),
            ContentDir = Directory.CreateDirectory(Path.Combine(DataDir, "Plugins", name)).FullName
        };
        IServiceCollection services = new ServiceCollection();
        foreach (var descriptor in _hostServices)
        {
            services.Add(descriptor);
        }
        services.AddSingleton(context);

        var types = GetLoadableTypes(assembly).Where(type => type.IsClass && !type.IsAbstract).ToArray();
        foreach (var type in types.Where(type => typeof(IServiceConfigurator).IsAssignableFrom(type)))
        {
            var configurator = (IServiceConfigurator)Create(type, parameterType =>
                parameterType == typeof(PluginContext) ? context : throw new InvalidOperationException($"{type} asks for {parameterType}"));
            configurator.ConfigureServices(services);
        }

        var provider = services.BuildServiceProvider();
        _providers.Add(provider);
        foreach (var type in types.Where(type => type.GetCustomAttribute<PluginAttribute>() != null))
        {
            Plugins.Add(Create(type, parameterType => Resolve(provider, parameterType)));
        }
    }

    public IEnumerable<T> GetServices<T>() => _providers.SelectMany(provider => provider.GetServices<T>());

    /// <summary>The first answer of the document retrievers, asked in their call order.</summary>
    public DocumentInfo GetDocument(ApplicationInfo application) =>
        GetServices<IDocumentRetreiver>()
            .OrderBy(DocumentRetreiverAttribute.GetCallOrder)
            .Select(retreiver => retreiver.GetDocument(application))
            .FirstOrDefault(document => document != null);

    public IEnumerable<ApplicationStatus> GetApplicationStatuses(ActiveProcess process) =>
        GetServices<IApplicationStatusProvider>()
            .Select(provider => provider.GetApplicationStatus(process, IntPtr.Zero))
            .OfType<ApplicationStatus>();

    public void Dispose()
    {
        foreach (var plugin in Plugins.OfType<IDisposable>())
        {
            plugin.Dispose();
        }
        foreach (var provider in _providers)
        {
            provider.Dispose();
        }
    }

    private static object Create(Type type, Func<Type, object> resolve)
    {
        var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
        return constructor.Invoke(constructor.GetParameters().Select(p => resolve(p.ParameterType)).ToArray());
    }

    private static object Resolve(IServiceProvider provider, Type type)
    {
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>))
        {
            return typeof(PluginLoader).GetMethod(nameof(CreateFactory), BindingFlags.NonPublic | BindingFlags.Static)!
                .MakeGenericMethod(type.GetGenericArguments()[0])
                .Invoke(null, [provider])!;
        }
        return provider.GetRequiredService(type);
    }

    private static Func<T> CreateFactory<T>(IServiceProvider provider) => () => (T)Resolve(provider, typeof(T));

    // Types whose base lies in a framework that this machine cannot load (WPF) are left out.
    private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            return ex.Types.Where(type => type != null)!;
        }
    }
}
