/*
 * Checks over the network that an endpoint is a compatible Box before the window accepts it.
 * VerifyAsync sends one GET to the endpoint's health URI through the instance's single HttpClient,
 * with redirects and cookies off and a nine-second timeout. It caps the body size, parses the JSON
 * and checks the expected fields. Recognized failures become a VerificationException whose Failure
 * separates a reachable wrong server (NotABox) from transport trouble (Network).
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using FenmeTor.Windows.Models;

namespace FenmeTor.Windows.Services;

/// <summary>
/// Accepts a server only if GET /health returns 200 with a JSON object holding ok:true and service
/// "fenmetor".
/// </summary>
public sealed class BoxVerifier : IDisposable
{
    /// <summary>
    /// Caps the body at 65,536 bytes. It is checked against Content-Length and again after reading,
    /// because the header can be absent.
    /// </summary>
    private const int MaximumResponseBytes = 64 * 1024;

    private readonly HttpClient client;

    public BoxVerifier()
    {
        // With redirects off, a 301 or 302 from the health URI is a non-200 status and counts as
        // NotABox instead of being followed elsewhere.
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };
        client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(9) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("FenmeTorWindows/0.1.0");
    }

    public async Task VerifyAsync(BoxEndpoint endpoint, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, endpoint.Health);
            // Reading headers first lets the status and the declared length be rejected before the
            // body downloads.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // A missing Content-Length does not fail here; the pattern matches only a declared
            // length above the cap.
            if (response.StatusCode != HttpStatusCode.OK ||
                response.Content.Headers.ContentLength is > MaximumResponseBytes)
            {
                throw new VerificationException(VerificationFailure.NotABox);
            }

            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            if (bytes.Length > MaximumResponseBytes)
            {
                throw new VerificationException(VerificationFailure.NotABox);
            }

            // Malformed JSON throws JsonException, which is mapped below to NotABox.
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            // ok must be the JSON literal true, not the string "true" or the number 1, and service
            // must match exactly, including case.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("ok", out var ok) ||
                ok.ValueKind != JsonValueKind.True ||
                !root.TryGetProperty("service", out var service) ||
                service.ValueKind != JsonValueKind.String ||
                !string.Equals(service.GetString(), "fenmetor", StringComparison.Ordinal))
            {
                throw new VerificationException(VerificationFailure.NotABox);
            }
        }
        catch (VerificationException)
        {
            throw;
        }
        catch (JsonException exception)
        {
            throw new VerificationException(VerificationFailure.NotABox, exception);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // HttpClient reports its timeout as TaskCanceledException, so timeouts are reported as
            // Network; exceptions of other types propagate unwrapped.
            throw new VerificationException(VerificationFailure.Network, exception);
        }
    }

    /// <summary>
    /// Disposing the client also disposes the handler it was built with.
    /// </summary>
    public void Dispose() => client.Dispose();
}

public sealed class VerificationException : Exception
{
    /// <summary>
    /// Keeps the causing exception as InnerException when there is one.
    /// </summary>
    public VerificationException(VerificationFailure failure, Exception? innerException = null)
        : base(failure.ToString(), innerException) => Failure = failure;

    public VerificationFailure Failure { get; }
}

public enum VerificationFailure { Network, NotABox }
