/*
 * Reads appointments from a running or newly started Outlook through late-bound COM calls and
 * turns them into timeline activities and groups; it also lists the calendar folders a user can
 * choose from. GetEvents first builds one group per Outlook category. It then walks each requested
 * calendar, trimming every item to the from/to window and grouping it either by its first category
 * or by its subject. OutlookGroups holds the category groups plus exactly one per-calendar default
 * group, which is swapped as each calendar is processed. COM objects are released explicitly once
 * each item, folder or session is finished with.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Category groups built from Outlook, plus one default group that catches events whose first
    /// category matches nothing.
    /// </summary>
    public class OutlookGroups : List<Group>
    {
        /// <summary>
        /// Null until SetDefaultGroup is called; GetGroup throws while it is null.
        /// </summary>
        public Group DefaultGroup { get { return _defaultGroup; } }

        /// <summary>
        /// Replaces the previous default in the list rather than adding beside it, so with several
        /// calendars the list holds only the latest calendar's default next to the category groups.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            if (Contains(_defaultGroup))
            {
                Remove(_defaultGroup);
            }

            _defaultGroup = defaultGroup;
            Add(_defaultGroup);
        }


        /// <summary>
        /// Also stored as a list element, so SetDefaultGroup must remove the old one before
        /// assigning the new one.
        /// </summary>
        private Group _defaultGroup;

        /// <summary>
        /// Maps Outlook colour indices 0 to 25 to the packed value ColorHelper returns; any other
        /// index throws, which is why the caller skips -1 before calling.
        /// </summary>
        public static Int32 MapOutlookColorToColor(Int32 outlookColor)
        {
            switch (outlookColor)
            {
                case 0:
                    return ColorHelper.RgbValuesToColor(207, 186, 240);
                case 1:
                    return ColorHelper.RgbValuesToColor(253, 186, 188);
                case 2:
                    return ColorHelper.RgbValuesToColor(255, 216, 179);
                case 3:
                    return ColorHelper.RgbValuesToColor(255, 250, 178);
                case 4:
                    return ColorHelper.RgbValuesToColor(180, 240, 180);
                case 5:
                    return ColorHelper.RgbValuesToColor(179, 241, 252);
                case 6:
                    return ColorHelper.RgbValuesToColor(204, 228, 253);
                case 7:
                    return ColorHelper.RgbValuesToColor(205, 187, 240);
                case 8:
                    return ColorHelper.RgbValuesToColor(253, 184, 217);
                case 9:
                    return ColorHelper.RgbValuesToColor(240, 186, 217);
                case 10:
                    return ColorHelper.RgbValuesToColor(177, 215, 255);
                case 11:
                    return ColorHelper.RgbValuesToColor(177, 216, 227);
                case 12:
                    return ColorHelper.RgbValuesToColor(180, 240, 215);
                case 13:
                    return ColorHelper.RgbValuesToColor(200, 200, 200);
                case 14:
                    return ColorHelper.RgbValuesToColor(210, 210, 210);
                case 15:
                    return ColorHelper.RgbValuesToColor(224, 224, 224);
                case 16:
                    return ColorHelper.RgbValuesToColor(244, 221, 168);
                case 17:
                    return ColorHelper.RgbValuesToColor(240, 203, 177);
                case 18:
                    return ColorHelper.RgbValuesToColor(153, 204, 52);
                case 19:
                    return ColorHelper.RgbValuesToColor(254, 186, 0);
                case 20:
                    return ColorHelper.RgbValuesToColor(51, 153, 255);
                case 21:
                    return ColorHelper.RgbValuesToColor(153, 0, 0);
                case 22:
                    return ColorHelper.RgbValuesToColor(254, 100, 0);
                case 23:
                    return ColorHelper.RgbValuesToColor(30, 180, 161);
                case 24:
                    return ColorHelper.RgbValuesToColor(82, 13, 189);
                case 25:
                    return ColorHelper.RgbValuesToColor(205, 11, 95);
                default:
                    throw new ArgumentOutOfRangeException("outlookColor");
            }
        }
        
        /// <summary>
        /// Only the first category counts: "Work; Personal" yields "Work", matched by exact,
        /// case-sensitive DisplayName. A null or empty string, or a name with no matching group,
        /// falls back to DefaultGroup.
        /// </summary>
        public Group GetGroup(string categories)
        {
            if (DefaultGroup == null)
            {
                throw new Exception("Default group isn't set.");
            }

            if (String.IsNullOrEmpty(categories))
            {
                return DefaultGroup;
            }

            var primary = categories.Split(new []{';'}, StringSplitOptions.None).First().Trim();
            var group = this.FirstOrDefault(a => a.DisplayName == primary);
            
            if (group == null)
            {
                group = DefaultGroup;
            }
            
            return group;
        }
    }

    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Returns the non-all-day events clipped to [from, to], plus qualifying all-day events
        /// stretched over the whole window and marked inactive. Calendars with a null id use the
        /// session's default folder.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, Boolean useCategories, Func<Group> getNewGroup,
            Func<Activity> getNewActivity, DateTime from, DateTime to,
            TimeSpan dayStartShift)
        {
            object outlook = null;
            
            try
            {
                // Attaches to a running Outlook first; when the not-found error carries that code
                // in its message, it logs and tries once more. A COMException from either attempt
                // lands in the outer catch, which starts a new Outlook instance instead.
                try
                {
                    outlook = MarshalEx.GetActiveObject("Outlook.Application");
                }
                catch (System.IO.FileNotFoundException e) when (e.Message.Contains("0x800401E3"))
                {
                    ApplicationLog.WriteError(e);
                    outlook = MarshalEx.GetActiveObject("Outlook.Application");
                }
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                ApplicationLog.WriteError(e);
                outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
            }
            
            var mapiNamespace = outlook.GetType().InvokeMember("GetNamespace", BindingFlags.InvokeMethod, null, outlook,
                new object[] { "MAPI" });

            var activities = new List<Activity>();
            var outlookGroups = new OutlookGroups();

            // Outlook-side filter keeping items that overlap the window; the loop below checks
            // each item again on the DateTime values themselves.
            var outlookItemRestriction = "[Start] < '" + to.ToString("F") + "' And [End] > '" + from.ToString("F") + "'";

            Group group;

            // Failing to read categories is swallowed, so the import still runs; every event then
            // resolves to its calendar's default group.
            try
            {
                var groupsIEnumerable = (IEnumerable) mapiNamespace.GetType().InvokeMember("Categories", BindingFlags.GetProperty, null, mapiNamespace, null);

                foreach (dynamic category in groupsIEnumerable)
                {
                    group = getNewGroup();
                    var categoryColor = (Int32) category.GetType().InvokeMember("Color", BindingFlags.GetProperty, null, category, null);
                    if (categoryColor != -1) // -1: the category has no colour; its group keeps the default one
                        group.Color = OutlookGroups.MapOutlookColorToColor(categoryColor);
                    group.DisplayName = category.GetType()
                        .InvokeMember("Name", BindingFlags.GetProperty, null, category, null).ToString();
                    // Category name doubles as display name, display key and source id, so
                    // GetGroup can match on DisplayName.
                    group.SourceId = group.DisplayName;
                    group.DisplayKey = group.DisplayName;

                    outlookGroups.Add(group);
                }

                System.Runtime.InteropServices.Marshal.ReleaseComObject(groupsIEnumerable);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
            }

            foreach (var outlookCalendar in outlookCalendars)
            {
                // The group built next carries the calendar's own name and colour, and becomes the
                // fallback for this calendar's events.
                dynamic calendarFolder;

                if (outlookCalendar.OutlookCalendarId == null)
                {
                    calendarFolder = mapiNamespace.GetType()
                        .InvokeMember("GetDefaultFolder", BindingFlags.InvokeMethod, null, mapiNamespace, new object[] { 9 });
                }
                else
                {
                    calendarFolder = mapiNamespace.GetType().InvokeMember("GetFolderFromID", BindingFlags.InvokeMethod, null, mapiNamespace, new object[] { outlookCalendar.OutlookCalendarId });
                }

                dynamic calendarItems =
                    calendarFolder.GetType().InvokeMember("Items", BindingFlags.GetProperty, null, calendarFolder, null);

                var defaultGroup = getNewGroup();
                defaultGroup.Color = outlookCalendar.Color;
                defaultGroup.DisplayName = outlookCalendar.Name;
                defaultGroup.DisplayKey = defaultGroup.DisplayName;
                defaultGroup.SourceId = outlookCalendar.OutlookCalendarId;
                outlookGroups.SetDefaultGroup(defaultGroup);
                
                // Sorting by start and turning on IncludeRecurrences before Restrict makes Outlook
                // expand recurring series into separate occurrences.
                calendarItems.Sort("[Start]");
                calendarItems.IncludeRecurrences = true;
                dynamic restrictedItems = calendarItems.Restrict(outlookItemRestriction);
                dynamic currentEvent = restrictedItems.GetFirst();

                // Subject groups are rebuilt for each calendar, so the same subject in two
                // calendars gives two groups.
                var groups = new Dictionary<string, Group>();

                while (currentEvent != null)
                {
                    var startTime = (DateTime) currentEvent.GetType()
                        .InvokeMember("Start", BindingFlags.GetProperty, null, currentEvent, null);
                    var endTime = (DateTime) currentEvent.GetType()
                        .InvokeMember("End", BindingFlags.GetProperty, null, currentEvent, null);
                    var isAllDayEvent = (Boolean) currentEvent.GetType()
                        .InvokeMember("AllDayEvent", BindingFlags.GetProperty, null, currentEvent, null);

                    // The startTime < endTime check drops zero-length events, even when they fall
                    // inside the window.
                    var isWithinPeriod = !isAllDayEvent && startTime <= to && endTime >= from && startTime < endTime;

                    // Skips non-all-day events outside the window. An all-day event is kept only
                    // if its unshifted start is not later than the shifted start date of from.
                    // Each skipped item is released before moving on.
                    if (!isWithinPeriod && (!isAllDayEvent || startTime.FromUnshiftedDateTime() > from.AsStartDate(dayStartShift)))
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(currentEvent);
                        currentEvent = restrictedItems.GetNext();
                        continue;
                    }

                    var subject = currentEvent.GetType()
                        .InvokeMember("Subject", BindingFlags.GetProperty, null, currentEvent, null).ToString();

                    var body = currentEvent.GetType()
                        .InvokeMember("Body", BindingFlags.GetProperty, null, currentEvent, null).ToString();
                    var location = currentEvent.GetType()
                        .InvokeMember("Location", BindingFlags.GetProperty, null, currentEvent, null).ToString();
                    var entryId = currentEvent.GetType()
                        .InvokeMember("EntryID", BindingFlags.GetProperty, null, currentEvent, null).ToString();

                    var activity = getNewActivity();
                    activity.SourceId = entryId;
                    // Example: subject "Review", location "Room 4" gives "Review (Room 4)"; with
                    // an empty location, just "Review".
                    activity.DisplayName = subject +
                                           (String.IsNullOrEmpty(location) ? "" : " (" + location + ")");

                    var categories =
                        currentEvent.GetType()
                            .InvokeMember("Categories", BindingFlags.GetProperty, null, currentEvent, null).ToString();
                    if (useCategories)
                    {
                        activity.Group = outlookGroups.GetGroup(categories);
                    }
                    else
                    {
                        // Keys are lowercased, so "Standup" and "standup" share one group, named
                        // with the casing seen first.
                        if (!groups.ContainsKey(subject.ToLower()))
                        {
                            group = getNewGroup();
                            group.DisplayName = subject;
                            group.DisplayKey = group.DisplayName;
                            group.Color = RandomColorGenerator.GetRandomColor(subject);
                            group.SourceId = subject;
                            groups.Add(subject.ToLower(), group);
                        }

                        activity.Group = groups[subject.ToLower()];
                    }

                    // Example: an empty body with location "Room 4" gives "Location: Room 4"; when
                    // both are set, the description line comes first, then the location on a new
                    // line.
                    activity.TooltipDescription =
                        String.IsNullOrEmpty(body) && String.IsNullOrEmpty(location)
                            ? ""
                            : (String.IsNullOrEmpty(body)
                                ? "Location: " + location
                                : (String.IsNullOrEmpty(location)
                                    ? "Description: " + body
                                    : "Description: " + body + Environment.NewLine +
                                      "Location: " + location));

                    // DetailsDescription must be computed from the raw text before the next
                    // statement overwrites TooltipDescription with the formatted version.
                    activity.DetailsDescription =
                        activity.DisplayName.GetPluginDetailsDescription(activity.TooltipDescription);
                    activity.TooltipDescription =
                        activity.DisplayName.GetPluginTooltipDescription(activity.TooltipDescription);


                    // All-day events cover the whole requested window and are flagged inactive
                    // instead of keeping their own times.
                    if (isAllDayEvent)
                    {
                        activity.StartTime = from;
                        activity.EndTime = to;
                        activity.IsActive = false;
                    }
                    else
                    {
                        // Clips to the window. Example: from 09:00, to 17:00, event 08:00–10:00
                        // gives an activity running 09:00–10:00.
                        activity.StartTime = from > startTime ? from : startTime;
                        activity.EndTime = to < endTime ? to : endTime;
                    }

                    activities.Add(activity);


                    // Each item is released before GetNext fetches the following one.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(currentEvent);
                    currentEvent = restrictedItems.GetNext();
                }

                System.Runtime.InteropServices.Marshal.ReleaseComObject(restrictedItems);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(calendarItems);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(calendarFolder);
            }

            System.Runtime.InteropServices.Marshal.ReleaseComObject(mapiNamespace);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(outlook);

            return activities.ToArray();
        }

        /// <summary>
        /// Lists calendar folders with slash-joined path names and entry ids; it always creates an
        /// Outlook instance and throws InvalidOperationException when no ProgID is registered.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlook = null;
            dynamic mapiNamespace;
            dynamic folders;

            try
            {
                var type = Type.GetTypeFromProgID("Outlook.Application");
        
                if (type == null)
                    throw new InvalidOperationException("Microsoft Outlook not installed or COM not available.");

                outlook = Activator.CreateInstance(type);

                mapiNamespace = outlook.GetType()
                    .InvokeMember("GetNamespace", BindingFlags.InvokeMethod, null, outlook, new object[] {"MAPI"});
                folders = mapiNamespace.GetType()
                    .InvokeMember("Folders", BindingFlags.GetProperty, null, mapiNamespace, System.Array.Empty<object>());

                var list = new List<OutlookCalendarFolder>();

                // The recursion starts at level 0 with an empty prefix, so top-level folder names
                // begin every path.
                AddCalendarFolderChildren(list, "", folders, 0);
                
                System.Runtime.InteropServices.Marshal.ReleaseComObject(mapiNamespace);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(folders);

                return list;

            }
            finally
            {
                // Only the application object is released here, whether or not the walk succeeded.
                if (outlook != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(outlook);
                }
            }
        }

        /// <summary>
        /// Walks one folder collection, listing folders whose DefaultItemType is 1 and recursing as
        /// the condition further down allows. A folder that throws is logged and skipped, and the
        /// walk continues with the next sibling.
        /// </summary>
        private static void AddCalendarFolderChildren(List<OutlookCalendarFolder> list, String prefix, object folders, Int32 levels)
        {
            String name;

            dynamic currentFolder = folders.GetType().InvokeMember("GetFirst", BindingFlags.InvokeMethod, null, folders, null);
            while (currentFolder != null)
            {
                try
                {
                    var type = (Int32) currentFolder.GetType().InvokeMember("DefaultItemType", BindingFlags.GetProperty, null, currentFolder, System.Array.Empty<object>());
                    name = currentFolder.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, currentFolder, System.Array.Empty<object>());

                    if (type == 1)
                    {
                        var id = currentFolder.GetType().InvokeMember("EntryID", BindingFlags.GetProperty, null, currentFolder, System.Array.Empty<object>());

                        list.Add(new OutlookCalendarFolder()
                        {
                            Name = (String.IsNullOrEmpty(prefix) ? name : prefix + "/" + (name != null ? name : null)),
                            Id = id.ToString()
                        });
                    }
                    var subFolders = currentFolder.GetType().InvokeMember("Folders", BindingFlags.GetProperty, null, currentFolder, System.Array.Empty<object>());

                    // Folders at levels 0 and 1 are always descended; deeper down, only folders of
                    // type 1 are. Non-calendar branches are therefore searched at most three
                    // levels deep.
                    if (type == 1 || levels <= 1)
                    {
                        AddCalendarFolderChildren(list, (String.IsNullOrEmpty(prefix) ? name : prefix + "/" + (name != null ? name : null)), subFolders, levels + 1);
                    }

                    System.Runtime.InteropServices.Marshal.ReleaseComObject(subFolders);
                }
                catch (Exception error)
                {
                    ApplicationLog.WriteError(error);
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(currentFolder);
                    currentFolder = folders.GetType().InvokeMember("GetNext", BindingFlags.InvokeMethod, null, folders, null);
                }
            }
        }
    }
}
