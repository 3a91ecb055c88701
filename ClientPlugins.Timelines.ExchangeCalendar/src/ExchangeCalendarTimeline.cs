/*
 * Exposes an Exchange calendar timeline's settings as typed properties backed by the base
 * timeline's property bag. Each getter reads through GetPropertyValueOrDefault and each setter
 * writes into Properties under the same string key, so the two key strings in a pair must match
 * for a stored value to be read back.
 */
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarTimeline(
    TimelineType timelineType, 
    string typeName, 
    string genericTypeName, 
    Func<Timeline, string> getDefaultDisplayName) 
    : Timeline(timelineType, typeName, genericTypeName, getDefaultDisplayName)
{
    public int Color
    {
        get => GetPropertyValueOrDefault<int>("Color");
        set => Properties["Color"] = value;
    }

    public string AccessToken
    {
        get => GetPropertyValueOrDefault<string>("AccessToken");
        set => Properties["AccessToken"] = value;
    }

    /// <summary>
    /// Stored as an int array, while Office365Authentication keeps the serialized cache as a byte
    /// array.
    /// </summary>
    public int[]? SerializedTokenCache
    {
        get => GetPropertyValueOrDefault<int[]>("SerializedTokenCache");
        set => Properties["SerializedTokenCache"] = value;
    }

    /// <summary>
    /// Kept as a string rather than a date, so whoever reads it must parse it.
    /// </summary>
    public string? ValidUntilUtc
    {
        get => GetPropertyValueOrDefault<string?>("ValidUntilUtc");
        set => Properties["ValidUntilUtc"] = value;
    }

    /// <summary>
    /// Office365Authentication always reports this format as "MsalV3".
    /// </summary>
    public string? SerializedTokenCacheFormat
    {
        get => GetPropertyValueOrDefault<string>("SerializedTokenCacheFormat");
        set => Properties["SerializedTokenCacheFormat"] = value;
    }

    public string? ExchangeCalendarId
    {
        get => GetPropertyValueOrDefault<string>("ExchangeCalendarId");
        set => Properties["ExchangeCalendarId"] = value;
    }

    public string[]? SelectedCalendars
    {
        get => GetPropertyValueOrDefault<string[]>("SelectedCalendars");
        set => Properties["SelectedCalendars"] = value;
    }
}
