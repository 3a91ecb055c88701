using System.Windows.Media;

namespace ManicTime.Office365Calendar;

public static class Office365DefaultCalendarColor
{
    /// <summary>The colour (ARGB) of a calendar that has none of its own.</summary>
    public static int Get() => unchecked((int)0xFFBED2FF);
}

public static class ClientColorHelper
{
    public static Color FromArgb(int argb) =>
        Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
}
