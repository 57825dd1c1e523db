using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using PathResolver = App.Runtime.ExternalToolLocator;

namespace Capture2;

internal static class ProcessHelper
{
	public static string? ResolveDefaultPath()
	{
		return new PathResolver().TryResolve("xcap", null, out var path) ? path : null;
	}

	[System.Runtime.InteropServices.DllImport("libc", EntryPoint = "mkfifo", SetLastError = true)]
	private static extern int MakeFifo(string path, uint mode);


	private static readonly ConcurrentDictionary<int, Queue<string>> capturedOutput = new();

	public static string GetCapturedOutput(Process process)
	{
		// Reading Id of a Process with no associated process throws InvalidOperationException,
		// which yields empty text.
		try
		{
			// TryRemove makes this read-once: a second call for the same process id returns an
			// empty string.
			if (capturedOutput.TryRemove(process.Id, out var lines))
				lock (lines)
					return string.Join(" ⏎ ", lines);
		}
		catch (InvalidOperationException) { }

		return string.Empty;
	}

	/// <summary>
	/// Kończy wskazany proces wraz z jego procesami potomnymi i zwalnia jego uchwyt.
	/// </summary>
	public static void KillAndDispose(Process? process)
	{
		// Null is accepted, so callers can pass a field that was never set.
		if (process is null)
			return;
		try
		{
			// Skips Kill for a process already ended; one that exits in between lands in the
			// catch.
			if (!process.HasExited)
				process.Kill(entireProcessTree: true);
		}
		catch (Exception error) when (error is InvalidOperationException or Win32Exception or NotSupportedException)
		{
			// Proces już się zakończył lub jest niedostępny; Dispose usunie
			// pozostałe uchwyty dostępu.
		}
		// Runs whether the kill succeeded or not.
		process.Dispose();
	}

}
