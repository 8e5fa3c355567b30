/*
 * Job 1, sign in: the client's login and catalogue calls joined as LoginWindow joins them, the
 * failures the form shows, and the venue code rule.
 */
using System.Net;
using Daldatra.Core;

namespace Daldatra.Tests;

public sealed class SignInTests
{
    /// <summary>
    /// Catalogue shared with the session tests. It has tenant code DEMO01, one vehicle type, and
    /// prices of 25000 per ticket and 5000 parking for "vt-motor".
    /// </summary>
    internal const string Catalogue = """
        {"tenant":{"code":"DEMO01","name":"Taman Demo","plan":"standard"},
         "vehicleTypes":[{"id":"vt-motor","code":"MOTOR","name":"Motor"}],
         "prices":{"ticket":25000,"parkingByVehicleType":{"vt-motor":5000}}}
        """;

    [Fact]
    public async Task SignIn_saves_the_token_and_caches_the_catalogue_after_the_access_check()
    {
        using var folder = new TempFolder();
        // Paths ending in auth/login get a token and a user. Every other path gets Catalogue.
        var server = new FakeServer
        {
            Reply = sent => FakeServer.Answer(HttpStatusCode.OK, sent.Path.EndsWith("auth/login")
                ? """{"personalAccessToken":"tok-1","user":{"id":"u1","email":"sari@demo.test","name":"Sari","role":"ticket_officer"}}"""
                : Catalogue),
        };
        var settings = new TenantKeyedSettings(folder.Path, new TestProtector());
        var cache = new TenantCache(Path.Combine(folder.Path, "cache"));

        // The token is saved only after the catalogue's tenant code matches the normalized code,
        // ignoring case. A mismatch fails the assert before anything is stored.
        var code = VenueCode.Normalize(" demo01 ");
        var login = await server.Client().LoginAsync(code, "sari@demo.test", "rahasia");
        var catalog = await server.Client().GetCatalogAsync(login.PersonalAccessToken);
        Assert.Equal(code, catalog.Tenant.Code, ignoreCase: true);
        settings.SetToken(code, login.PersonalAccessToken);
        // The snapshot is stamped with the current time and stored with the tenant identity under
        // the code. Reading DEMO01 back recovers the 5000 parking price.
        cache.SaveCatalog(code, catalog.ToSnapshot(DateTimeOffset.UtcNow), catalog.ToIdentity());

        var sentLogin = server.Requests[0];
        Assert.Equal("/api-root/api/auth/login", sentLogin.Path);
        Assert.Equal("DEMO01", sentLogin.Json.GetProperty("code").GetString());
        Assert.Equal("rahasia", sentLogin.Json.GetProperty("password").GetString());
        // The login carries the "windows" client header and no Authorization. The catalogue call
        // that follows uses the bearer token from the login reply.
        Assert.Equal("windows", sentLogin.Message.Headers.GetValues("x-daldatra-client").Single());
        Assert.Null(sentLogin.Message.Headers.Authorization);
        Assert.Equal("Bearer tok-1", server.Requests[1].Message.Headers.Authorization!.ToString());
        Assert.Equal(new AuthenticatedUser("u1", "sari@demo.test", "Sari", "ticket_officer"), login.User);
        Assert.Equal("DEMO01", login.VenueCode);
        Assert.Equal("tok-1", settings.GetToken("demo01"));
        Assert.Equal("DEMO01", settings.LastCode);
        Assert.Equal(5000, cache.Read("DEMO01").Catalog!.Prices.ParkingFor("vt-motor"));
    }

    [Fact]
    public async Task Login_failures_carry_the_message_and_status_the_form_shows()
    {
        var server = new FakeServer { Reply = _ => FakeServer.Answer(HttpStatusCode.Unauthorized, """{"error":"INVALID_CREDENTIALS","message":"bad"}""") };
        // A 401 maps to a fixed form message, while the server's error code and message remain
        // available separately.
        var refused = await Assert.ThrowsAsync<DaldatraApiException>(() => server.Client().LoginAsync("DEMO01", "a@b.c", "x"));
        Assert.Equal("Email atau sandi salah.", refused.UserMessage);
        Assert.Equal("INVALID_CREDENTIALS", refused.ErrorCode);
        Assert.Equal("bad", refused.ServerMessage);
        Assert.True(refused.IsUnauthorized);

        // A 200 with a blank token is still treated as a failure, and the exception keeps the OK
        // status.
        server.Reply = _ => FakeServer.Answer(HttpStatusCode.OK, """{"personalAccessToken":"  ","user":{}}""");
        var blank = await Assert.ThrowsAsync<DaldatraApiException>(() => server.Client().LoginAsync("DEMO01", "a@b.c", "x"));
        Assert.Equal(HttpStatusCode.OK, blank.StatusCode);

        server.Reply = _ => FakeServer.Answer(HttpStatusCode.Forbidden, """{"error":"FORBIDDEN"}""");
        var forbidden = await Assert.ThrowsAsync<DaldatraApiException>(() => server.Client().GetCatalogAsync("tok"));
        Assert.Equal(HttpStatusCode.Forbidden, forbidden.StatusCode);
    }

    [Fact]
    public async Task Login_refuses_a_bad_venue_code_before_any_request()
    {
        var server = new FakeServer();
        // Validation runs before sending, so an invalid code makes no request at all.
        var refused = await Assert.ThrowsAsync<ArgumentException>(() => server.Client().LoginAsync("ab", "a@b.c", "x"));
        Assert.Equal("Kode venue hanya huruf dan angka, 3 sampai 30 karakter.", refused.Message);
        Assert.Empty(server.Requests);
    }

    /// <summary>
    /// After trimming, a code needs 3 to 30 letters or digits. Hyphens, inner spaces and "é" fail,
    /// and the last two rows test exactly 30 and 31 characters.
    /// </summary>
    [Theory]
    [InlineData("abc", true)]
    [InlineData("  Venue123  ", true)]
    [InlineData("ab", false)]
    [InlineData("abc-1", false)]
    [InlineData("ven ue", false)]
    [InlineData("kafé1", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    [InlineData("A23456789012345678901234567890", true)]
    [InlineData("A234567890123456789012345678901", false)]
    public void VenueCode_accepts_three_to_thirty_letters_and_digits(string? code, bool valid)
    {
        Assert.Equal(valid, VenueCode.IsValid(code));
        // Valid codes normalize to their trimmed upper-case form, and invalid ones throw
        // ArgumentException.
        if (valid) Assert.Equal(code!.Trim().ToUpperInvariant(), VenueCode.Normalize(code));
        else Assert.Throws<ArgumentException>(() => VenueCode.Normalize(code));
    }
}
