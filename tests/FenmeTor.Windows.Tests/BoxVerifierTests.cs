using System.Net;
using System.Net.Sockets;
using FenmeTor.Windows.Models;
using FenmeTor.Windows.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Xunit;

namespace FenmeTor.Windows.Tests;

/// <summary>
/// Each case starts a real HTTPS server on loopback with the development certificate, which the
/// test process must trust (see README).
/// </summary>
public sealed class BoxVerifierTests
{
    private const string BoxJson = """{"ok":true,"service":"fenmetor"}""";

    [Fact]
    public async Task VerifyAcceptsABox()
    {
        await using var box = await StartAsync("box");
        using var verifier = new BoxVerifier();

        await verifier.VerifyAsync(EndpointOf(box), CancellationToken.None);
    }

    [Theory]
    [InlineData("status")]
    [InlineData("redirect")]
    [InlineData("not ok")]
    [InlineData("other service")]
    [InlineData("declared large")]
    [InlineData("streamed large")]
    [InlineData("not json")]
    public async Task VerifyRejectsWhatIsNotABox(string answer)
    {
        await using var box = await StartAsync(answer);
        using var verifier = new BoxVerifier();

        var exception = await Assert.ThrowsAsync<VerificationException>(
            () => verifier.VerifyAsync(EndpointOf(box), CancellationToken.None));

        Assert.Equal(VerificationFailure.NotABox, exception.Failure);
    }

    [Fact]
    public async Task VerifyReportsNetworkWhereNothingListens()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var verifier = new BoxVerifier();

        var exception = await Assert.ThrowsAsync<VerificationException>(
            () => verifier.VerifyAsync(BoxEndpoint.Parse($"localhost:{port}"), CancellationToken.None));

        Assert.Equal(VerificationFailure.Network, exception.Failure);
    }

    private static async Task<WebApplication> StartAsync(string answer)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps()));
        var app = builder.Build();
        app.Run(context => AnswerAsync(context, answer));
        await app.StartAsync();
        return app;
    }

    private static BoxEndpoint EndpointOf(WebApplication box) =>
        BoxEndpoint.Parse($"localhost:{new Uri(box.Urls.Single()).Port}");

    private static async Task AnswerAsync(HttpContext context, string answer)
    {
        var response = context.Response;
        switch (answer)
        {
            case "status":
                response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                await response.WriteAsync(BoxJson);
                break;
            case "redirect" when context.Request.Path == "/health":
                // The target answers as a Box, so only a followed redirect would be accepted.
                response.Redirect("/moved");
                break;
            case "not ok":
                await response.WriteAsync("""{"ok":false,"service":"fenmetor"}""");
                break;
            case "other service":
                await response.WriteAsync("""{"ok":true,"service":"other"}""");
                break;
            case "declared large":
                // The body never comes, and the answer is cut off after a while: only a refusal on
                // the declared length gives NotABox.
                response.ContentLength = 64 * 1024 + 1;
                await response.Body.FlushAsync();
                await Task.Delay(TimeSpan.FromSeconds(5), context.RequestAborted).ContinueWith(_ => { });
                break;
            case "streamed large":
                // Written without a length, so only the count of bytes read can refuse it.
                await response.WriteAsync(BoxJson.TrimEnd('}') + $",\"padding\":\"{new string('x', 64 * 1024)}\"}}");
                break;
            case "not json":
                await response.WriteAsync("<html></html>");
                break;
            default:
                await response.WriteAsync(BoxJson);
                break;
        }
    }
}
