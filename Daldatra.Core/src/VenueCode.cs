/*
 * Checks and normalizes the venue code a cashier types at sign-in: 3 to 30 letters and digits,
 * trimmed and upper-cased, so every store keyed by the code sees one spelling of it.
 */
namespace Daldatra.Core;

public static class VenueCode
{
    private const string Rule = "Kode venue hanya huruf dan angka, 3 sampai 30 karakter.";

    /// <summary>True when the trimmed code is 3 to 30 ASCII letters and digits; null is invalid.</summary>
    public static bool IsValid(string? code)
    {
        var trimmed = code?.Trim() ?? string.Empty;
        return trimmed.Length is >= 3 and <= 30 && trimmed.All(char.IsAsciiLetterOrDigit);
    }

    /// <summary>
    /// The trimmed, upper-case code; an invalid code throws ArgumentException carrying
    /// <see cref="Rule"/>, which the sign-in form shows as it is.
    /// </summary>
    public static string Normalize(string? code) =>
        IsValid(code) ? code!.Trim().ToUpperInvariant() : throw new ArgumentException(Rule);
}
