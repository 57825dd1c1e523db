namespace ClockSkew;

/// <summary>配布パッケージ: the update package's address, file name, size and SHA-256.</summary>
public sealed class UpdatePackage
{
    public string Url { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    public long Size { get; set; }

    /// <summary>Hex SHA-256 of the package file.</summary>
    public string Sha256 { get; set; } = string.Empty;
}
