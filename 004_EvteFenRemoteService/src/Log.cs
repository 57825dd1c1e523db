using System.Text;

namespace EvteFen.RemoteService;

/// <summary>The service's log: one line each in EvteFen.RemoteService.log beside it.</summary>
internal static class Log
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(AppContext.BaseDirectory, "EvteFen.RemoteService.log");

    public static void Write(string message, string? detail = null) => Append(FilePath, message, detail);

    /// <summary>Writes one tab-separated line: the time, the message and the detail, with line breaks turned into spaces.</summary>
    internal static void Append(string path, string message, string? detail)
    {
        var line = DateTimeOffset.Now.ToString("o") + "\t" + message + "\t" + (detail ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
        lock (Gate)
        {
            try
            {
                File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Logging never stops the service.
            }
        }
    }
}

/// <summary>The log of refused input, kept apart from the service log: EvteFen.RemoteService.input.log beside it.</summary>
internal sealed class InputLog
{
    public static string FilePath => Path.Combine(AppContext.BaseDirectory, "EvteFen.RemoteService.input.log");

    public void Refused(string reason, string detail) => Log.Append(FilePath, "Input refused: " + reason, detail);
}
