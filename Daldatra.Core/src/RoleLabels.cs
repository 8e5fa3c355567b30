/*
 * Maps staff role codes to Indonesian display names.
 */
namespace Daldatra.Core;

/// <summary>
/// Role text in Indonesian from one source, so a raw role such as "super_admin" is never
/// shown to staff.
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
        // An empty or missing role is shown with a neutral text.
        null or "" => "Peran tidak tersedia",
        _ => role,
    };
}
