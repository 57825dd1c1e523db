namespace App.ModelFit;

using System;

public static class HttpUris
{
    /// <summary>Whether <paramref name="uri"/> is an absolute http or https address.</summary>
    public static bool IsHttpUri(Uri uri)
    {
        // Checking IsAbsoluteUri first matters because Scheme throws on a relative Uri.
        return uri.IsAbsoluteUri && (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) || uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
    }
}
