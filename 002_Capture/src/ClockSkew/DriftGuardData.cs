/*
 * Tracks whether the local clock disagrees with the server's, using two signals: the Date header
 * of responses from the configured server host, and TLS validation failures where the server
 * certificate's validity period excludes local time. CreateHandler wires both, installing the
 * certificate callback on the given inner handler and wrapping it in a delegating handler that
 * reads Date headers. Both paths write one shared reading under a lock, and the latest write wins
 * whichever path made it. GetWrongStatus hands that reading back only when it signals a problem.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace ClockSkew;

public sealed record ClockStatus(
    TimeSpan? Difference,
    DateTimeOffset LocalTime,
    DateTimeOffset? ServerTime,
    bool OutsideCertificate)
{
    /// <summary>
    /// Duration drops the sign, so a clock five minutes behind counts the same as five minutes
    /// ahead, while 4 minutes 59 seconds either way does not count.
    /// </summary>
    public bool IsWrong =>
        OutsideCertificate || (Difference.HasValue && Difference.Value.Duration() >= ServerClock.MaxDrift);
}

internal static class ServerClock
{
    /// <summary>
    /// Resolved once when the class is first used; requests to any other host never change the
    /// reading.
    /// </summary>
    private static readonly string Host = ServerEndpoint.GetServerUri().Host;
    private static readonly object Gate = new();

    private static ClockStatus? _reading;

    public static readonly TimeSpan MaxDrift = TimeSpan.FromMinutes(5);

    public static ClockStatus? Reading { get { lock (Gate) return _reading; } }

    public static ClockStatus? GetWrongStatus()
    {
        var reading = Reading;
        // Both a missing reading and a reading that is not wrong give null.
        return reading?.IsWrong == true ? reading : null;
    }

    public static HttpMessageHandler CreateHandler(HttpClientHandler handler)
    {
        handler.ServerCertificateCustomValidationCallback = Certificate;
        return new ClockSyncHandler(handler);
    }

    private static (DriftUnit Unit, int Amount) Describe(TimeSpan span)
    {
        // The sign is dropped; 20 seconds gives 1 minute because of the floor of one, 100 minutes
        // gives 2 hours, and 72 hours gives 3 days.
        span = span.Duration();
        if (span < TimeSpan.FromMinutes(90))
        {
            return (DriftUnit.Minutes, Math.Max(1, (int)Math.Round(span.TotalMinutes)));
        }

        if (span < TimeSpan.FromHours(48))
        {
            return (DriftUnit.Hours, (int)Math.Round(span.TotalHours));
        }

        return (DriftUnit.Days, (int)Math.Round(span.TotalDays));
    }

    private static void Record(ClockStatus info)
    {
        lock (Gate)
        {
            _reading = info;
        }
    }

    private static bool IsOurs(HttpRequestMessage? request)
    {
        return string.Equals(request?.RequestUri?.Host, Host, StringComparison.OrdinalIgnoreCase);
    }

    private static bool Certificate(HttpRequestMessage request, X509Certificate2? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        // Only a pure chain error on this host with a NotTimeValid status qualifies; name
        // mismatches or other errors are left alone.
        if (errors == SslPolicyErrors.RemoteCertificateChainErrors && certificate is not null && IsOurs(request) && chain is not null && chain.ChainStatus.Any(chunk => chunk.Status.HasFlag(X509ChainStatusFlags.NotTimeValid)))
        {
            var now = DateTimeOffset.UtcNow;
            var notBefore = new DateTimeOffset(certificate.NotBefore.ToUniversalTime(), TimeSpan.Zero);
            var notAfter = new DateTimeOffset(certificate.NotAfter.ToUniversalTime(), TimeSpan.Zero);
            // The leaf certificate's own dates confirm the case, since NotTimeValid may come from
            // another chain element, in which case nothing is recorded.
            if (now < notBefore || now > notAfter)
            {
                // No server time is known from a certificate, so difference and server time stay
                // null.
                Record(new ClockStatus(null, now, null, true));
            }
        }

        // Recording does not change the outcome: the connection is accepted only when there are no
        // policy errors.
        return errors == SslPolicyErrors.None;
    }

    private sealed class ClockSyncHandler : DelegatingHandler
    {
        public ClockSyncHandler(HttpMessageHandler handler)
            : base(handler)
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            if (response.Headers.Date is DateTimeOffset date && IsOurs(request))
            {
                var now = DateTimeOffset.UtcNow;
                // Date headers carry whole seconds, so half a second is added to estimate the
                // middle of that second; with server 12:00:10 and local 12:00:00 the difference is
                // +10.5 seconds, positive meaning the server is ahead.
                var server = date.ToUniversalTime() + TimeSpan.FromMilliseconds(500);
                Record(new ClockStatus(server - now, now, server, false));
            }

            return response;
        }
    }

    private enum DriftUnit
    {
        Minutes = 0,
        Hours = 1,
        Days = 2,
    }
}
