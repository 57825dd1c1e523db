// Stand-in for the program's server, which is not part of this source. It listens on 127.0.0.1 only and
// answers what the desktop program asks: the update check (from an UpdateInfo JSON file it is given, with
// UpdateAvailable computed from the versions), the update package with its size and SHA-256, and the
// legal-terms activation, which it always refuses. Every answer carries a Date header, shifted by a setting
// so that a wrong clock can be shown.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using App.Remote;

namespace EvteFen.StandInServer;

public sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string? _updateInfoPath;
    private readonly string? _packagePath;
    private readonly TimeSpan _clockShift;

    /// <param name="updateInfoPath">An UpdateInfo JSON file (LatestVersion, and the rest as the server would say it).</param>
    /// <param name="packagePath">The update package file that the answer offers.</param>
    /// <param name="clockShift">How far the Date header is from this machine's clock.</param>
    public StandInServer(int port, string? updateInfoPath, string? packagePath, TimeSpan clockShift)
    {
        _updateInfoPath = updateInfoPath;
        _packagePath = packagePath;
        _clockShift = clockShift;
        Address = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Address);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Address { get; }

    public static int Main(string[] args)
    {
        string? Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        var port = int.Parse(Option("--port") ?? "5080");
        var shift = TimeSpan.FromMinutes(double.Parse(Option("--clock-shift-minutes") ?? "0"));
        using var server = new StandInServer(port, Option("--update-info"), Option("--package"), shift);
        Console.WriteLine($"Stand-in server on {server.Address}; Ctrl+C ends it.");
        var done = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
        done.Wait();
        return 0;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            try
            {
                Answer(context);
            }
            catch (Exception ex)
            {
                Write(context.Response, 500, Encoding.UTF8.GetBytes(ex.Message), "text/plain");
            }
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath;
        if (path == "/api/update/check" && _updateInfoPath is not null)
        {
            var info = JsonNode.Parse(File.ReadAllText(_updateInfoPath))!.AsObject();
            var current = context.Request.QueryString["version"] ?? string.Empty;
            info["currentVersion"] = current;
            info["platform"] = context.Request.QueryString["platform"] ?? string.Empty;
            info["updateAvailable"] = VersionComparer.IsNewerThan((string?)info["latestVersion"] ?? string.Empty, current);
            info["checkedAtUtc"] = DateTimeOffset.UtcNow.ToString("o");
            if (_packagePath is not null)
            {
                var name = Path.GetFileName(_packagePath);
                info["package"] = new JsonObject
                {
                    ["url"] = "packages/" + Uri.EscapeDataString(name),
                    ["fileName"] = name,
                    ["size"] = new FileInfo(_packagePath).Length,
                    ["sha256"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(_packagePath))),
                };
            }
            Write(context.Response, 200, Encoding.UTF8.GetBytes(info.ToJsonString()), "application/json");
        }
        else if (path.StartsWith("/packages/", StringComparison.Ordinal) && _packagePath is not null
                 && Uri.UnescapeDataString(path["/packages/".Length..]) == Path.GetFileName(_packagePath))
        {
            Write(context.Response, 200, File.ReadAllBytes(_packagePath), "application/octet-stream");
        }
        else if (path == "/api/legal/accept")
        {
            var refusal = JsonSerializer.SerializeToUtf8Bytes(new { accepted = false, message = "This server does not record acceptances." });
            Write(context.Response, 403, refusal, "application/json");
        }
        else
        {
            Write(context.Response, 404, [], "text/plain");
        }
    }

    private void Write(HttpListenerResponse response, int status, byte[] body, string contentType)
    {
        response.StatusCode = status;
        response.ContentType = contentType;
        response.Headers["Date"] = (DateTimeOffset.UtcNow + _clockShift).ToString("r");
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
        response.Close();
    }

    public void Dispose() => _listener.Close();
}
