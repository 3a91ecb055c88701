/*
 * Turns calendar items for a requested time range into ManicTime activities, read either from a
 * legacy Exchange web service or from Office 365. GetEvents picks the source from what the
 * timeline holds and fetches items for a window widened by one day on each side. It then hands the
 * items to one of two GetActivities overloads. These drop items outside the range, build display
 * names and attach each activity to a group. The Office 365 overload makes one group per calendar,
 * while the legacy overload puts every activity in a single fixed group.
 */
using Exchange365WS;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;
using ClientPlugins.Timelines.ExchangeCalendar;
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared.DayStartShifting;
using Microsoft.Identity.Client;
using System.Collections.Concurrent;
using ManicTime.Office365Calendar.Models;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Shared;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        
        public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalenderService, Func<string,string> decryptPassword,TimeSpan dayStartShift)
        {
            

            // Both properties must be present for the legacy path, and when they are, any access
            // token on the timeline is ignored.
            if (timeline.Properties.TryGetValue("ExchangePostData", out object exchangePostData) && timeline.Properties.TryGetValue("ExchangeUrl", out var exchangeUrl))
            {
                // The stored post data passes through decryptPassword before the request, and the
                // window grows by a day each way, so a view from one midnight to the next asks for
                // three days of items.
                var calendarItems = global::ClientPlugins.Timelines.ExchangeCalendar.LegacyApi.ExchangeCalendarService.GetCalendarItems((string)exchangeUrl, decryptPassword((string)exchangePostData), from.AddDays(-1), to.AddDays(1));
                return GetActivities(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to, dayStartShift);
            }
            else if (timeline.AccessToken != null)
            {
                // Blocks until the async sequence of selected calendars is fully read; the mailbox
                // time zone setting is then fetched separately so item times can be converted.
                var calendarsWithItems = office365CalenderService.GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline).ToArrayAsync().Result;

                var timezone = office365CalenderService.GetTimezoneSetting(timeline).Result;
                // When no calendars are selected, the last argument sends every activity to the
                // default group instead of per-calendar groups.
                return GetActivities(getNewActivity, getNewGroup, calendarsWithItems, from, to, dayStartShift, timezone, timeline.SelectedCalendars.IsNullOrEmpty());
            }

            // Reached when the timeline has neither both legacy connection properties nor an
            // access token.
            throw new Exception("Unknown timeline type");



        }

        private static Activity[] GetActivities(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarWithItems[] calendarWithItems, DateTime from, DateTime to, TimeSpan dayStartShift, Office365TimeZone timezoneSetting, bool getDefaultCalendar)
        {
            // FindSystemTimeZoneById throws if the mailbox time zone id is unknown to the system,
            // which aborts the whole fetch.
            var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timezoneSetting.TimeZone);
            var activities = new List<Activity>();

            for (int i = 0; i < calendarWithItems.Length; i++)
            {
                var calendarSet = calendarWithItems[i];

                // A fresh group is made for each calendar. SetCalendarData uses the calendar name
                // as SourceId, so two calendars with the same name get the same SourceId.
                var group = getDefaultCalendar ? getNewGroup.Invoke().GetDeaultGroup() : getNewGroup.Invoke().SetCalendarData(calendarSet.CalendarData.Name, calendarSet.CalendarData.Color);
                var calendarItems = calendarSet.Items;

                for (int j = 0; j < calendarItems.Length; j++)
                {
                    var calendarItem = calendarItems[j];

                    if (calendarItem.IsAllDay)
                    {
                        // An all-day item is kept only when its start equals the day-start-shifted
                        // from value, so it shows only on the day that begins at its start.
                        if (from.GetShiftedTime(dayStartShift) != calendarItem.Start.DateTime)
                        {
                            continue;
                        }
                    }
                    
                    // For a timed item a null result from GetTimes causes it to be skipped; for an
                    // all-day item the result is never read.
                    var times = CalendarItemService.GetTimes(calendarItem, timeZoneInfo, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));
                    
                    if (!calendarItem.IsAllDay)
                    {
                        if (times == null)
                        {
                            continue;
                        }
                    }
                    
                    
                    var newActivity = getNewActivity.Invoke();
                    newActivity.SourceId = calendarItem.Id;
                    var subject = calendarItem.Subject;
                    // Builds "Subject (Location) [Cat1, Cat2]", leaving out empty parts, e.g.
                    // subject Standup, location Room 1 and categories Blue, Red give "Standup
                    // (Room 1) [Blue, Red]".
                    newActivity.DisplayName = $"{subject}{(string.IsNullOrEmpty(calendarItem.Location?.DisplayName)?"":$" ({calendarItem.Location.DisplayName})")}{(calendarItem.Categories == null || calendarItem.Categories.Count <= 0 ? "" : $" [{string.Join(", ", calendarItem.Categories)}]")}";
                    if (calendarItem.IsAllDay)
                    {
                        // All-day activities cover the whole requested range rather than their own
                        // times, and are marked inactive.
                        newActivity.StartTime = from;
                        newActivity.EndTime = to;
                        newActivity.IsActive = false;

                    }
                    else
                    {
                        newActivity.StartTime=times.StartTime;
                        newActivity.EndTime=times.EndTime;
                    }
                    newActivity.Group = group;
                    // Tooltip and details are built from the full display name, with the bare
                    // subject passed alongside.
                    newActivity.TooltipDescription = newActivity.DisplayName.GetPluginTooltipDescription(subject);
                    newActivity.DetailsDescription = newActivity.DisplayName.GetPluginDetailsDescription(subject);
                    
                    activities.Add(newActivity);
                }
            }

            return activities.ToArray();
        }

        /// <summary>
        /// Uses the fixed ManicTime/ExchangeCalendar string as both display name and SourceId, with
        /// color RGB 190, 210, 255.
        /// </summary>
        private static Group GetDeaultGroup(this Group group)
        {
            group.DisplayName = "ManicTime/ExchangeCalendar";
            group.SourceId = "ManicTime/ExchangeCalendar";
            group.DisplayKey = group.DisplayName;
            group.Color = ColorHelper.RgbValuesToColor(190, 210, 255);

            return group;
        }
        
        private static Group SetCalendarData(this Group group,string name,string color)
        {
            group.DisplayName = name;
            group.SourceId = name;
            group.DisplayKey = group.DisplayName;
            // Calendars without a color fall back to the same RGB 190, 210, 255 as the default
            // group.
            group.Color = color != null ? ColorHelper.ToRgb(color) : ColorHelper.RgbValuesToColor(190, 210, 255);
            return group;
        }



        /// <summary>
        /// Legacy counterpart: all items share one group set up like GetDeaultGroup, and the range
        /// check and clipping are done here rather than by CalendarItemService.
        /// </summary>
        private static Activity[] GetActivities(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] exchangeCalendarActivityResults, DateTime from, DateTime to,TimeSpan dayStartShift)
        {
            
            var group = getNewGroup.Invoke();
            group.SourceId = "ManicTime/ExchangeCalendar";
            group.DisplayName = "ManicTime/ExchangeCalendar";
            group.DisplayKey = group.DisplayName;
            group.Color = ColorHelper.RgbValuesToColor(190, 210, 255);
            var activities = new List<Activity>();

            for (int i = 0; i < exchangeCalendarActivityResults.Length; i++)
            {
                var exchangeActivity = exchangeCalendarActivityResults[i];
                
                if (exchangeActivity.IsAllDayEvent)
                {
                    
                    // Compares against the shifted from, while the timed-item check below uses the
                    // unshifted from and to.
                    if (from.GetShiftedTime(dayStartShift)  != exchangeActivity.Start.ToClockLocalTime())
                    {
                        continue;
                    }
                }
                else if (exchangeActivity.End.ToClockLocalTime() <= from || exchangeActivity.Start.ToClockLocalTime() >= to)
                {
                    // Timed items are dropped unless they overlap the range, and touching a bound
                    // does not count: an item ending exactly at from is skipped.
                    continue;
                }
                
                var newActivity = getNewActivity.Invoke();
                newActivity.SourceId = exchangeActivity.ItemId.Id;
                
                newActivity.DisplayName = $"{exchangeActivity.Subject}{(string.IsNullOrEmpty(exchangeActivity.Location) ? "" : $" ({exchangeActivity.Location})")}{(exchangeActivity.Categories == null || exchangeActivity.Categories.Length == 0 ? "" : $" [{String.Join(", ", exchangeActivity.Categories)}]")}";
                var itemSubject = exchangeActivity.Subject;
                if (exchangeActivity.IsAllDayEvent)
                {
                    newActivity.StartTime = from;
                    newActivity.EndTime = to;
                    newActivity.IsActive = false;
                    
                }
                else
                {
                    // Times are clipped to the range, e.g. an item from 07:00 to 10:00 in a view
                    // running 08:00 to 09:00 gets StartTime 08:00 and EndTime 09:00.
                    newActivity.StartTime = exchangeActivity.Start.ToClockLocalTime() < from ? from : exchangeActivity.Start.ToClockLocalTime();
                    newActivity.EndTime = exchangeActivity.End.ToClockLocalTime() > to ? to : exchangeActivity.End.ToClockLocalTime();
                    
                }
                
                newActivity.Group = group;
                newActivity.TooltipDescription = newActivity.DisplayName.GetPluginTooltipDescription(itemSubject);
                newActivity.DetailsDescription = newActivity.DisplayName.GetPluginDetailsDescription(itemSubject);
                activities.Add(newActivity);
                
            }

            return activities.ToArray();
        }
    }
}
