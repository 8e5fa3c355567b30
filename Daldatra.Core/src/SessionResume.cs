/*
 * Decides at launch whether a saved sign-in can be reused: it reads the last venue code and that
 * code's token from settings, then asks the server for the catalog with that token. The answer
 * sorts the result into no saved session, restored, expired (token cleared, code kept) or offline
 * (token kept). The code is returned whenever one was saved.
 */
namespace Daldatra.Core;

/// <summary>What happened when a remembered session was looked for.</summary>
public enum SessionResumeOutcome
{
    /// <summary>There was no remembered session to return to.</summary>
    NoSavedSession,

    /// <summary>The remembered token still opens the remembered venue.</summary>
    Restored,

    /// <summary>
    /// The remembered token is gone — it was revoked, or it belonged to somebody
    /// else now. It has been discarded; the code is still pre-filled, because the
    /// venue is worth remembering even when the person is not.
    /// </summary>
    Expired,

    /// <summary>
    /// The bridge could not be reached, or refused for another reason. The
    /// remembered token is kept.
    /// </summary>
    Offline,
}

/// <param name="Token">Populated when the session was restored.</param>
/// <param name="VenueCode">Populated whenever it is known, including on expiry.</param>
/// <param name="Catalog">Populated when the session was restored.</param>
public sealed record SessionResumeResult(
    SessionResumeOutcome Outcome,
    string VenueCode,
    string Token,
    CatalogResponse Catalog);

/// <summary>
/// Restores the remembered session at launch, so a cashier who taps a sale the
/// same morning is not stopped at a sign-in screen first.
/// </summary>
/// <remarks>
/// The stored code and token are only a pre-fill. Their validity is what the
/// catalog call decides against the current server state: a token can be
/// revoked, or the code re-registered to another tenant, since the sign-in was
/// saved — so every stored value is verified before it is trusted.
/// </remarks>
public sealed class SessionResume
{
    private readonly DaldatraApiClient _client;
    /// <summary>
    /// Holds the last code and one token per code; this class only reads and clears tokens, never
    /// writes them.
    /// </summary>
    private readonly TenantKeyedSettings _settings;

    public SessionResume(DaldatraApiClient client, TenantKeyedSettings settings)
    {
        _client = client;
        _settings = settings;
    }

    public async Task<SessionResumeResult> TryResumeAsync(CancellationToken cancellationToken = default)
    {
        // With no last code there is nothing to pre-fill, so every field of the result is null.
        var code = _settings.LastCode;
        if (code is null)
            return new SessionResumeResult(SessionResumeOutcome.NoSavedSession, null, null, null);

        // A code without a token still comes back in the result, so the sign-in screen can be
        // pre-filled.
        var token = _settings.GetToken(code);
        if (token is null)
            return new SessionResumeResult(SessionResumeOutcome.NoSavedSession, code, null, null);

        CatalogResponse catalog;
        try
        {
            // The catalog call is the only check of the token; catch clauses are tried in order,
            // so an unauthorized answer clears the token before the network and general cases are
            // reached.
            catalog = await _client.GetCatalogAsync(token, cancellationToken);
        }
        catch (DaldatraApiException error) when (error.IsUnauthorized)
        {
            // Gone for good: revoked, or re-issued under a new tenant.
            _settings.ClearToken(code);
            return new SessionResumeResult(SessionResumeOutcome.Expired, code, null, null);
        }
        catch (DaldatraApiException error) when (error.IsNetworkFailure)
        {
            // A network failure returns the stored token but no catalog, so the caller must handle
            // a token that has nothing to open the sale screen on.
            return new SessionResumeResult(SessionResumeOutcome.Offline, code, token, null);
        }
        catch (DaldatraApiException)
        {
            // Any other refusal — a slot revoked with the token's permissions, a
            // venue suspended. The sale route still decides, but there is no
            // catalog to open the sale screen on, so the token is kept.
            return new SessionResumeResult(SessionResumeOutcome.Offline, code, token, null);
        }

        // The token still opens, but not the venue it was remembered for: a
        // different token was stored under this code. Never reveal it.
        if (!string.Equals(catalog.Tenant.Code, code, StringComparison.OrdinalIgnoreCase))
        {
            // The comparison ignores case, so a stored code of abc matches a tenant code of ABC;
            // only a real mismatch clears the token.
            _settings.ClearToken(code);
            return new SessionResumeResult(SessionResumeOutcome.Expired, code, null, null);
        }

        return new SessionResumeResult(SessionResumeOutcome.Restored, code, token, catalog);
    }
}
