namespace App.ModelFit;

/// <summary>
/// Equality by value flags any change in length or write time.
/// </summary>
public readonly record struct FileEntry(string Name, long Length, long WrittenTicks);
