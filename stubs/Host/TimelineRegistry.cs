// Stand-in for the host application's timeline registries (not the real host): what the plug-ins register
// is what the host creates and calls.
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Microsoft.Extensions.DependencyInjection;

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

public class TimelineRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
{
    private readonly Dictionary<string, Func<Timeline>> _timelineFactories = new();
    private readonly List<(string TimelineTypeName, Type EntityType, Func<object> Create)> _entityFactories = new();

    public Dictionary<string, TimelineType> TimelineTypes { get; } = new();
    public Dictionary<string, SourceType> SourceTypes { get; } = new();
    public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
    public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
    public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new();

    /// <summary>The host's services that the timeline plug-ins are given.</summary>
    public void AddHostServices(IServiceCollection services)
    {
        services.AddSingleton<ITimelineTypeRegistry>(this);
        services.AddSingleton<ISourceTypeRegistry>(this);
        services.AddSingleton<ITimelineFactory>(this);
        services.AddSingleton<ITimelineEntityFactory>(this);
        services.AddSingleton<ITranslator>(new Translator());
        services.AddSingleton<IPE>(new HostPE());
        services.AddSingleton(new TimelinesMessageClient());
    }

    public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;

    public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> create) where T : Timeline =>
        _timelineFactories[timelineTypeName] = create;

    public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> create) where T : class =>
        _entityFactories.Add((timelineTypeName, typeof(T), create));

    public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.TypeName] = sourceType;

    public void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader) => DayViewLoaders[timelineTypeName] = loader;

    public void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<WizardModel<TimelineEditorWizardState>> create) =>
        AddTimelineViewModelFactories[timelineTypeName] = create;

    public void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher) => ActivityFetchers[timelineTypeName] = fetcher;

    public Timeline Create(string typeName, string genericTypeName) => _timelineFactories[typeName]();

    /// <summary>The entity that the timeline's plug-in registered for <typeparamref name="T"/>, else a plain one.</summary>
    public T Create<T>(Timeline timeline) where T : class, new() =>
        _entityFactories
            .Where(factory => factory.TimelineTypeName == timeline.TimelineType.TypeName && typeof(T).IsAssignableFrom(factory.EntityType))
            .Select(factory => (T)factory.Create())
            .FirstOrDefault() ?? new T();

    // The host's language tables are not here: each text reads as its key.
    private sealed class Translator : ITranslator
    {
        public string GetTranslation(string key) => Translation.Current[key];
    }

    private sealed class HostPE : IPE
    {
    }
}
