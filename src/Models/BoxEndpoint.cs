using System;

namespace FenmeTor.Windows.Models;

public enum EndpointError
{
    Empty,
    Invalid,
    InsecureTransport,
    CredentialsNotAllowed,
    PathNotAllowed,
    QueryNotAllowed
}

/// <summary>
/// Carries the EndpointError so callers can choose a message without parsing text.
/// </summary>
public sealed class EndpointException : Exception
{
    public EndpointException(EndpointError error) : base(error.ToString()) => Error = error;
    public EndpointError Error { get; }
}

public sealed class BoxEndpoint
{
    private BoxEndpoint(Uri uri)
    {
        Uri = uri;
        Origin = uri.GetLeftPart(UriPartial.Authority);
        Root = new Uri(Origin + "/", UriKind.Absolute);
        Health = new Uri(Origin + "/health", UriKind.Absolute);
        // The port is shown only when it is not the default, so box.example:8443 keeps it and
        // box.example has none.
        DisplayHost = uri.IsDefaultPort ? uri.IdnHost : $"{uri.IdnHost}:{uri.Port}";
    }

    public Uri Uri { get; }
    public string Origin { get; }
    public Uri Root { get; }
    public Uri Health { get; }
    public string DisplayHost { get; }

    public static BoxEndpoint Parse(string? input)
    {
        var normalized = (input ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            throw new EndpointException(EndpointError.Empty);
        }

        if (!normalized.Contains("://", StringComparison.Ordinal))
        {
            normalized = "https://" + normalized;
        }

        if (!Uri.TryCreate(normalized, UriKind.Absolute, out var parsed) || string.IsNullOrWhiteSpace(parsed.Host))
        {
            throw new EndpointException(EndpointError.Invalid);
        }

        if (!string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new EndpointException(EndpointError.InsecureTransport);
        }
        if (!string.IsNullOrEmpty(parsed.UserInfo))
        {
            throw new EndpointException(EndpointError.CredentialsNotAllowed);
        }
        // Query and fragment are checked before the path, so box.example/a?b reports
        // QueryNotAllowed.
        if (!string.IsNullOrEmpty(parsed.Query) || !string.IsNullOrEmpty(parsed.Fragment))
        {
            throw new EndpointException(EndpointError.QueryNotAllowed);
        }
        // Only an empty path or a single slash passes: box.example/ is accepted, box.example/app
        // is not.
        if (parsed.AbsolutePath is not "" and not "/")
        {
            throw new EndpointException(EndpointError.PathNotAllowed);
        }

        // Rebuilds from scheme and IDN host alone. Port 443 becomes -1, so the URI carries no
        // explicit port and differently written inputs give the same Origin.
        var builder = new UriBuilder(Uri.UriSchemeHttps, parsed.IdnHost)
        {
            Port = parsed.IsDefaultPort || parsed.Port == 443 ? -1 : parsed.Port,
            Path = string.Empty,
            Query = string.Empty,
            Fragment = string.Empty
        };

        return new BoxEndpoint(builder.Uri);
    }

    /// <summary>
    /// Scheme and host are compared case-insensitively, then the effective ports; relative URIs
    /// never match.
    /// </summary>
    public bool IsSameOrigin(Uri candidate)
    {
        if (!candidate.IsAbsoluteUri)
        {
            return false;
        }

        var candidatePort = EffectivePort(candidate);
        var ownPort = EffectivePort(Uri);
        return string.Equals(candidate.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(candidate.IdnHost, Uri.IdnHost, StringComparison.OrdinalIgnoreCase) &&
               candidatePort == ownPort;
    }

    /// <summary>
    /// A default port counts as 443. An http candidate's default of 80 would map to 443 too, but
    /// the scheme check still rejects it.
    /// </summary>
    private static int EffectivePort(Uri uri) => uri.IsDefaultPort ? 443 : uri.Port;
}
