using System.Runtime.InteropServices;

namespace EvteFen.RemoteService;

internal static unsafe partial class ServiceHost
{
    /// <summary>Hands the process to the service control manager until the service has stopped; false when not started as a service.</summary>
    public static bool Run()
    {
        var name = Marshal.StringToHGlobalUni(Program.ServiceName);
        try
        {
            // The table ends with an empty entry.
            var table = stackalloc Native.ServiceTableEntry[2];
            table[0] = new Native.ServiceTableEntry { ServiceName = name, ServiceProc = (nint)(delegate* unmanaged[Stdcall]<uint, nint, void>)&ServiceMain };
            table[1] = default;
            return Native.StartServiceCtrlDispatcherW(table);
        }
        finally
        {
            Marshal.FreeHGlobal(name);
        }
    }

    /// <summary>The service's main: registers <see cref="Control"/>, starts the secure pipe and reports running.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    private static void ServiceMain(uint argc, nint argv)
    {
        _status = Native.RegisterServiceCtrlHandlerExW(Program.ServiceName, (nint)(delegate* unmanaged[Stdcall]<uint, uint, nint, nint, uint>)&Control, 0);
        if (_status == 0)
        {
            Log.Write("The service could not register its control handler.", "error=" + Marshal.GetLastPInvokeError());
            return;
        }

        try
        {
            _server = new SecureServer();
            _server.Start();
            Report(SERVICE_RUNNING, 0);
            Log.Write("Service started.", "version=" + Program.Version);
        }
        catch (Exception failure)
        {
            Log.Write("The service could not start.", failure.GetType().Name + ": " + failure.Message);
            Report(SERVICE_STOPPED, 0, exitCode: 1064); // ERROR_EXCEPTION_IN_SERVICE
        }
    }
}
