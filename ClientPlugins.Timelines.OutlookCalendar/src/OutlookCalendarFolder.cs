/*
 * A calendar folder as the wizard lists it: its display name and id, both nullable. The wizard
 * copies them into the timeline's calendar entries and matches Id against the OutlookCalendarId of
 * calendars already shown.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Client.Plugins;
using System.Windows;
using Finkit.ManicTime.Shared.AppSettings;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarFolder
    {
        public string? Name { get; set; }
        public string? Id { get; set; }
    }
}
