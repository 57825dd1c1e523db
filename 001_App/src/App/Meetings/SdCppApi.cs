/*
 * Builds the launch arguments for a stable-diffusion.cpp server process, writes the JSON body for
 * a generation request, and turns the server's JSON replies into error text or a
 * GenerationProgress record. DescribeStage and GetStageProgress then read that record to produce
 * display text and a 0..1 completion fraction, and both compare the stage against the same table
 * entries. ParseJobStatus and ExtractErrorMessage share the ReadString and ReadNumber helpers,
 * which return null rather than throw when a property is missing or has the wrong JSON kind. Apart
 * from the string table, every member is static and keeps no state.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using App.Strings;
using ImageModel = App.Meetings.ModelSpec;

namespace App.Meetings;

/// <summary>
/// Wire format for the stable-diffusion.cpp server (the <c>sd-server</c> example), driven through
/// its native endpoints:
/// <list type="bullet">
///   <item><c>POST /sdcpp/v1/img_gen</c> (JSON) — text-/image-to-image generation.</item>
///   <item><c>GET /sdcpp/v1/capabilities</c> — what the running build supports.</item>
/// </list>
/// </summary>
public static class SdCppApi
{
    public const string ImageGenPath = "/sdcpp/v1/img_gen";
    public const string CapabilitiesPath = "/sdcpp/v1/capabilities";

    /// <summary>
    /// Uri.EscapeDataString escapes reserved characters, including '/', so the whole path becomes a
    /// single escaped segment placed after the table prefix.
    /// </summary>
    public static string BuildEscapedPath(string path) => StringTable.StringEntry1798() + Uri.EscapeDataString(path);

    /// <summary>
    /// Reuses BuildEscapedPath and appends a fixed suffix, so both methods share the same escaped
    /// middle part.
    /// </summary>
    public static string BuildEndpointUrl(string path) => BuildEscapedPath(path) + StringTable.StringEntry1799();

    /// <summary>
    /// Builds the spawn arguments for a stable-diffusion.cpp <c>sd-server</c>. Every option is a
    /// named flag; <paramref name="vision"/> is added only when present, and the model's extra
    /// arguments follow it.
    /// </summary>
    public static IReadOnlyList<string> BuildCliArguments(
        ImageModel model,
        string modelPath,
        string textEncoderPath,
        string vaePath,
        string? vision,
        int port,
        bool offloadToCpu,
        bool offloadConditionerToCpu = false,
        bool flowShiftInCatalog = false)
    {
        // The leading entries are fixed flags and their values in pairs. The port is formatted
        // with the invariant culture so that no culture-specific digits or separators appear on
        // the command line.
        var command = new List<string>
        {
            StringTable.StringEntry1800(),
            StringTable.StringEntry1801(),
            StringTable.StringEntry1802(),
            port.ToString(CultureInfo.InvariantCulture),
            StringTable.StringEntry1803(),
            modelPath,
            StringTable.StringEntry1804(),
            textEncoderPath,
            StringTable.StringEntry1805(),
            vaePath
        };

        // Only null is tested, so an empty vision string still adds the flag followed by an empty
        // value.
        if (vision != null)
        {
            command.AddRange([StringTable.StringEntry1806(), vision]);
        }

        // ModelArgs is added as one list element after its flag and is not split into separate
        // arguments.
        if (model.ModelArgs.Length > 0)
        {
            command.AddRange([StringTable.StringEntry1807(), model.ModelArgs]);
        }

        // Full CPU offload takes precedence. The conditioner pair is added only when offloadToCpu
        // is false, so the two options never appear together.
        if (offloadToCpu) command.Add(StringTable.StringEntry1808());
        else if (offloadConditionerToCpu) command.AddRange([StringTable.StringEntry1809(), StringTable.StringEntry1810()]);
        if (flowShiftInCatalog) command.AddRange([StringTable.StringEntry1811(), StringTable.StringEntry1812()]);
        // These four fixed entries always end the list, after every optional flag.
        command.AddRange([StringTable.StringEntry1813(), StringTable.StringEntry1814(), StringTable.StringEntry1815(), StringTable.StringEntry1816()]);
        return command;
    }

    /// <summary>
    /// Builds the native <c>img_gen</c> JSON body. A non-empty picture is sent base64-encoded as
    /// the image-to-image reference; flow shift is only written when positive.
    /// </summary>
    public static string SerializeGenerationRequest(ImageRequest request)
    {
        // The writer buffers its output, so the stream's contents are complete only after the
        // Flush call further down.
        using var stream = new MemoryStream();
        using var w = new Utf8JsonWriter(stream);
        w.WriteStartObject();
        w.WriteString(StringTable.StringEntry1817(), request.Prompt);
        // This property is always written with an empty string; the request record supplies no
        // value for it.
        w.WriteString(StringTable.StringEntry1818(), string.Empty);
        w.WriteNumber(StringTable.StringEntry1058(), request.Width);
        w.WriteNumber(StringTable.StringEntry1819(), request.Height);
        w.WriteNumber(StringTable.StringEntry1820(), request.Seed);
        // The image count is held to 1..8: a Count of 0 is sent as 1, and 12 is sent as 8.
        w.WriteNumber(StringTable.StringEntry1821(), Math.Clamp(request.Count, 1, 8));
        w.WriteBoolean(StringTable.StringEntry1822(), false);
        // A null or zero-length Picture skips the array entirely. Otherwise the bytes are sent as
        // a one-element array of base64 text.
        if (request.Picture is { Length: > 0 } picture)
        {
            w.WriteStartArray(StringTable.StringEntry1823());
            w.WriteStringValue(Convert.ToBase64String(picture));
            w.WriteEndArray();
        }
        // Sampler, steps and the optional flow shift share one nested object, and guidance sits in
        // a further nested object inside it.
        w.WriteStartObject(StringTable.StringEntry1824());
        w.WriteString(StringTable.StringEntry1825(), request.Model.Sampler);
        w.WriteNumber(StringTable.StringEntry1826(), request.Model.Steps);
        // A FlowShift of zero or below is left out rather than written as a value.
        if (request.Model.FlowShift > 0) w.WriteNumber(StringTable.StringEntry1827(), request.Model.FlowShift);
        w.WriteStartObject(StringTable.StringEntry1828());
        w.WriteNumber(StringTable.StringEntry1829(), request.Model.Guidance);
        w.WriteEndObject();
        w.WriteEndObject();
        // The nested object with its true flag is written only when TileCoder is set; when it is
        // not set, nothing is written for it.
        if (request.TileCoder)
        {
            w.WriteStartObject(StringTable.StringEntry1830());
            w.WriteBoolean(StringTable.StringEntry1831(), true);
            w.WriteEndObject();
        }
        w.WriteString(StringTable.StringEntry1832(), StringTable.StringEntry1833());
        w.WriteNumber(StringTable.StringEntry1834(), 1);
        w.WriteString(StringTable.StringEntry1835(), StringTable.StringEntry1836());
        w.WriteEndObject();
        // Without this Flush, ToArray could return a partial or empty buffer, because the writer
        // is only disposed after the method returns.
        w.Flush();
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Reads a string property from the root of a JSON object body. Returns <c>null</c> when the
    /// property is missing or not a string, or when the body isn't JSON.
    /// </summary>
    public static string? ReadRootString(string body)
    {
        // Only JsonException is caught, so malformed text gives null, the same result as a missing
        // property.
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A non-object root, such as an array or a bare string, also yields null.
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(StringTable.StringEntry539(), out var errorProperty)
                && errorProperty.ValueKind == JsonValueKind.String)
            {
                return errorProperty.GetString();
            }
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Pulls the error message out of a non-200 response body: the error field as a string, or
    /// its nested message, or a root-level message. Falls back to the body itself, cut to 200
    /// characters.
    /// </summary>
    public static string ExtractErrorMessage(string body)
    {
        // Checks run in order: a string-valued error field, then a string inside an error object,
        // then a string at the root. The first match wins.
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                if (root.TryGetProperty(StringTable.StringEntry1567(), out var error))
                {
                    if (error.ValueKind == JsonValueKind.String)
                    {
                        return error.GetString() ?? string.Empty;
                    }
                    // If the error field is an object without a string inside it, the code falls
                    // through to the root-level check.
                    if (error.ValueKind == JsonValueKind.Object
                        && error.TryGetProperty(StringTable.StringEntry1563(), out var nested)
                        && nested.ValueKind == JsonValueKind.String)
                    {
                        return nested.GetString() ?? string.Empty;
                    }
                }
                if (root.TryGetProperty(StringTable.StringEntry1563(), out var message)
                    && message.ValueKind == JsonValueKind.String)
                {
                    return message.GetString() ?? string.Empty;
                }
            }
        }
        catch (JsonException)
        {
        }
        // Reached for non-JSON bodies, non-object roots, or when no field matched. A 350-character
        // body returns its first 200 characters.
        return body.Length <= 200 ? body : body.Substring(0, 200);
    }

    /// <summary>
    /// Parses a job status body. Returns <c>null</c> when the body isn't a JSON object with a
    /// non-empty status.
    /// </summary>
    public static GenerationProgress? ParseJobStatus(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A missing or empty status makes the whole reply unusable, and the method returns
            // null.
            if (root.ValueKind != JsonValueKind.Object) return null;
            string? status = ReadString(root, StringTable.StringEntry1599());
            if (string.IsNullOrEmpty(status)) return null;

            string stage = string.Empty;
            string detail = string.Empty;
            int pass = 0;
            int? completed = null;
            int? total = null;
            long started = 0;
            long updated = 0;
            // Without a progress object, the stage and detail stay empty and every counter stays 0
            // or null.
            if (root.TryGetProperty(StringTable.StringEntry1837(), out var progress)
                && progress.ValueKind == JsonValueKind.Object)
            {
                stage = ReadString(progress, StringTable.StringEntry1838()) ?? string.Empty;
                detail = ReadString(progress, StringTable.StringEntry1839()) ?? string.Empty;
                // A missing or non-integer pass becomes 0, which later callers treat as "no pass
                // information".
                pass = (int)ReadNumber(progress, StringTable.StringEntry1840()).GetValueOrDefault();
                completed = (int?)ReadNumber(progress, StringTable.StringEntry1603());
                total = (int?)ReadNumber(progress, StringTable.StringEntry1841());
                started = ReadNumber(progress, StringTable.StringEntry1842()).GetValueOrDefault();
                updated = ReadNumber(progress, StringTable.StringEntry1843()).GetValueOrDefault();
            }

            string? output = null;
            // The same table entry is used as the output field name when serializing the request.
            if (root.TryGetProperty(StringTable.StringEntry1832(), out var outputElement)
                && outputElement.ValueKind == JsonValueKind.Object)
            {
                output = ReadString(outputElement, StringTable.StringEntry1844());
            }

            List<string> imageUrls = new();
            if (root.TryGetProperty(StringTable.StringEntry1845(), out var result)
                && result.ValueKind == JsonValueKind.Object
                && result.TryGetProperty(StringTable.StringEntry1846(), out var images)
                && images.ValueKind == JsonValueKind.Array)
            {
                // Array items that are not objects, or that have no non-empty string under the
                // looked-up name, are skipped. As a result, imageUrls can be empty while status is
                // set.
                foreach (var image in images.EnumerateArray())
                {
                    if (image.ValueKind != JsonValueKind.Object) continue;
                    string? url = ReadString(image, StringTable.StringEntry1844());
                    if (!string.IsNullOrEmpty(url)) imageUrls.Add(url);
                }
            }

            string? error = null;
            if (root.TryGetProperty(StringTable.StringEntry1567(), out var errorElement)
                && errorElement.ValueKind == JsonValueKind.Object)
            {
                // The second property name is read only when the first is missing or not a string.
                error = ReadString(errorElement, StringTable.StringEntry1563()) ?? ReadString(errorElement, StringTable.StringEntry1847());
            }

            return new GenerationProgress(status, stage, detail, pass, completed, total, started, updated, output, imageUrls, error);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Translated, human-readable text for the job's current stage. While sampling it shows the
    /// step and, with more than one pass, the pass as well.
    /// </summary>
    public static string DescribeStage(GenerationProgress progress, int passes)
    {
        string? stage = progress.Stage;
        // Each known stage maps to a fixed translated text. Any unrecognised stage falls through
        // to a generic text at the end.
        if (stage == StringTable.StringEntry1848() || stage == StringTable.StringEntry1849())
        {
            return Translator.Translate(StringTable.StringEntry1856());
        }
        if (stage == StringTable.StringEntry1850())
        {
            return Translator.Translate(StringTable.StringEntry1857());
        }
        if (stage == StringTable.StringEntry1851())
        {
            // Within this stage, only one specific detail value chooses the alternative text.
            return progress.Detail == StringTable.StringEntry1858()
                ? Translator.Translate(StringTable.StringEntry1860())
                : Translator.Translate(StringTable.StringEntry1859());
        }
        if (stage == StringTable.StringEntry1852())
        {
            return Translator.Translate(StringTable.StringEntry1861());
        }
        if (stage == StringTable.StringEntry1854())
        {
            // The displayed step is completed + 1, capped at total. Completed 9 of 10 shows step
            // 10 of 10, and so does completed 10. Without a positive total, a generic sampling
            // text is used instead.
            string step = progress.Completed is int completed && progress.Total is int total && total > 0
                ? Translator.Format(StringTable.StringEntry1863(), new object[] { Math.Min(completed + 1, total), total })
                : Translator.Translate(StringTable.StringEntry1862());
            // The pass prefix is shown only when more than one pass is expected and the server
            // reported a pass of at least 1.
            if (passes <= 1 || progress.Pass <= 0) return step;
            // The pass number is capped at passes, so pass 3 with passes 2 shows as 2 of 2.
            return Translator.Format(StringTable.StringEntry1864(), new object[] { Math.Min(progress.Pass, passes), passes })
                + StringTable.StringEntry1865() + step;
        }
        if (stage == StringTable.StringEntry1853())
        {
            return Translator.Translate(StringTable.StringEntry1866());
        }
        if (stage == StringTable.StringEntry1855())
        {
            return Translator.Translate(StringTable.StringEntry1867());
        }
        return Translator.Translate(StringTable.StringEntry1868());
    }

    /// <summary>
    /// Overall completion fraction (0..1) for the job's current stage; sampling spans 0.06..0.94
    /// across all passes.
    /// </summary>
    public static double GetStageProgress(GenerationProgress progress, int passes)
    {
        // A passes value of zero or below is treated as 1, which prevents dividing by zero further
        // down.
        passes = Math.Max(1, passes);
        string? stage = progress.Stage;
        // The fixed values rise with each stage (0.01, 0.04, sampling, 0.95, 0.98), so the
        // fraction does not go backwards as stages advance.
        if (stage == StringTable.StringEntry1848() || stage == StringTable.StringEntry1849() || stage == StringTable.StringEntry1850())
        {
            return 0.01;
        }
        if (stage == StringTable.StringEntry1851() || stage == StringTable.StringEntry1852())
        {
            return 0.04;
        }
        if (stage == StringTable.StringEntry1854())
        {
            double fraction = progress.Completed is int completed && progress.Total is int total && total > 0
                ? Math.Clamp((double)completed / total, 0d, 1d)
                : 0d;
            // Pass is 1-based from the server. A pass of 0 clamps to index 0, and a pass beyond
            // passes clamps to the last index.
            int passIndex = Math.Clamp(progress.Pass - 1, 0, passes - 1);
            // With passes 2, Pass 2, Completed 5 and Total 10: fraction 0.5, index 1, so 0.06 +
            // 0.88 × (1.5 / 2) = 0.72.
            return 0.06 + 0.88 * ((passIndex + fraction) / passes);
        }
        if (stage == StringTable.StringEntry1853())
        {
            return 0.95;
        }
        if (stage == StringTable.StringEntry1855())
        {
            return 0.98;
        }
        // For an unrecognised stage, only a status equal to this table entry counts as finished
        // (1). Anything else reports 0.02.
        return progress.Status == StringTable.StringEntry1603() ? 1d : 0.02;
    }

    private static string? ReadString(JsonElement element, string name)
        => element.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String ? property.GetString() : null;

    /// <summary>
    /// TryGetInt64 fails for fractional numbers such as 1.5 or for values outside the long range,
    /// so these return null just like a missing property.
    /// </summary>
    private static long? ReadNumber(JsonElement element, string name)
        => element.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.Number
           && property.TryGetInt64(out long value) ? value : null;
}
