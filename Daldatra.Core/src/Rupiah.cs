/*
 * Formats amounts as whole rupiah strings with Indonesian digit grouping.
 */
using System.Globalization;

namespace Daldatra.Core;

/// <summary>
/// Rupiah formatting: ID locale, period as the thousands separator, Rp
/// prefix, rounded to whole rupiah.
/// </summary>
public static class Rupiah
{
    private static readonly CultureInfo Indonesian = CultureInfo.GetCultureInfo("id-ID");

    /// <summary>
    /// Halves round away from zero before grouping, so 1234567.5 becomes "Rp 1.234.568".
    /// </summary>
    public static string Format(decimal amount) =>
        "Rp " + decimal.Round(amount, 0, MidpointRounding.AwayFromZero).ToString("#,##0", Indonesian);
}
