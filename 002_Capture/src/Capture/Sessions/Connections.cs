using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Capture.Sessions;

/// <summary>The base of the sessions that carry a remote picture.</summary>
internal abstract class ConnectionBase
{
}

/// <summary>A Wayland screen-capture source of the capture helper.</summary>
internal sealed class WaylandSource
{
}

/// <summary>Where a session records what it receives; disposing it ends the recording.</summary>
internal sealed class RecordingSink(Stream target) : IDisposable
{
    public void Dispose() => target.Dispose();
}

/// <summary>The message names of the session protocol.</summary>
internal static class Wire
{
    public const string Type = "type";
    public const string Name = "name";
    public const string Display = "display";
    public const string Stop = "stop";
    public const string Bye = "bye";
}

/// <summary>JSON messages, one a line, over a stream: each message read is raised with its <see cref="Wire.Type"/>.</summary>
internal sealed class JsonConnection : IDisposable
{
    private readonly Stream stream;
    private readonly object writeGate = new();

    public JsonConnection(Stream stream)
    {
        this.stream = stream;
        new Thread(ReadLoop) { IsBackground = true }.Start();
    }

    public event Action<string, JsonElement>? EventReceived;

    public void Send(JsonObject message)
    {
        var line = Encoding.UTF8.GetBytes(message.ToJsonString() + "\n");
        lock (writeGate)
        {
            try
            {
                stream.Write(line);
                stream.Flush();
            }
            catch (Exception error) when (error is IOException or ObjectDisposedException)
            {
            }
        }
    }

    private void ReadLoop()
    {
        try
        {
            using var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, leaveOpen: true);
            while (reader.ReadLine() is { } line)
            {
                try
                {
                    using var document = JsonDocument.Parse(line);
                    var root = document.RootElement;
                    if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty(Wire.Type, out var type) && type.GetString() is { } name)
                    {
                        EventReceived?.Invoke(name, root.Clone());
                    }
                }
                catch (JsonException)
                {
                }
            }
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException)
        {
        }
    }

    public void Dispose() => stream.Dispose();
}
