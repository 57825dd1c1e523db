using System.Runtime.InteropServices;

namespace EvteFen.RemoteService;

/// <summary>
/// The service control-manager side: registers the control entry point, reports status changes and
/// turns a stop request into a clean listener shutdown with an exit code the manager does not treat
/// as a failure.
/// </summary>
internal static partial class ServiceHost
{
    private const uint SERVICE_CONTROL_STOP = 1;
    private const uint SERVICE_CONTROL_INTERROGATE = 4;
    private const uint SERVICE_CONTROL_SHUTDOWN = 5;
    private const uint ERROR_CALL_NOT_IMPLEMENTED = 120;
    private const uint SERVICE_WIN32_OWN_PROCESS = 16;
    private const uint SERVICE_STOPPED = 1;
    private const uint SERVICE_STOP_PENDING = 3;
    private const uint SERVICE_RUNNING = 4;
    private const uint SERVICE_ACCEPT_STOP = 1;
    private const uint SERVICE_ACCEPT_SHUTDOWN = 4;

    private static nint _status;
    private static SecureServer? _server;
    private static int _stopping;
    private static volatile bool _exitAfterStop;
    private static int _checkPoint;

    /// <summary>The control handler registered with the service control manager.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    private static uint Control(uint control, uint eventType, nint eventData, nint context)
    {
        switch (control)
        {
            case SERVICE_CONTROL_STOP:
            case SERVICE_CONTROL_SHUTDOWN:
                BeginStop();
                return 0;
            case SERVICE_CONTROL_INTERROGATE:
                return 0;
            default:
                return ERROR_CALL_NOT_IMPLEMENTED;
        }
    }

    /// <summary>Stops the service and then ends the process, used after an update has been installed.</summary>
    public static void RequestStop()
    {
        // Set before the stop begins, so the stop thread sees it and ends the process once the
        // stopped status is reported.
        _exitAfterStop = true;
        BeginStop();
    }

    /// <summary>Runs only once, however often a stop is requested.</summary>
    private static void BeginStop()
    {
        // A stop and a shutdown control, or a control and an update restart, can arrive together;
        // only the first caller reports stop-pending and starts the stop thread.
        if (Interlocked.Exchange(ref _stopping, 1) != 0)
        {
            return;
        }

        Report(SERVICE_STOP_PENDING, waitHint: 5000);
        // The stop runs on its own thread so the control handler returns at once to the manager
        // instead of blocking while the listener shuts down.
        new Thread(Stop) { IsBackground = true, Name = "Service stop" }.Start();
    }

    private static void Stop()
    {
        try
        {
            _server?.Dispose();
            Log.Write("Service stopped.");
        }
        catch (Exception failure)
        {
            Log.Write("The service stopped with an error.", failure.GetType().Name);
        }

        // Reported even when disposing failed, so the manager never waits on a stop-pending
        // status.
        Report(SERVICE_STOPPED, 0);

        if (_exitAfterStop)
        {
            // Give the stopped status a moment to reach the manager, then leave with a clean exit code.
            Thread.Sleep(200);
            Environment.Exit(0);
        }
    }

    private static void Report(uint state, uint waitHint, uint exitCode = 0)
    {
        // Without a registered status handle there is no manager to report to, so reports are
        // skipped.
        if (_status == 0) return;

        var status = new Native.ServiceStatus
        {
            ServiceType = SERVICE_WIN32_OWN_PROCESS,
            CurrentState = state,
            ControlsAccepted = state == SERVICE_RUNNING ? SERVICE_ACCEPT_STOP | SERVICE_ACCEPT_SHUTDOWN : 0,
            Win32ExitCode = exitCode,
            CheckPoint = state is SERVICE_RUNNING or SERVICE_STOPPED ? 0 : (uint)Interlocked.Increment(ref _checkPoint),
            WaitHint = waitHint,
        };
        Native.SetServiceStatus(_status, ref status);
    }
}
