using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace EvteFen.RemoteService;

/// <summary>The Windows calls of the service, and small wrappers over them.</summary>
internal static unsafe class Native
{
    [StructLayout(LayoutKind.Sequential)]
    public struct ServiceStatus
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ServiceTableEntry
    {
        public nint ServiceName;
        public nint ServiceProc;
    }

    [DllImport("kernel32.dll")]
    public static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    [DllImport("sas.dll")]
    public static extern void SendSAS(int asUser);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool SetServiceStatus(nint handle, ref ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool StartServiceCtrlDispatcherW(ServiceTableEntry* table);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern nint RegisterServiceCtrlHandlerExW(string serviceName, nint handler, nint context);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern nint OpenSCManagerW(string? machineName, string? databaseName, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern nint OpenServiceW(nint manager, string serviceName, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool StartServiceW(nint service, uint argumentCount, nint arguments);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool QueryServiceStatus(nint service, out ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool ControlService(nint service, uint control, out ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool CloseServiceHandle(nint handle);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSQueryUserToken(uint sessionId, out nint token);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(nint server, uint sessionId, int infoClass, out nint buffer, out uint bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(nint handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(nint process, uint flags, char* name, ref uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(nint pipe, out uint processId);

    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const uint TOKEN_QUERY = 0x0008;
    private const int WTSSessionInfoEx = 25;
    private const int WTS_SESSIONSTATE_LOCK = 0;

    /// <summary>The SID of the user signed in to the session, or null when nobody is.</summary>
    public static string? ConsoleUserSid(uint session)
    {
        return session != uint.MaxValue && WTSQueryUserToken(session, out var token) ? TokenUserSid(token) : null;
    }

    /// <summary>The SID of a token's user; the token is closed.</summary>
    private static string? TokenUserSid(nint token)
    {
        try
        {
            using var identity = new WindowsIdentity(token);
            return identity.User?.Value;
        }
        finally
        {
            CloseHandle(token);
        }
    }

    /// <summary>The SID of the user a process runs as, or null when it can't be read.</summary>
    public static string? ProcessUserSid(uint pid)
    {
        var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == 0)
        {
            return null;
        }

        try
        {
            return OpenProcessToken(process, TOKEN_QUERY, out var token) ? TokenUserSid(token) : null;
        }
        finally
        {
            CloseHandle(process);
        }
    }

    /// <summary>The full path of a process's image, or null when it can't be read.</summary>
    public static string? ProcessImage(uint pid)
    {
        var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == 0)
        {
            return null;
        }

        try
        {
            var buffer = stackalloc char[1024];
            uint size = 1024;
            return QueryFullProcessImageNameW(process, 0, buffer, ref size) ? new string(buffer, 0, (int)size) : null;
        }
        finally
        {
            CloseHandle(process);
        }
    }

    /// <summary>The process at the other end of a pipe, or 0 when the system does not say.</summary>
    public static uint PipeClientProcessId(NamedPipeServerStream pipe) =>
        GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var pid) ? pid : 0;

    /// <summary>
    /// True while the session is locked, so only the lock screen can take input; <paramref name="uac"/>
    /// tells whether a UAC prompt is up in the session.
    /// </summary>
    public static bool LockScreenOnly(uint session, out bool uac)
    {
        uac = UacPromptShown(session);
        if (!WTSQuerySessionInformationW(0, session, WTSSessionInfoEx, out var buffer, out var bytes))
        {
            return false;
        }

        try
        {
            // WTSINFOEXW: Level (4 bytes), then WTSINFOEX_LEVEL1_W, 8-byte aligned for its LARGE_INTEGER
            // fields: SessionId at 8, SessionState at 12, SessionFlags (the lock state) at 16.
            return bytes >= 20 && Marshal.ReadInt32(buffer, 16) == WTS_SESSIONSTATE_LOCK;
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    /// <summary>True while the consent program of a UAC prompt runs in the session.</summary>
    public static bool UacPromptShown(uint session)
    {
        foreach (var process in Process.GetProcessesByName("consent"))
        {
            using (process)
            {
                try
                {
                    if ((uint)process.SessionId == session && !process.HasExited)
                    {
                        return true;
                    }
                }
                catch (Exception error) when (error is InvalidOperationException or Win32Exception)
                {
                }
            }
        }

        return false;
    }
}
