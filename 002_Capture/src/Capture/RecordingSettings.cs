/*
 * Carries one immutable set of recording choices and derives from its source and camera flag
 * whether screen or any picture content is captured.
 */
using System.Collections.Generic;
using EvteFen.Desktop.Models;

namespace Capture;

public sealed record RecordingSettings(
    RecordingSource Source, string DisplayId, string WindowId, string WindowTitle,
    string WindowProgram, double AreaX, double AreaY, double AreaWidth, double AreaHeight,
    bool ShowCursor, int OutputHeight, int FrameRate, RecordingQuality Quality,
    RecordingEncoder Encoder, bool SystemSound, string SystemSoundDevice, string SystemSoundApp,
    bool Microphone, string MicrophoneDevice, bool Camera, string CameraDevice,
    int CameraHeight, bool ExcludeApp, IReadOnlyList<string> ExcludeWindowIds, double RollSeconds = 00, bool CameraCutOut =false, bool CameraBlurBehind=false, bool Live=false
)
{
    /// <summary>
    /// False for CameraOnly and any source other than these four.
    /// </summary>
    public bool HasScreen => this.Source is
        RecordingSource.Desktop or
        RecordingSource.Display or
        RecordingSource.Window or
        RecordingSource.Area;
    /// <summary>
    /// Not a constructor parameter; set it with an initializer or with-expression, otherwise it
    /// stays false.
    /// </summary>
    public bool DrawnPointer { init; get; }
    /// <summary>
    /// CameraOnly counts as picture even with Camera false.
    /// </summary>
    public bool HasPicture => HasScreen || Camera || this.Source is RecordingSource.CameraOnly;
}
