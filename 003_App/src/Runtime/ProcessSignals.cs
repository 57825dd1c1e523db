/*
 * Pauses and resumes another process, on Windows through the native suspend and resume calls on
 * its handle, elsewhere by sending a signal with kill. Suspend reports success, while Resume
 * ignores every failure.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace App.Runtime;

internal static class ProcessSignals
{
    public static bool Suspend(Process process)
    {
        try
        {
            // An exited process counts as a failed suspend, and no native call is made.
            if (process.HasExited)
                return false;

            if (OperatingSystem.IsWindows())
            {
                // Only a zero status from the native call counts as success.
                return NtSuspendProcess(process.Handle) == 0;
            }

            return Signal(process.Id, StopSignal);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static void Resume(Process process)
    {
        try
        {
            // Unlike Suspend, this does not check whether the process has exited.
            if (OperatingSystem.IsWindows())
            {
                NtResumeProcess(process.Handle);
                return;
            }

            Signal(process.Id, ContinueSignal);
        }
        catch (Exception)
        {
        }
    }

    [DllImport("ntdll.dll")]
    private static extern int NtSuspendProcess(IntPtr processHandle);

    [DllImport("ntdll.dll")]
    private static extern int NtResumeProcess(IntPtr processHandle);

    [DllImport("libc.so.6", EntryPoint = "kill", SetLastError = true)]
    private static extern int LinuxKill(int pid, int signal);

    [DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "kill", SetLastError = true)]
    private static extern int MacKill(int pid, int signal);

    /// <summary>
    /// The numbers differ on macOS from other platforms, so the OS is checked on each read.
    /// </summary>
    private static int StopSignal => OperatingSystem.IsMacOS() ? 17 : 19;

    private static int ContinueSignal => OperatingSystem.IsMacOS() ? 19 : 18;

    /// <summary>
    /// Only a zero return from kill counts as success.
    /// </summary>
    private static bool Signal(int processId, int signal)
    {
        return OperatingSystem.IsMacOS()
            ? MacKill(processId, signal) == 0
            : LinuxKill(processId, signal) == 0;
    }
}
