using System.Net;
using System.Net.Http.Headers;

namespace EvteFen.Core.Models;

/// <summary>
/// Follows redirects with header control: the credentials and the cookie header from
/// the first request never travel to a host they were not built for.
/// </summary>
public sealed class CookieScopedRedirectHandler(HttpMessageHandler innerHandler)
    : DelegatingHandler(innerHandler)
{
    public const int MaxRedirects = 50;

    private const string CookieHeaderName = "Cookie";

    /// <summary>
    /// Delivered with the request (HttpRequestMessage.Options); when set, it supplies the
    /// cookie header for each redirect hop from the destination address.
    /// </summary>
    public static readonly HttpRequestOptionsKey<Func<Uri, string?>> CookieScope
        = new("EvteFen.CookieScope");

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // Every hop is resolved against this first address, so a request without one cannot be
        // followed.
        var originalUri = request.RequestUri
            ?? throw new InvalidOperationException("The request has no address.");

        // The cookies the caller sent with the first request.
        var hadCallerCookies = request.Headers.TryGetValues(CookieHeaderName, out var inherited);
        // Several Cookie values are merged into one header with "; ", the separator cookie pairs
        // use.
        var callerCookies = hadCallerCookies ? string.Join("; ", inherited!) : null;

        var scope = request.Options.TryGetValue(CookieScope, out var scopeFunc)
            ? scopeFunc
            : null;

        // Only this first send goes out with the caller's own Authorization and Cookie headers.
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

        var redirects = 0;
        // The address used here is the current hop's, so a relative Location resolves against the
        // latest host.
        while (GetUriForRedirect(request.RequestUri!, response) is { } next)
        {
            redirects++;
            if (redirects > MaxRedirects)
            {
                // After 50 hops the last redirect response is returned as it is, not thrown.
                break;
            }

            // The redirect response is released before the next send, since only the final
            // response goes back to the caller.
            response.Dispose();

            // Credentials are dropped on every hop, even to the same host, and never restored.
            request.Headers.Authorization = null;
            request.Headers.Remove(CookieHeaderName);
            // A scope function, when given, fully replaces the original-host rule, including for
            // hosts the caller never had cookies for.
            var outgoing = scope is not null
                ? scope(next)
                : KeepForOriginalHost(callerCookies, originalUri, next);
            if (!string.IsNullOrWhiteSpace(outgoing))
            {
                request.Headers.TryAddWithoutValidation(CookieHeaderName, outgoing!);
            }

            var statusCode = response.StatusCode;
            // The status is read before the address changes, since the verb rule depends on it.
            request.RequestUri = next;
            if (RequestRequiresForceGet(statusCode, request.Method))
            {
                request.Method = HttpMethod.Get;
                // A GET carries no body.
                request.Content = null;
                // A chunked flag with no body would announce a body that never comes.
                if (request.Headers.TransferEncodingChunked == true)
                {
                    request.Headers.TransferEncodingChunked = false;
                }
            }

            response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        return response;
    }

    /// <summary>
    /// Passes the caller's cookie header on only to a host that the original host's
    /// domain covers. A request without cookies is not given any.
    /// </summary>
    private static string? KeepForOriginalHost(string? callerCookies, Uri originalUri, Uri redirectUri)
    {
        if (string.IsNullOrWhiteSpace(callerCookies))
        {
            return null;
        }

        // Cookies go on only when the original host's domain covers the new host.
        return CaptureCookies.DomainCovers(originalUri.Host, redirectUri.Host)
            ? callerCookies
            : null;
    }

    private static Uri? GetUriForRedirect(Uri requestUri, HttpResponseMessage response)
    {
        var statusCode = response.StatusCode;
        if (statusCode != HttpStatusCode.MultipleChoices
            && statusCode != HttpStatusCode.Moved
            && statusCode != HttpStatusCode.Found
            && statusCode != HttpStatusCode.SeeOther
            && statusCode != HttpStatusCode.TemporaryRedirect
            && statusCode != HttpStatusCode.PermanentRedirect)
        {
            return null;
        }

        var location = response.Headers.Location;
        if (location is null)
        {
            return null;
        }

        if (!location.IsAbsoluteUri)
        {
            location = new Uri(requestUri, location);
        }

        // Carry the request's fragment over when the redirect target has none.
        if (!string.IsNullOrEmpty(requestUri.Fragment) && string.IsNullOrEmpty(location.Fragment))
        {
            location = new UriBuilder(location) { Fragment = requestUri.Fragment }.Uri;
        }

        // Only http and https targets are followed; any other scheme ends the chain.
        if (location.Scheme != Uri.UriSchemeHttp && location.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }

        // A step down from https to http is refused, so the redirect response itself is returned.
        return requestUri.Scheme == Uri.UriSchemeHttps && location.Scheme != Uri.UriSchemeHttps
            ? null
            : location;
    }

    /// <summary>
    /// 300, 301 and 302 turn a POST into a GET; 303 turns anything but GET and HEAD
    /// into a GET; all other codes keep the verb.
    /// </summary>
    private static bool RequestRequiresForceGet(HttpStatusCode statusCode, HttpMethod requestMethod)
    {
        return statusCode switch
        {
            HttpStatusCode.MultipleChoices
                or HttpStatusCode.Moved
                or HttpStatusCode.Found
                => requestMethod == HttpMethod.Post,

            HttpStatusCode.SeeOther
                => requestMethod != HttpMethod.Get
                   && requestMethod != HttpMethod.Head,

            _ => false
        };
    }
}
