using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace ClockSkew;

/// <summary>Asks the program's server for updates, and downloads, checks and starts an update package.</summary>
internal static class UpdateClient
{
    private static readonly HttpClient Http = new(ServerClock.CreateHandler(new HttpClientHandler()))
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    /// <summary>The server's update information for this version and platform, or null when it gives no answer.</summary>
    public static async Task<UpdateInfo?> CheckAsync(string version, string platform)
    {
        var address = new Uri(ServerEndpoint.GetServerUri(),
            $"api/update/check?version={Uri.EscapeDataString(version)}&platform={Uri.EscapeDataString(platform)}");
        try
        {
            return await Http.GetFromJsonAsync<UpdateInfo>(address, JsonSerializerOptions.Web);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Downloads the package into <paramref name="folder"/>, checks its size and SHA-256, and starts it.
    /// A package that fails the check is deleted and never started.
    /// </summary>
    public static async Task<InstallResult> InstallAsync(UpdatePackage package, string folder)
    {
        var path = Path.Combine(folder, Path.GetFileName(package.FileName));
        try
        {
            Directory.CreateDirectory(folder);
            var address = new Uri(ServerEndpoint.GetServerUri(), package.Url);
            await using (var source = await Http.GetStreamAsync(address))
            await using (var target = File.Create(path))
            {
                await source.CopyToAsync(target);
            }

            byte[] hash;
            await using (var file = File.OpenRead(path))
            {
                if (file.Length != package.Size)
                {
                    return Rejected(path, $"The update package has {file.Length} bytes instead of {package.Size}.");
                }
                hash = await SHA256.HashDataAsync(file);
            }

            if (!Convert.ToHexString(hash).Equals(package.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return Rejected(path, "The update package does not match its SHA-256 hash.");
            }

            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
            }
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = OperatingSystem.IsWindows() })?.Dispose();
            return new InstallResult(true, "The update installer has started.", path, true, folder);
        }
        catch (IOException ex) when (ex.HResult is 0x70 or unchecked((int)0x80070070) or 28)
        {
            return new InstallResult(false, "There is not enough disk space for the update.", path, false, folder, DiskFull: true);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            return new InstallResult(false, "The update could not be installed: " + ex.Message, path, false, folder);
        }
    }

    private static InstallResult Rejected(string path, string message)
    {
        File.Delete(path);
        return new InstallResult(false, message, path, false);
    }
}
