namespace ResourceRoot
{
    // The same hidden table as App.Strings.StringTable, reached under another name.
    internal class StringTable : App.Strings.StringTable { }
}
