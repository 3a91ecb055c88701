// Stand-in for the host application's settings (not the real host): named values, read through
// snapshots, with subscribers told of each change.
using System.ComponentModel;
using Finkit.ManicTime.Shared.Time;

namespace Finkit.ManicTime.Shared.AppSettings;

public static class AppSettingsKeys
{
    public const string JumpListSettings = nameof(JumpListSettings);
    public const string DayStartShiftStartTime = nameof(DayStartShiftStartTime);
}

public interface IGlobalAppSettingsSnapshot
{
    T Get<T>(string name);

    string DataDir();

    DayStartShift GetDayStartShift();
}

public class GlobalAppSettings(string dataDir)
{
    private readonly Dictionary<string, string> _values = new();
    private event Action<IGlobalAppSettingsSnapshot> Changed;

    /// <summary>The calendar settings: the day-start shift (the time of day at which a day starts).</summary>
    public CalendarSettings Calendar => new(GetSnapshot().Get<TimeSpan>(AppSettingsKeys.DayStartShiftStartTime));

    /// <summary>The stand-in keeps one set of settings: <paramref name="scope"/> and <paramref name="reload"/> change nothing.</summary>
    public IGlobalAppSettingsSnapshot GetSnapshot(object scope, bool reload) => GetSnapshot();

    public IGlobalAppSettingsSnapshot GetSnapshot()
    {
        lock (_values)
        {
            return new Snapshot(new Dictionary<string, string>(_values), dataDir);
        }
    }

    /// <summary>Changes a setting (as the host's settings window does) and tells the subscribers.</summary>
    public void Set(string name, string value)
    {
        lock (_values)
        {
            _values[name] = value;
        }
        Changed?.Invoke(GetSnapshot());
    }

    /// <summary>Calls <paramref name="onChanged"/> with a new snapshot after each change, until disposed.</summary>
    public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
    {
        Changed += onChanged;
        return new Subscription(() => Changed -= onChanged);
    }

    private sealed class Subscription(Action unsubscribe) : IDisposable
    {
        public void Dispose() => unsubscribe();
    }

    private sealed class Snapshot(Dictionary<string, string> values, string dataDir) : IGlobalAppSettingsSnapshot
    {
        public T Get<T>(string name) =>
            values.TryGetValue(name, out var value) ? (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value)! : default!;

        public string DataDir() => dataDir;

        public DayStartShift GetDayStartShift() => new(Get<TimeSpan>(AppSettingsKeys.DayStartShiftStartTime));
    }
}

public record CalendarSettings(TimeSpan DayStartShiftStartTime);
