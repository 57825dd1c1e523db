using System.Text.Json;
using System.Text.Json.Nodes;
using Capture2;
using EvteFen.Desktop.Models;

namespace Capture.Sessions;

/// <summary>受信側</summary>
internal sealed class StreamSession : ConnectionBase, IDisposable
{
    private readonly JsonConnection ch;
    private JsonConnection? active;
    private string? displayToken;
    private int disposed;

    public event Action<byte[], bool>? AccessUnit;

    /// <summary>ホスト側が退出</summary>
    public event Action<string>? Ended;

    /// <summary>受信側が開いた音声FIFOのパス</summary>
    public string? SoundPipe { get; private set; }

    public StreamSession(JsonConnection ch, Action<string, string> log)
    {
        this.ch = ch;
    }

    /// <summary>終了の通知を受けたら Ended を知らせる</summary>
    private void OnEventReceived(string type, JsonElement root)
    {
        // Ended fires only before Dispose starts. The name comes from the name field, or from the
        // event type when that field is missing or null.
        if (type == Wire.Display && Volatile.Read(in disposed) == 0)
        {
            Ended?.Invoke(root.TryGetProperty(Wire.Name, out var n)
                ? n.GetString() ?? type
                : type);
        }
    }

    /// <summary>停止を送る</summary>
    public void SendStop()
    {
        active?.Send(new JsonObject { [Wire.Type] = Wire.Stop });
    }

    public void Dispose()
    {
        // This is set first, so an event that arrives while Dispose runs cannot raise Ended.
        Interlocked.Exchange(ref disposed, 1);
        var connection = active;
        if (connection is not null)
        {
            connection.EventReceived -= OnEventReceived;
            connection.Send(new JsonObject { [Wire.Type] = Wire.Bye });
            // Cleared so that a second Dispose sends nothing.
            active = null;
            // 退出を知らせたら、片付けは止めないタスクに出す。
            var name = displayToken;
            var pipe = SoundPipe;
            // The paths are copied here. Deletion runs 500 ms after Bye, off the caller's thread.
            _ = Task.Run(async () =>
            {
                await Task.Delay(500);
                DeleteQuietly(name);
                DeleteQuietly(pipe);
            });
        }
    }

    /// <summary>ファイルがあれば消す</summary>
    private static void DeleteQuietly(string? pipe)
    {
        // Null paths are skipped, and only IOException is ignored.
        try
        {
            if (pipe is not null) File.Delete(pipe);
        }
        catch (IOException)
        {
        }
    }
}
