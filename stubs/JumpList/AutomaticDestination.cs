// Stand-in for the JumpList library's automatic destinations (namespace JumpList.Automatic), which no
// package registry serves. A real jump list (*.automaticDestinations-ms) is a compound file with a DestList
// stream and shell links; this stand-in reads the same entries (path and time) from a plain text file:
//
//     one entry a line: <last modified, ISO 8601 date and time> <tab> <full path of the file>
//     2026-01-05T09:30:00Z	/home/me/Documents/Report.txt
//
// UTF-8; empty lines are skipped; any other line that does not read so is a FormatException.
using System.Globalization;
using System.Text;

namespace JumpList.Automatic;

public class AutomaticDestination
{
    public AutomaticDestination(byte[] rawBytes, string sourceFile)
    {
        DestListEntries = Encoding.UTF8.GetString(rawBytes).TrimStart('\uFEFF')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split('\t', 2))
            .Select(columns => columns.Length == 2
                ? new DestListEntry(columns[1], DateTimeOffset.Parse(columns[0], CultureInfo.InvariantCulture))
                : throw new FormatException($"{sourceFile}: not a jump list entry: {columns[0]}"))
            .ToList();
    }

    public List<DestListEntry> DestListEntries { get; }
}

public record DestListEntry(string Path, DateTimeOffset LastModified);
