// Stand-in for the JumpList library's automatic-destinations reader. The real files are OLE
// compound documents; this reads a plain text file instead, one entry a line: the time the file
// was last used (ISO 8601), a tab, and the file's full path.
using System.Globalization;

namespace JumpList.Automatic;

public class AutomaticDestination
{
    public IReadOnlyList<DestListEntry> DestListEntries { get; }

    public AutomaticDestination(string path)
    {
        DestListEntries = File.ReadAllLines(path)
            .Where(line => line.Contains('\t'))
            .Select(line => line.Split('\t', 2))
            .Select(fields => new DestListEntry(fields[1].Trim(), DateTime.Parse(fields[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal)))
            .ToArray();
    }
}

public record DestListEntry(string Path, DateTime LastUsedUtc);
