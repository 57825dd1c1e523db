namespace EvteFen.Core.Models;

/// <summary>Versioned protocol for the AI worker helper mode.</summary>
public static class AiWorkerProtocol
{
    public const int Version = 1;
    /// <summary>
    /// Both switch and prefix are matched as exact strings.
    /// </summary>
    public const string CommandLineSwitch = "--ai-worker";
    /// <summary>
    /// The trailing space is part of the prefix, so a match without it fails.
    /// </summary>
    public const string EventPrefix = "@@CHAI ";
}
