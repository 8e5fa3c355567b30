/*
 * Login outcome records: the token to send, its owner's details and the venue code.
 */
namespace Daldatra.Core;

/// <summary>What a successful login gives the client: a bearer token and who it belongs to.</summary>
public sealed record LoginResult(
    string PersonalAccessToken,
    AuthenticatedUser User,
    string VenueCode);

public sealed record AuthenticatedUser(
    string Id,
    string Email,
    string Name,
    string Role);
