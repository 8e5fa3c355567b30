/*
 * The app-update check: the release the server publishes, the checker the sign-in form runs, and
 * the origin rule that keeps DownloadToAsync on the venue server's own scheme, host and port.
 */
namespace Daldatra.Core;

public sealed record LatestRelease(Version Version, string Changelog, Uri DownloadUrl)
{
    public bool IsNewerThan(Version current) => Version > current;
}

/// <summary>Asks the venue server which release is current; no token needed.</summary>
public sealed class UpdateChecker
{
    private readonly DaldatraApiClient _client;

    public UpdateChecker(DaldatraApiClient client) => _client = client;

    public Task<LatestRelease> FetchAsync(CancellationToken cancellationToken) =>
        _client.GetLatestReleaseAsync(cancellationToken);
}

public static class UpdateOrigin
{
    public const string Rejection = "Alamat unduhan pembaruan bukan dari server DALDATRA.";

    /// <summary>
    /// True only for an absolute download address with the base address's scheme, host and port.
    /// </summary>
    public static bool IsAllowed(Uri baseAddress, Uri downloadUrl) =>
        downloadUrl.IsAbsoluteUri
        && string.Equals(baseAddress.Scheme, downloadUrl.Scheme, StringComparison.OrdinalIgnoreCase)
        && string.Equals(baseAddress.Host, downloadUrl.Host, StringComparison.OrdinalIgnoreCase)
        && baseAddress.Port == downloadUrl.Port;
}
