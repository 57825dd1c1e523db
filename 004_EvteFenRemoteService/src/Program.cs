using System.Globalization;

namespace EvteFen.RemoteService;

internal static class Program
{
    /// <summary>The name the service is installed under.</summary>
    public const string ServiceName = "EvteFenRemoteAccess";

    /// <summary>This build's version, which an update must exceed.</summary>
    public static string Version { get; } = typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    /// <summary>
    /// Run by the service control manager. <c>--restart-service &lt;pid&gt;</c> is the restarter an update
    /// starts: it waits for that process to end and brings the new service up.
    /// </summary>
    public static int Main(string[] args)
    {
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("EvteFen.RemoteService runs as a Windows service; it does nothing on this system.");
            return 1;
        }

        if (args is ["--restart-service", var pid])
        {
            return uint.TryParse(pid, NumberStyles.None, CultureInfo.InvariantCulture, out var oldPid) ? ServiceUpdate.Restart(oldPid) : 2;
        }

        ServiceUpdate.CleanUpAfterUpdate();
        return ServiceHost.Run() ? 0 : 1;
    }
}
