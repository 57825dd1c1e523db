using System.Text.Json;
using App.Runtime;
using EvteFen.Desktop.Models;

namespace EvteFen.Desktop.Services;

/// <summary>Loads and saves <see cref="AppSettings"/> as JSON in the program's app-data folder.</summary>
public sealed class SettingsService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string FilePath => Path.Combine(StreamCaptureService.AppPaths.Directory, "settings.json");

    /// <summary>Missing or unreadable settings give the defaults of a first start.</summary>
    public AppSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Options) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, Options));
    }
}
