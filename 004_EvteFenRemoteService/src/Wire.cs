using System.Buffers;
using System.Text;
using System.Text.Json;

namespace EvteFen.RemoteService;

/// <summary>The JSON lines of the pipe: answers, and the fields read from requests.</summary>
internal static class Wire
{
    /// <summary><c>{"ok":false,"why":…}</c></summary>
    public static string Refused(string why) => Object(w =>
    {
        w.WriteBoolean("ok", false);
        w.WriteString("why", why);
    });

    /// <summary><c>{"ok":true}</c></summary>
    public static string Ok() => Object(w => w.WriteBoolean("ok", true));

    /// <summary>The string property, or null when it is missing or not a string.</summary>
    public static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>True only for a property that is JSON <c>true</c>.</summary>
    public static bool Flag(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>The whole-number property, or <paramref name="fallback"/> when it is missing or not a whole number.</summary>
    public static long Number(JsonElement element, string name, long fallback) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt64(out var number)
            ? number
            : fallback;

    /// <summary>A JSON object, on one line, with what <paramref name="write"/> puts in it.</summary>
    public static string Object(Action<Utf8JsonWriter> write)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            write(writer);
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }
}
