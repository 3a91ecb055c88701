/*
 * A timeline whose three settings live in the base class's Properties dictionary under fixed
 * string keys, so they are kept with the timeline's other properties. Each setter writes under the
 * same key its getter reads back through GetPropertyValueOrDefault; the constructor passes every
 * argument straight to the base.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public int GroupColor
        {
            get => GetPropertyValueOrDefault<int>("GroupColor");
            set => Properties["GroupColor"] = value;
        }
        public string[] CalendarsToShow
        {
            get => GetPropertyValueOrDefault<string[]>("CalendarsToShow");
            set => Properties["CalendarsToShow"] = value;
        }
        public string TimelineKey
        {
            get => GetPropertyValueOrDefault<string>("TimelineKey");
            set => Properties["TimelineKey"] = value;
        }
        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
