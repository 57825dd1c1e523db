using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace EvteFen.Desktop.Services;

/// <summary>This device as the activation service knows it.</summary>
public sealed record DeviceIdentity(string DeviceId, string DeviceName, string Platform);

public sealed class DeviceIdentityService
{
    /// <summary>The id is a hash of the machine and user names, so it is stable and reveals neither.</summary>
    public DeviceIdentity GetIdentity() =>
        new(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "\n" + Environment.UserName))),
            Environment.MachineName,
            RuntimeInformation.OSDescription);
}
