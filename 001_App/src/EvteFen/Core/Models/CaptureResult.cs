/*
 * Holds the outcome of one executable run: success flag, exit code, command line and an optional
 * error message.
 */
namespace EvteFen.Core.Models;

public sealed record CaptureResult(
    bool Succeeded,
    int ExitCode,
    string ExecutablePath,
    string[] Arguments,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Joins the path and arguments with single spaces and adds no quoting; path p with arguments
    /// -x and y gives "p -x y".
    /// </summary>
    public string CommandPreview => ExecutablePath + " " + string.Join(' ', Arguments);
}
