using App.Layout;

namespace EvteFen.Desktop.Models;

/// <summary>What a recording captures.</summary>
public enum RecordingSource
{
    Desktop,
    Display,
    Window,
    Area,
    CameraOnly,
}

/// <summary>How much the encoder may spend on a recording's picture.</summary>
public enum RecordingQuality
{
    Standard,
    High,
    Lossless,
}

/// <summary>Which encoder records the picture.</summary>
public enum RecordingEncoder
{
    Automatic,
    Software,
    Hardware,
}

/// <summary>A display of the remote computer that a remote session shows.</summary>
public sealed record RemoteDisplay(string Id, string Name);

/// <summary>A slideshow to render: the clip sequence that lays it out.</summary>
public sealed record SequenceRenderRequest(ClipSequence Layout);
