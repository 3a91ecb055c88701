using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Statuses;
using Finkit.ManicTime.Client.Plugins;
using System.Windows;
using Finkit.ManicTime.Client.Plugins.RuleActions;
using Finkit.ManicTime.Common.Components;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Api.Client.Requests.Rules;
using ManicTime.Api.Client.Resources.Rules;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins.Wizards;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarFolder
    {
        public string? Name { get; set; }
        public string? Id { get; set; }
    }
}
