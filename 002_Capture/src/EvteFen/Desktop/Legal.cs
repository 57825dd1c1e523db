using System.Security.Cryptography;
using System.Text;
using ClockSkew;

namespace EvteFen.Desktop;

/// <summary>The current legal terms: the document that ships with the program, its version and hash, and where they are published.</summary>
public static class LegalDocuments
{
    public const string Version = "1";

    public static string CombinedText { get; } = ReadTerms();

    /// <summary>Lower-case hex SHA-256 of the UTF-8 terms text, so any change to the text asks for a new acceptance.</summary>
    public static string Sha256 { get; } = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(CombinedText)));

    public static string TermsUri => Published("legal/terms");

    public static string PrivacyUri => Published("legal/privacy");

    public static string RefundUri => Published("legal/refund");

    public static string ThirdPartyNoticesUri => Published("legal/third-party-notices");

    private static string Published(string path) => new Uri(ServerEndpoint.GetServerUri(), path).AbsoluteUri;

    private static string ReadTerms()
    {
        using var stream = typeof(LegalDocuments).Assembly.GetManifestResourceStream("EvteFen.Desktop.Legal.terms.txt")!;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}

public static class LegalTerms
{
    /// <summary>True when the stored acceptance is of this version of the terms with this exact text.</summary>
    public static bool IsCurrentlyAccepted(string? version, string? sha256) =>
        version == LegalDocuments.Version
        && string.Equals(sha256, LegalDocuments.Sha256, StringComparison.OrdinalIgnoreCase);
}
