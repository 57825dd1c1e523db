/*
 * Declares two contracts: resolving an executable name, optionally from an explicit path, to a
 * path, and running an async capture with optional cancellation and progress reporting.
 */
using EvteFen.Core.Models;

namespace EvteFen.Core.Abstractions;

public interface IExternalToolLocator
{
    bool TryResolve(string executableName, string? explicitPath, out string? executablePath);
}

public interface IStreamCaptureService
{
    Task<CaptureResult> CaptureAsync(
        CaptureRequest request,
        CancellationToken cancellationToken = default,
        IProgress<CaptureProgress>? progress = null);
}
