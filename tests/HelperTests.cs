/*
 * Job 10, the public helpers the screens rest on: money, role and verification labels, Jakarta
 * time, error descriptions, the catalogue cache and the till id.
 */
using Daldatra.Core;

namespace Daldatra.Tests;

public sealed class HelperTests
{
    /// <summary>
    /// Amounts round to whole rupiah before dot grouping: 1,234,567.5 prints 1.234.568 and 0.4
    /// prints 0. A negative sign comes after the Rp prefix.
    /// </summary>
    [Theory]
    [InlineData(1234567.5, "Rp 1.234.568")]
    [InlineData(0.4, "Rp 0")]
    [InlineData(-1500, "Rp -1.500")]
    public void Rupiah_rounds_to_whole_rupiah_with_dot_grouping(double amount, string text) =>
        Assert.Equal(text, Rupiah.Format((decimal)amount));

    [Fact]
    public void Money_labels_differ_only_in_the_missing_text()
    {
        // Both labels format a present amount the same way.
        Assert.Equal(("Rp 25.000", "Rp 25.000"), (MoneyLabels.Amount(25000), MoneyLabels.ExpectedCash(25000)));
        // A null amount prints a dash in the general label and a not-yet-available note in the
        // expected-cash label.
        Assert.Equal(("-", "Belum tersedia dari server"), (MoneyLabels.Amount(null), MoneyLabels.ExpectedCash(null)));
    }

    /// <summary>
    /// Known role codes map to Indonesian labels. Any other non-empty code, such as Admin or
    /// kasir_malam, passes through unchanged, and empty or null gets the fallback text.
    /// </summary>
    [Theory]
    [InlineData("super_admin", "Super admin")]
    [InlineData("ticket_officer", "Petugas tiket")]
    [InlineData("gate_checker", "Petugas gerbang")]
    [InlineData("finance_officer", "Petugas keuangan")]
    [InlineData("Admin", "Admin")]
    [InlineData("kasir_malam", "kasir_malam")]
    [InlineData("", "Peran tidak tersedia")]
    [InlineData(null, "Peran tidak tersedia")]
    public void Roles_read_in_Indonesian(string? role, string label) => Assert.Equal(label, RoleLabels.For(role));

    /// <summary>
    /// A null state reads the same as tidak_dihitung, and an unknown state is shown as a prefix
    /// followed by its raw value.
    /// </summary>
    [Theory]
    [InlineData("seimbang", "Seimbang")]
    [InlineData("selisih", "Selisih")]
    [InlineData("tidak_dihitung", "Belum dihitung")]
    [InlineData("nol_aktivitas", "Tanpa aktivitas kas")]
    [InlineData(null, "Belum dihitung")]
    [InlineData("aneh", "Status tidak dikenali: aneh")]
    public void Verification_states_read_in_Indonesian(string? state, string label) =>
        Assert.Equal(label, VerificationLabels.For(state));

    [Fact]
    public void Dates_and_clocks_are_in_Jakarta_time()
    {
        // 18:30 UTC is 01:30 at UTC+7, so the printed date moves to the next day.
        var evening = new DateTimeOffset(2026, 12, 14, 18, 30, 0, TimeSpan.Zero);
        Assert.Equal(("2026-12-15", "01:30 WIB"), (WibTime.Date(evening), WibTime.Clock(evening)));
        // A value that already carries the +7 offset keeps its calendar date.
        Assert.Equal("2026-12-14", WibTime.Date(new DateTimeOffset(2026, 12, 14, 23, 0, 0, TimeSpan.FromHours(7))));
    }

    /// <summary>
    /// Known codes replace the server message with fixed text. An unknown code falls back to the
    /// server message, and with no code and a blank message the generic text is used.
    /// </summary>
    [Theory]
    [InlineData("NOT_FOUND", "server text", "Data yang diminta tidak tersedia di venue ini.")]
    [InlineData("DRAWER_NOT_CLOSED", null, "Tutup laci kas sebelum mengakhiri shift.")]
    [InlineData("SOMETHING_NEW", "Pesan server", "Pesan server")]
    [InlineData(null, "  ", "Permintaan gagal.")]
    public void Error_codes_are_described_for_staff(string? code, string? serverMessage, string text) =>
        Assert.Equal(text, DaldatraApiException.Describe(code, serverMessage));

    [Fact]
    public void The_catalogue_cache_is_kept_per_venue_and_refuses_another_venues_file()
    {
        // The cache works in a temporary folder that is removed when the test ends.
        using var folder = new TempFolder();
        var cache = new TenantCache(folder.Path);
        var snapshot = new CatalogSnapshot([new VehicleType("vt-motor", "MOTOR", "Motor")],
            new CatalogPrices(25000, new Dictionary<string, decimal> { ["vt-motor"] = 5000 }), DateTimeOffset.UtcNow);

        Assert.Null(cache.Read("DEMO01").Catalog);
        // The venue code is saved in lowercase and read in uppercase. The tenant code read back is
        // that venue code, not the first value of the identity.
        cache.SaveCatalog("demo01", snapshot, new TenantIdentity("whatever", "Taman Demo"));
        var read = cache.Read("DEMO01");

        Assert.Equal(("DEMO01", "Taman Demo"), (read.Tenant!.Code, read.Tenant.Name));
        Assert.Equal("Motor", read.Catalog!.VehicleTypes.Single().Name);
        // A vehicle type with no price returns null rather than zero.
        Assert.Null(read.Catalog.Prices.ParkingFor("vt-mobil"));

        // A file copied to another venue's path is refused on read, so each file records which
        // venue it belongs to.
        File.Copy(cache.PathFor("DEMO01"), cache.PathFor("OTHER1"));
        Assert.Throws<TenantCacheCorruptException>(() => cache.Read("OTHER1"));
        // Saving over unreadable JSON throws and leaves the broken file exactly as it was.
        File.WriteAllText(cache.PathFor("DEMO01"), "{broken");
        Assert.Throws<TenantCacheCorruptException>(() => cache.SaveCatalog("DEMO01", snapshot, read.Tenant));
        Assert.Equal("{broken", File.ReadAllText(cache.PathFor("DEMO01")));
    }

    [Fact]
    public void The_till_id_is_derived_and_stable()
    {
        // The till id is till- followed by 16 lowercase hex digits, and repeated reads give the
        // same value.
        Assert.Matches("^till-[0-9a-f]{16}$", DeviceIdentity.Current);
        Assert.Equal(DeviceIdentity.Current, DeviceIdentity.Current);
    }
}
