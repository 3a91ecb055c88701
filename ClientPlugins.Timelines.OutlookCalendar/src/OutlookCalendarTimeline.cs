/*
 * Adds typed accessors over the base timeline's Properties bag, stored under the keys
 * "OutlookCalendars" and "UseCategories". Each getter writes its default back into Properties when
 * the key is missing, so the bag then holds an explicit value.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarTimeline : Timeline
    {
        public List<OutlookCalendar> OutlookCalendars
        {
            get
            {
                var outlookCalendars = GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars");
                if (outlookCalendars == null)
                {
                    // The new list is stored through the setter before it is returned, so items
                    // added to the returned list stay in Properties.
                    outlookCalendars = OutlookCalendars = new List<OutlookCalendar>();
                }

                return outlookCalendars;
            }
            set => Properties["OutlookCalendars"] = value;
        }

        public bool UseCategories
        {
            get
            {
                var useCategories = GetPropertyValueOrDefault<bool?>("UseCategories");
                if (useCategories == null)
                {
                    // When no value is stored, categories default to true, and that true is
                    // written back.
                    return UseCategories = true;
                }

                return useCategories.Value;
            }
            set => Properties["UseCategories"] = value;
        }

        public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
