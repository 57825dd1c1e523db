namespace EvteFen.Desktop.Models;

/// <summary>What the computer does when the download queue is done.</summary>
public enum AfterQueueAction
{
    Sleep,
    Shutdown,
    Hibernate,
}

/// <summary>The shape of the camera picture in a stream or recording.</summary>
public enum RecordingCameraShape
{
    Rectangle,
    RoundedRectangle,
    Circle,
}
