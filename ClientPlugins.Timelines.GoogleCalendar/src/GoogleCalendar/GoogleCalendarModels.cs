using System.ComponentModel;

namespace ManicTime.GoogleCalendar;

/// <summary>A calendar of the account in the wizard's list: checked when the timeline shows it.</summary>
public class GoogleCalendarListItem : INotifyPropertyChanged
{
    private bool _isChecked;

    public event PropertyChangedEventHandler PropertyChanged;

    public string Id { get; set; }
    public string Name { get; set; }

    /// <summary>The calendar's colour as "#rrggbb".</summary>
    public string Color { get; set; }

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            _isChecked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }
}

/// <summary>A calendar (its colour as the host's int colour) with its events.</summary>
public class GoogleCalendarEvents
{
    public string Id { get; set; }
    public string Title { get; set; }
    public int Color { get; set; }
    public GoogleCalendarEvent[] CalendarEvents { get; set; }
}

public class GoogleCalendarEvent
{
    public string Id { get; set; }
    public string Summary { get; set; }
    public string Location { get; set; }
    public string Description { get; set; }
    public bool IsAllDay { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
}
