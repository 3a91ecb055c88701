// Stand-in for the host application's timeline SDK (not the real host): timelines, their types, source
// types, activities, groups and the registries that plug-ins register them with.
using System.Collections.Concurrent;
using System.Text.Json;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType(PluginSpec spec, string typeName, Func<string> getName)
    {
        public PluginSpec Spec => spec;
        public string TypeName => typeName;
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances)
        {
            AllowMultipleInstances = allowMultipleInstances;
            return this;
        }

        public string GetDefaultDisplayName() => getName();
    }

    /// <summary>A timeline: its settings are named properties, given to its loaders as JSON.</summary>
    public class Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
    {
        private string displayName;

        public TimelineType TimelineType => timelineType;
        public string TypeName => genericTypeName;
        public string SourceTypeName { get; set; } = typeName;
        public string SourceAddress { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public long Timestamp { get; set; }
        public IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();

        public string DisplayName
        {
            get => displayName ?? getDefaultDisplayName(this);
            set => displayName = value;
        }

        /// <summary>The property as <typeparamref name="T"/>; a value read from JSON is converted.</summary>
        public T GetPropertyValueOrDefault<T>(string name) =>
            !Properties.TryGetValue(name, out var value) || value == null ? default
            : value is T typed ? typed
            : JsonSerializer.SerializeToElement(value).Deserialize<T>();

        public string GetConfigString() => JsonSerializer.Serialize(Properties);
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);

        void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> create) where T : Timeline;

        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> create) where T : class;
    }

    /// <summary>Creates a timeline's activities and groups, as its plug-in registered them.</summary>
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class, new();
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    public class SourceType(string typeName, Func<string> getName, int order)
    {
        public string TypeName => typeName;
        public int Order => order;
        public string Name => getName();
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);

        void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader);

        void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<WizardModel<TimelineEditorWizardState>> create);

        void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher);
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public string SourceId { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    using Finkit.ManicTime.Plugins.Groups;

    public class Activity
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public TimeSpan? OriginalTimezoneOffset { get; set; }
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string Title { get; set; }
        public string Topic { get; set; }
        public string TaskName { get; set; }
        public int? TaskColor { get; set; }
        public string[] TagSet { get; set; }
        public long ContextId { get; set; }
        public bool BoolProperty1 { get; set; }
        public bool IsActive { get; set; } = true;
        public Group Group { get; set; }
        public string TooltipDescription { get; set; }
        public string DetailsDescription { get; set; }
    }

    /// <summary>An activity that belongs to one group.</summary>
    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
    {
        public Activity[] Activities => activities;
        public Folder[] Folders => folders;
        public object Timestamp => timestamp;
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    /// <summary>How a query treats what it does not name.</summary>
    public enum DefaultNodeBehavior
    {
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    /// <summary>Gives a timeline's activities of the days from <c>startDate</c> to <c>endDate</c> (day numbers: <see cref="DateOnly.DayNumber"/>).</summary>
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    public interface IPE
    {
    }
}

namespace Finkit.ManicTime.Common.Exceptions
{
    /// <summary>An error that the user is told of as it is.</summary>
    public class UserException(string message) : Exception(message)
    {
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves timelines to the host's timeline store (the stand-in keeps them in memory: saving stamps them).</summary>
    public class TimelinesMessageClient
    {
        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = DateTime.UtcNow.Ticks;
            return Task.FromResult(timeline);
        }
    }
}
