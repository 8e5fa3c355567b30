/*
 * Job 3, the update hint: the published release as LoginWindow reads it through UpdateChecker,
 * and DownloadToAsync fetching only from the server's own origin.
 */
using System.Net;
using System.Text;
using Daldatra.Core;

namespace Daldatra.Tests;

public sealed class UpdateTests
{
    [Fact]
    public async Task The_update_hint_shows_a_newer_release_fetched_without_a_token()
    {
        var server = new FakeServer
        {
            Reply = _ => FakeServer.Answer(HttpStatusCode.OK,
                """{"version":"1.0.20","changelog":"Struk baru.","downloadUrl":"http://venue.test/files/pos.zip"}"""),
        };

        // FetchAsync goes through the same client, so the request log below shows what
        // UpdateChecker sent.
        var latest = await new UpdateChecker(server.Client()).FetchAsync(CancellationToken.None);

        // Record equality compares the parsed version, the changelog text and the absolute
        // download Uri in one assertion.
        Assert.Equal(new LatestRelease(new Version(1, 0, 20), "Struk baru.", new Uri("http://venue.test/files/pos.zip")), latest);
        // Only a strictly greater version counts: 1.0.20 beats 1.0.19 but not itself or 1.1.0.
        Assert.True(latest.IsNewerThan(new Version(1, 0, 19)));
        Assert.False(latest.IsNewerThan(new Version(1, 0, 20)));
        Assert.False(latest.IsNewerThan(new Version(1, 1, 0)));
        // The request path keeps the /api-root segment of the base address ahead of
        // api/updates/latest.
        Assert.Equal("/api-root/api/updates/latest", server.Requests.Single().Path);
        Assert.Null(server.Requests.Single().Message.Headers.Authorization);
    }

    /// <summary>
    /// The cases are a "v"-prefixed version, a missing version and a relative download address.
    /// </summary>
    [Theory]
    [InlineData("""{"version":"v1.4","downloadUrl":"http://venue.test/a.zip"}""")]
    [InlineData("""{"downloadUrl":"http://venue.test/a.zip"}""")]
    [InlineData("""{"version":"1.4.2","downloadUrl":"files/a.zip"}""")]
    public async Task A_release_with_a_bad_version_or_address_is_refused(string body)
    {
        var server = new FakeServer { Reply = _ => FakeServer.Answer(HttpStatusCode.OK, body) };
        var refused = await Assert.ThrowsAsync<DaldatraApiException>(() => server.Client().GetLatestReleaseAsync());
        // A null StatusCode separates a refused body from an HTTP error status.
        Assert.Null(refused.StatusCode);
    }

    [Fact]
    public async Task DownloadTo_copies_a_file_from_the_servers_own_origin()
    {
        var server = new FakeServer
        {
            Reply = _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Encoding.ASCII.GetBytes("PKG")) },
        };
        using var destination = new MemoryStream();

        // An upper-case host with the explicit default port 80 still matches the base address's
        // origin.
        await server.Client().DownloadToAsync(new Uri("http://VENUE.test:80/files/pos.zip"), destination);

        Assert.Equal("PKG", Encoding.ASCII.GetString(destination.ToArray()));

        // Swapping Reply on the same server turns later requests into 404 answers.
        server.Reply = _ => FakeServer.Answer(HttpStatusCode.NotFound, "{}");
        var missing = await Assert.ThrowsAsync<DaldatraApiException>(() => server.Client().DownloadToAsync(new Uri("http://venue.test/x"), destination));
        // An HTTP failure keeps its status code, unlike the refused release bodies above.
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    /// <summary>
    /// Each case differs from the base address in exactly one part: host, scheme or port.
    /// </summary>
    [Theory]
    [InlineData("http://evil.test/files/pos.zip")]
    [InlineData("https://venue.test/files/pos.zip")]
    [InlineData("http://venue.test:8080/files/pos.zip")]
    public async Task DownloadTo_refuses_another_origin_before_any_request(string address)
    {
        var server = new FakeServer();
        var refused = await Assert.ThrowsAsync<DaldatraApiException>(() => server.Client().DownloadToAsync(new Uri(address), Stream.Null));
        Assert.Equal(UpdateOrigin.Rejection, refused.UserMessage);
        // No request is logged, so the origin check happens before anything is sent.
        Assert.Empty(server.Requests);
    }
}
