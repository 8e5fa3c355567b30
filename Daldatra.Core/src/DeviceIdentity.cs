/*
 * Builds a till id by hashing the machine and user name, computes it once, then caches it.
 */
using System.Security.Cryptography;
using System.Text;

namespace Daldatra.Core;

/// <summary>
/// Derives a stable id for this till from the machine name and the signed-in user name.
///
/// <para>Derived rather than stored: no file to lose, and the id stays the same across
/// reinstalls on the same machine for the same user.</para>
/// </summary>
public static class DeviceIdentity
{
    private static string? _cached;

    public static string Current => _cached ??= Derive();

    private static string Derive()
    {
        // Renaming the machine or changing user gives a different id.
        string seed = Environment.MachineName + "|" + Environment.UserName;
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        // Keeps 8 of the 32 hash bytes: 16 lowercase hex digits after "till-", 21 characters in
        // all.
        return "till-" + Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
    }
}
