/*
 * Job 2, resume the saved session: SessionResume's outcomes over TenantKeyedSettings, and the
 * settings store itself.
 */
using System.Net;
using Daldatra.Core;

namespace Daldatra.Tests;

public sealed class SessionTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own folder and fake
    /// server. Dispose releases the folder afterwards.
    /// </summary>
    private readonly TempFolder _folder = new();
    private readonly FakeServer _server = new();
    private readonly TenantKeyedSettings _settings;

    /// <summary>
    /// TestProtector seals tokens on disk. A later test reopens the settings with a fresh
    /// TestProtector and still reads them back.
    /// </summary>
    public SessionTests() => _settings = new TenantKeyedSettings(_folder.Path, new TestProtector());

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// A new SessionResume is built on each call, so a test can change Reply and resume again
    /// against the same settings.
    /// </summary>
    private Task<SessionResumeResult> Resume() => new SessionResume(_server.Client(), _settings).TryResumeAsync();

    [Fact]
    public async Task A_saved_token_that_still_opens_its_venue_is_restored()
    {
        _settings.SetToken("demo01", "tok-1");
        // Both the saved code and the tenant code differ from DEMO01 only in case, yet the session
        // is still restored under DEMO01.
        _server.Reply = _ => FakeServer.Answer(HttpStatusCode.OK, SignInTests.Catalogue.Replace("DEMO01", "demo01"));

        var result = await Resume();

        Assert.Equal(SessionResumeOutcome.Restored, result.Outcome);
        Assert.Equal(("DEMO01", "tok-1", "Taman Demo"), (result.VenueCode, result.Token, result.Catalog.Tenant.Name));
        Assert.Equal("Bearer tok-1", _server.Requests.Single().Message.Headers.Authorization!.ToString());
    }

    /// <summary>
    /// A 401 and a catalogue for a different tenant both count as expiry. The token is deleted but
    /// LastCode keeps the venue.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, """{"error":"UNAUTHORIZED"}""")]
    [InlineData(HttpStatusCode.OK, """{"tenant":{"code":"OTHER1","name":"Lain"}}""")]
    public async Task A_revoked_token_or_another_venue_expires_the_token_and_keeps_the_code(HttpStatusCode status, string body)
    {
        _settings.SetToken("DEMO01", "tok-1");
        _server.Reply = _ => FakeServer.Answer(status, body);

        var result = await Resume();

        Assert.Equal((SessionResumeOutcome.Expired, "DEMO01", null), (result.Outcome, result.VenueCode, result.Token));
        Assert.False(_settings.HasToken("DEMO01"));
        Assert.Equal("DEMO01", _settings.LastCode);
    }

    [Fact]
    public async Task An_unreachable_or_refusing_server_keeps_the_token_offline()
    {
        _settings.SetToken("DEMO01", "tok-1");
        // A thrown HttpRequestException and a 500 both end as Offline, with the token kept and
        // Catalog null.
        _server.Reply = _ => throw new HttpRequestException("down");
        var offline = await Resume();

        _server.Reply = _ => FakeServer.Answer(HttpStatusCode.InternalServerError, "oops");
        var refused = await Resume();

        foreach (var result in new[] { offline, refused })
        {
            Assert.Equal((SessionResumeOutcome.Offline, "DEMO01", "tok-1"), (result.Outcome, result.VenueCode, result.Token));
            Assert.Null(result.Catalog);
        }
        Assert.Equal("tok-1", _settings.GetToken("DEMO01"));
    }

    [Fact]
    public async Task Nothing_saved_or_a_code_without_token_asks_for_sign_in_without_a_call()
    {
        // Resume runs twice here, once per tuple element. With nothing saved, both runs report no
        // session and a null code.
        Assert.Equal((SessionResumeOutcome.NoSavedSession, null), ((await Resume()).Outcome, (await Resume()).VenueCode));

        _settings.SetToken("DEMO01", "tok-1");
        // Setting and then clearing a token leaves LastCode but no token, which still asks for
        // sign-in. The empty Requests list shows that neither case calls the server.
        _settings.ClearToken("DEMO01");
        var result = await Resume();

        Assert.Equal((SessionResumeOutcome.NoSavedSession, "DEMO01"), (result.Outcome, result.VenueCode));
        Assert.Empty(_server.Requests);
    }

    [Fact]
    public void Settings_keep_one_sealed_token_per_venue_and_the_last_code()
    {
        // LastCode follows the latest SetToken, so OTHER1 stays LastCode even after its token is
        // cleared. The reopened lookups below use mixed case.
        _settings.SetToken("demo01", "tok-1");
        _settings.SetToken("OTHER1", "tok-2");
        _settings.ClearToken("OTHER1");

        var reopened = new TenantKeyedSettings(_folder.Path, new TestProtector());
        Assert.Equal("OTHER1", reopened.LastCode);
        Assert.False(reopened.HasToken("other1"));
        Assert.True(reopened.HasToken("Demo01"));
        Assert.Equal("tok-1", reopened.GetToken("DEMO01"));
        // The plain token text must not appear in settings.json, so what gets written is the
        // protector's output.
        Assert.DoesNotContain("tok-1", File.ReadAllText(Path.Combine(_folder.Path, "settings.json")));
    }

    [Fact]
    public void A_token_this_account_cannot_open_reads_as_none()
    {
        _settings.SetToken("DEMO01", "tok-1");
        var path = Path.Combine(_folder.Path, "settings.json");
        // Prefixing the stored DEMO01 value makes it unreadable to the protector. That must read
        // as no token rather than throw.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"DEMO01\": \"", "\"DEMO01\": \"AAAA"));

        Assert.Null(_settings.GetToken("DEMO01"));
        Assert.False(_settings.HasToken("DEMO01"));
    }
}
