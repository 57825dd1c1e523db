using System.Runtime.CompilerServices;
using App.Strings;

namespace App.ModelFit;

public sealed class FileFilter
{
    private static readonly string[] ExcludedSuffixes =
    [
        StringTable.StringEntry19(), StringTable.StringEntry20(), StringTable.StringEntry21(), StringTable.StringEntry22(),
        StringTable.StringEntry23(), StringTable.StringEntry24(), StringTable.StringEntry25(),
    ];

    private readonly HashSet<string> seen;
    private Dictionary<string, FileEntry> lastSnapshot = new(StringComparer.Ordinal);

    public FileFilter(IEnumerable<string>? seen = null)
    {
        this.seen = new HashSet<string>(seen ?? Array.Empty<string>(), StringComparer.Ordinal);
    }

    public IReadOnlyCollection<string> Seen => seen;

    public static string KeyOf(FileEntry entry)
    {
        // Invariant formatting keeps keys the same across cultures, and a rewritten file gets a
        // new key.
        return FormattableString.Invariant(FormattableStringFactory.Create(StringTable.StringEntry17(), entry.Name, entry.Length, entry.WrittenTicks));
    }

    public static bool IsExcluded(string name)
    {
        return name.StartsWith('.')
            || name.StartsWith(StringTable.StringEntry18(), StringComparison.Ordinal)
            || ExcludedSuffixes.Any(suffix => name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Loaded entries count as both handled and the previous scan.
    /// </summary>
    public void Load(IEnumerable<FileEntry> entries)
    {
        foreach (var entry in entries) {
            seen.Add(KeyOf(entry));
        }
        lastSnapshot = entries.ToDictionary(entry => entry.Name, StringComparer.Ordinal);
    }

    /// <summary>
    /// Selection does not mark entries, so call MarkSeen or they come back on the next unchanged
    /// scan.
    /// </summary>
    public IReadOnlyList<FileEntry> SelectNew(IReadOnlyList<FileEntry> current, Func<string, bool> isReady)
    {
        var selected = current
            .Where(entry => entry.Length > 0
                && !IsExcluded(entry.Name)
                && !seen.Contains(KeyOf(entry))
                && lastSnapshot.TryGetValue(entry.Name, out var previous)
                && previous == entry
                && isReady(entry.Name))
            .OrderBy(entry => entry.WrittenTicks)
            .ThenBy(entry => entry.Name, StringComparer.Ordinal)
            .ToList();
        // Every scan replaces the snapshot, whether or not an entry was picked, and duplicate
        // names make ToDictionary throw.
        lastSnapshot = current.ToDictionary(entry => entry.Name, StringComparer.Ordinal);
        return selected;
    }

    public void MarkSeen(FileEntry entry)
    {
        seen.Add(KeyOf(entry));
    }
}
