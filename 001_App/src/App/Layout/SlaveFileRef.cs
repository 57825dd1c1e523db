namespace App.Layout
{
    /// <summary>One extra source file of a recording, with its priority.</summary>
    public readonly record struct SlaveFileRef(string FileName, uint SlavePriority);
}
