/*
 * Maps staff role codes to Indonesian display names.
 */
namespace Daldatra.Core;

/// <summary>
/// Teks peran dalam Bahasa Indonesia — satu sumber, jadi peran "super_admin" tidak
/// pernah terlihat mentah ke petugas.
/// </summary>
public static class RoleLabels
{
    /// <summary>
    /// Codes match exactly, so case matters; null and empty share a neutral label, and any other
    /// unknown role is returned unchanged, so "Admin" shows as-is.
    /// </summary>
    public static string For(string? role) => role switch
    {
        "super_admin" => "Super admin",
        "admin" => "Admin",
        "ticket_officer" => "Petugas tiket",
        "gate_checker" => "Petugas gerbang",
        "finance_officer" => "Petugas keuangan",
        // Peran kosong atau tidak ada ditampilkan dengan teks netral.
        null or "" => "Peran tidak tersedia",
        _ => role,
    };
}
