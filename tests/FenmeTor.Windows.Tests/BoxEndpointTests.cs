using FenmeTor.Windows.Models;
using Xunit;

namespace FenmeTor.Windows.Tests;

public sealed class BoxEndpointTests
{
    [Theory]
    [InlineData(" box.company.ru ", "https://box.company.ru", "box.company.ru")]
    [InlineData("https://Box.Company.ru/", "https://box.company.ru", "box.company.ru")]
    [InlineData("box.company.ru:443", "https://box.company.ru", "box.company.ru")]
    [InlineData("box.company.ru:8443", "https://box.company.ru:8443", "box.company.ru:8443")]
    public void ParseNormalisesAcceptedInput(string input, string origin, string displayHost)
    {
        var endpoint = BoxEndpoint.Parse(input);

        Assert.Equal(origin, endpoint.Origin);
        Assert.Equal(displayHost, endpoint.DisplayHost);
        Assert.Equal(origin + "/health", endpoint.Health.AbsoluteUri);
    }

    [Theory]
    [InlineData("   ", EndpointError.Empty)]
    [InlineData("http://box.company.ru", EndpointError.InsecureTransport)]
    [InlineData("https://user:pass@box.company.ru", EndpointError.CredentialsNotAllowed)]
    [InlineData("box.company.ru/app", EndpointError.PathNotAllowed)]
    [InlineData("box.company.ru?x", EndpointError.QueryNotAllowed)]
    [InlineData("box.company.ru#y", EndpointError.QueryNotAllowed)]
    [InlineData("box company", EndpointError.Invalid)]
    [InlineData("file:///box", EndpointError.Invalid)]
    public void ParseRejectsWithItsError(string input, EndpointError error)
    {
        var exception = Assert.Throws<EndpointException>(() => BoxEndpoint.Parse(input));

        Assert.Equal(error, exception.Error);
    }

    [Theory]
    [InlineData("https://BOX.company.ru/files/1", true)]
    [InlineData("https://box.company.ru:443/", true)]
    [InlineData("https://box.company.ru:8443/", false)]
    [InlineData("http://box.company.ru/", false)]
    [InlineData("https://other.company.ru/", false)]
    public void IsSameOriginKeepsToSchemeHostAndPort(string candidate, bool expected)
    {
        var endpoint = BoxEndpoint.Parse("box.company.ru");

        Assert.Equal(expected, endpoint.IsSameOrigin(new Uri(candidate)));
    }
}
