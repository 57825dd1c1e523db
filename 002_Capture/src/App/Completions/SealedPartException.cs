/*
 * An I/O exception that carries, besides its message, a reason string and a flag marking the part
 * as suspect, both read back through read-only properties.
 */
namespace App.Completions;

internal sealed class SealedPartException : IOException
{
    public const string GoneText = "gone";

    private readonly string reason;
    private readonly bool partSuspect;

    public SealedPartException(string message, string reason, bool partSuspect)
        : base(message)
    {
        this.reason = reason;
        this.partSuspect = partSuspect;
    }

    public string Reason => reason;

    public bool PartSuspect => partSuspect;
}
