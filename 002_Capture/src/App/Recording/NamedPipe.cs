using System.Runtime.InteropServices;

namespace App.Recording;

/// <summary>
/// A FIFO that a recording is copied into by a background pump thread. Not available on Windows or when the FIFO
/// cannot be created; then <see cref="Create"/> returns null.
/// </summary>
internal sealed partial class NamedPipe
{
    private readonly string sourcePath;
    private readonly string fifoPath;
    private readonly System.Action<string, string> log;
    private volatile bool closeRequested;

    [DllImport("libc", EntryPoint = "mkfifo", SetLastError = true)]
    private static extern int MakeFifo(string path, uint mode);

    private NamedPipe(string sourcePath, string fifoPath, System.Action<string, string> log)
    {
        this.sourcePath = sourcePath;
        this.fifoPath = fifoPath;
        this.log = log;
    }

    public static NamedPipe? Create(string sourcePath, string fifoPath, System.Action<string, string> log)
    {
        try
        {
            // Removes a leftover file at the path, since mkfifo fails when the path already
            // exists. Failures to delete are ignored.
            System.IO.File.Delete(fifoPath);
        }
        catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException)
        {
        }
        // 384 is octal 0600, read and write for the owner only. The Windows check comes first, so
        // the libc call is never made there.
        if (System.OperatingSystem.IsWindows() || MakeFifo(fifoPath, 384u) != 0)
        {
            log(Resources.FormatStrings.bym(), $"{Resources.FormatStrings.byN()}{Marshal.GetLastPInvokeError()}");
            return null;
        }
        NamedPipe pipe = new NamedPipe(sourcePath, fifoPath, log);
        // A background thread, so an unfinished pump won't keep the app from exiting.
        new System.Threading.Thread(pipe.Pump)
        {
            IsBackground = true,
            Name = Resources.FormatStrings.byn()
        }.Start();
        return pipe;
    }

    /// <summary>
    /// Asks the pump loop to end.
    /// </summary>
    public void Close()
    {
        // Only sets the flag; the pump loop itself decides when it ends.
        closeRequested = true;
    }

    /// <summary>
    /// Copies <paramref name="length"/> bytes starting at <paramref name="offset"/> of the file into the FIFO stream,
    /// in chunks of up to 256 KB.
    /// </summary>
    private static void CopyRange(Microsoft.Win32.SafeHandles.SafeFileHandle handle, long offset, long length, System.IO.Stream destination)
    {
        byte[] buffer = new byte[262144];
        long copied = 0L;
        while (copied < length)
        {
            // Each chunk is at most 262144 bytes, so the int cast holds. For example, 300000 bytes
            // are read as 262144 and then 37856.
            int read = System.IO.RandomAccess.Read(handle, buffer.AsSpan(0, (int)System.Math.Min(buffer.LongLength, length - copied)), offset + copied);
            if (read <= 0)
            {
                // A read of 0 before length is reached means the file is shorter than the range
                // asked for.
                throw new System.IO.IOException(Resources.FormatStrings.byP());
            }
            destination.Write(buffer, 0, read);
            copied += read;
        }
    }
}
