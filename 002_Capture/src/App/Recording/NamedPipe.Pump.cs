using System.IO;

namespace App.Recording;

internal sealed partial class NamedPipe
{
    /// <summary>
    /// The pump thread: opens the FIFO for writing (which waits for a reader), then follows the source
    /// file as it grows and copies each new range into the FIFO. It ends once <see cref="Close"/> was
    /// asked and everything written until then is copied. Failures are logged and end the pump.
    /// </summary>
    private void Pump()
    {
        try
        {
            using var fifo = new FileStream(fifoPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            Microsoft.Win32.SafeHandles.SafeFileHandle? source = null;
            try
            {
                long copied = 0;
                while (true)
                {
                    // Read before the length, so a Close that follows the last write still sees
                    // that write copied.
                    bool closing = closeRequested;
                    if (source is null && File.Exists(sourcePath))
                    {
                        source = File.OpenHandle(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    }
                    long length = source is null ? 0 : RandomAccess.GetLength(source);
                    if (length > copied)
                    {
                        CopyRange(source!, copied, length - copied, fifo);
                        fifo.Flush();
                        copied = length;
                        continue;
                    }
                    if (closing)
                    {
                        return;
                    }
                    System.Threading.Thread.Sleep(50);
                }
            }
            finally
            {
                source?.Dispose();
            }
        }
        catch (System.Exception ex) when (ex is IOException or System.UnauthorizedAccessException)
        {
            log(nameof(NamedPipe), ex.Message);
        }
    }
}
