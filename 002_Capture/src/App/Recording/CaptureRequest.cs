/*
 * Carries the inputs, source names, time offset and flags for one capture.
 */
using System.Collections.Generic;

namespace App.Recording;

internal sealed record CaptureRequest(IReadOnlyList<MediaFileSpec> Inputs, string Screen, string Camera, string System, string Microphone, double TimeOffset, bool CopyTimes, bool CameraKeyed);
