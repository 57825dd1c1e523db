namespace ClockSkew;

/// <summary>
/// 更新結果
/// </summary>
public sealed record InstallResult(
    bool Succeeded,
    string Message,
    string? FilePath,
    bool InstallerStarted,
    string? ProgressDirectory = null,
    bool DiskFull = false);
