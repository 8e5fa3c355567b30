/*
 * Maps reconciliation state codes to Indonesian text; null reads as not yet counted, while any
 * other unknown code is shown with its raw value.
 */
namespace Daldatra.Core;

/// <summary>
/// Verification status text in Indonesian, one source for every screen.
/// </summary>
public static class VerificationLabels
{
    public static string For(string? state) => state switch
    {
        "seimbang" => "Seimbang",
        "selisih" => "Selisih",
        "tidak_dihitung" => "Belum dihitung",
        "nol_aktivitas" => "Tanpa aktivitas kas",
        _ => state is null ? "Belum dihitung" : $"Status tidak dikenali: {state}",
    };
}
