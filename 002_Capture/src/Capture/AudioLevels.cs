namespace Capture;

/// <summary>Current RMS and peak levels of the system sound and the microphone.</summary>
public readonly record struct AudioLevels(
    double SystemRms,
    double SystemPeak,
    double MicrophoneRms,
    double MicrophonePeak);
