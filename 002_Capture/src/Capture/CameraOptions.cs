namespace Capture;

/// <summary>Options for the camera overlay of a recording.</summary>
public sealed record CameraOptions(
    RecordingSettings Source,
    string CameraId,
    int MaxEdge = 960,
    double Fps = 30d,
    bool CameraCutOut = false,
    bool CameraBlurBehind = false);
