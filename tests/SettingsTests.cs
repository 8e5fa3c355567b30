/*
 * Job 8, settings: the server address the app starts with, the printer kept per venue, the test
 * print SettingsScreen builds, and sign-out.
 */
using Daldatra.Core;
using Daldatra.Printing;

namespace Daldatra.Tests;

public sealed class SettingsTests
{
    [Fact]
    public void Settings_show_the_configured_server_print_a_test_slip_and_sign_out()
    {
        using var folder = new TempFolder();
        // The environment variable is process-wide, so the old value is restored in finally.
        // DefaultBaseAddress is expected to take its value, with a trailing slash added.
        var previous = Environment.GetEnvironmentVariable("DALDATRA_API_URL");
        Environment.SetEnvironmentVariable("DALDATRA_API_URL", "http://localhost:5080");
        try
        {
            var client = new DaldatraApiClient(DaldatraApiClient.DefaultBaseAddress, new HttpClient(new FakeServer()));
            Assert.Equal("http://localhost:5080/", client.BaseAddress.ToString());
        }
        finally
        {
            Environment.SetEnvironmentVariable("DALDATRA_API_URL", previous);
        }

        var printers = new PrinterSettings(Path.Combine(folder.Path, "printers"));
        printers.Set("DEMO01", "POS-80");
        var printer = new KeepingPrinter();
        // The test slip needs only brand, transaction code, sale time and payment method. It is
        // sent to the queue saved for the venue.
        printer.Print(printers.Get("DEMO01")!, new ReceiptBuilder().Build(new ReceiptRequest
        {
            Brand = new ReceiptBrand { Name = "DALDATRA · Cetak percobaan", Address = "Uji printer" },
            TransactionCode = "TES",
            SoldAt = DateTimeOffset.Now,
            PaymentMethod = "cash",
        }));
        Assert.Equal("POS-80", printer.Printed.Single().Queue);
        // The transaction code is right-aligned on the same row as its label.
        Assert.Contains("KODE TIKET                   TES", Ascii.Of(printer.Printed.Single().Document));

        var settings = new TenantKeyedSettings(folder.Path, new TestProtector());
        settings.SetToken("DEMO01", "tok-1");
        // Sign-out clears the token but leaves LastCode in place.
        settings.ClearToken("DEMO01");
        Assert.Equal(("DEMO01", null), (settings.LastCode, settings.GetToken("DEMO01")));
    }
}
