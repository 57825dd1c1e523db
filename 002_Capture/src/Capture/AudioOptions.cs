namespace Capture;

/// <summary>Which audio sources are captured and from which devices.</summary>
public sealed record AudioOptions(
    bool System,
    string SystemDevice,
    string SystemApp,
    bool Microphone,
    string MicrophoneDevice,
    bool Listen = false);
