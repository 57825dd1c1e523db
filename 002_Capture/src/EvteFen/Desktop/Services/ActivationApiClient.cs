using System.Net.Http.Json;
using System.Text.Json;
using ClockSkew;

namespace EvteFen.Desktop.Services;

/// <summary>The server's answer to an acceptance of the legal terms.</summary>
public sealed record LegalAcceptanceResult(bool Accepted, string? Message, DateTimeOffset? AcceptedAtUtc, string? AcceptanceHash);

/// <summary>The activation service of the program's server, which records the acceptance of the legal terms.</summary>
public sealed class ActivationApiClient
{
    private static readonly HttpClient Http = new(ServerClock.CreateHandler(new HttpClientHandler()))
    {
        Timeout = TimeSpan.FromSeconds(20),
    };

    /// <summary>
    /// Posts the acceptance; a refusal or an error answer comes back as not accepted with the server's
    /// message, and a failed connection throws.
    /// </summary>
    public async Task<LegalAcceptanceResult> AcceptLegalTermsAsync(DeviceIdentity identity, string version, string sha256)
    {
        using var response = await Http.PostAsJsonAsync(
            new Uri(ServerEndpoint.GetServerUri(), "api/legal/accept"),
            new { identity.DeviceId, identity.DeviceName, identity.Platform, Version = version, Sha256 = sha256 },
            JsonSerializerOptions.Web);
        LegalAcceptanceResult? result = null;
        try
        {
            result = await response.Content.ReadFromJsonAsync<LegalAcceptanceResult>(JsonSerializerOptions.Web);
        }
        catch (JsonException)
        {
        }

        if (!response.IsSuccessStatusCode || result is null)
        {
            return new LegalAcceptanceResult(false, result?.Message ?? $"The server answered {(int)response.StatusCode}.", null, null);
        }

        return result;
    }
}
