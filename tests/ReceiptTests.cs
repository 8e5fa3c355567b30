/*
 * Job 9, receipts: ReceiptBuilder's slips and payment proof, and the text and ESC/POS layout under
 * every printed document.
 */
using Daldatra.Core;
using Daldatra.Printing;

namespace Daldatra.Tests;

public sealed class ReceiptTests
{
    /// <summary>
    /// These are byte sequences the tests search for to count QR store commands and paper cuts in
    /// the output.
    /// </summary>
    private const string QrStore = "\u001d(k";
    private const string Cut = "\u001dVB\0";

    /// <summary>
    /// Quantity is at least one even with no codes, and both totals scale with the code count at
    /// 25,000 each. Cash paid is 100,000 with 25,000 change.
    /// </summary>
    private static ReceiptRequest Request(string method = "cash", params string[] codes) => new()
    {
        Brand = new ReceiptBrand { Name = "Taman Démo", Address = "Jl. Merdeka 1" },
        TransactionCode = "TRX-1",
        SoldAt = new DateTimeOffset(2026, 12, 15, 3, 30, 0, TimeSpan.Zero),
        Quantity = Math.Max(1, codes.Length),
        UnitPrice = 25000,
        TicketTotal = 25000m * Math.Max(1, codes.Length),
        TotalAmount = 25000m * Math.Max(1, codes.Length),
        PaymentMethod = method,
        PaidAmount = 100000,
        ChangeAmount = 25000,
        TicketCodes = codes,
    };

    private static string Build(ReceiptRequest request) => Ascii.Of(new ReceiptBuilder().Build(request));

    [Fact]
    public void Each_ticket_code_gets_its_own_slip_with_a_QR_then_one_payment_proof()
    {
        var text = Build(Request("cash", "T-01", "T-02", "T-03"));

        Assert.Equal(3, text.Split("TIKET MASUK").Length - 1);
        // Each slip stores a QR whose data ends in its own ticket code.
        Assert.Equal(3, text.Split(QrStore + "\u0007\u00001P0T-0").Length - 1);
        // There are four cuts: one after each of the three slips and one after the payment proof.
        Assert.Equal(4, text.Split(Cut).Length - 1);
        // Slips number visitors as a position out of the total.
        Assert.Contains("Pengunjung 2 dari 3", text);
        // The accented venue name prints folded to plain ASCII.
        Assert.Contains("Taman Demo", text);
        // A sale at 03:30 UTC prints as 10:30 Jakarta time, with the day first.
        Assert.Contains("Diterbitkan     15-12-2026 10:30", text);
        Assert.True(text.IndexOf("BUKTI PEMBAYARAN") > text.LastIndexOf("TIKET MASUK"));
        // The ticket row shows the quantity times the unit price.
        Assert.Contains("Tiket              3 x Rp 25.000", text);
        Assert.Contains("Uang diterima         Rp 100.000", text);
        Assert.Contains("Kembalian              Rp 25.000", text);
        Assert.Contains("Metode bayar               Tunai", text);
    }

    [Fact]
    public void Without_codes_one_slip_carries_the_transaction_code()
    {
        var text = Build(Request("qris"));

        // Without codes, one slip is printed with no out-of total and the transaction code as its
        // ticket code.
        Assert.Contains("Pengunjung 1\n", text);
        Assert.Contains("KODE TIKET                 TRX-1", text);
        // A QRIS sale prints no change row, even though the request carries change.
        Assert.DoesNotContain("Kembalian", text);
        Assert.Contains("Metode bayar                QRIS", text);
    }

    [Fact]
    public void An_offline_code_prints_the_offline_notice_instead_of_a_QR()
    {
        // The lowercase off- prefix is still recognised as offline, so the slip gets the notice
        // and no QR.
        var text = Build(Request("transfer-bank", "off-261215-01"));

        Assert.Contains("TIKET LURING", text);
        Assert.DoesNotContain(QrStore, text);
        // A payment method with no label is printed as given.
        Assert.Contains("Metode bayar       transfer-bank", text);
    }

    [Fact]
    public void Parking_discounts_and_free_tickets_get_their_rows()
    {
        var request = Request("cash", "T-01");
        request.ParkingLabel = "Motor";
        request.ParkingAmount = 5000;
        request.PlateNumber = "B 1234 XY";
        request.ParkingCode = "PRK-1";
        request.TicketDiscount = 10000;
        request.PromotionName = "Promo Libur";
        request.FreeTickets = 1;
        request.Quantity = 4;

        var text = Build(request);

        Assert.Contains("Parkir Motor            Rp 5.000", text);
        Assert.Contains("Plat                   B 1234 XY", text);
        Assert.Contains("Kode parkir                PRK-1", text);
        // The normal ticket price is the ticket total plus the discount: 25,000 + 10,000 = 35,000.
        Assert.Contains("Tiket normal           Rp 35.000", text);
        Assert.Contains("Promo Libur           -Rp 10.000", text);
        // With one free ticket out of four, three are paid.
        Assert.Contains("Gratis         1 tiket (bayar 3)", text);
        // Without a parking label, no parking rows appear.
        Assert.DoesNotContain("Parkir", Build(Request("cash", "T-01")));
    }

    [Fact]
    public void A_venue_name_that_sanitizes_to_nothing_is_refused()
    {
        var request = Request();
        // A name made only of a control character and whitespace sanitizes to empty and is
        // refused.
        Assert.Throws<ArgumentException>(() => new ReceiptBuilder().Build(new ReceiptRequest
        {
            Brand = new ReceiptBrand { Name = " \u0007\t" }, TransactionCode = "TRX-1", PaymentMethod = request.PaymentMethod,
        }));
    }

    [Theory]
    [InlineData("Kafé – “Ceria”…", "Kafe - \"Ceria\".")]
    [InlineData("  A\t\n  B\u0001  ", "A B")]
    [InlineData("Ærø × 3 ß", "Aro x 3 s")]
    [InlineData("東京", "??")]
    [InlineData("", "")]
    public void Text_is_folded_to_printable_ascii(string raw, string printed) =>
        Assert.Equal(printed, PrinterText.Sanitize(raw));

    [Theory]
    [InlineData("", 10, new[] { "" })]
    [InlineData("satu dua tiga", 8, new[] { "satu dua", "tiga" })]
    [InlineData("KODEPANJANGSEKALI", 8, new[] { "KODEPANJ", "ANGSEKAL", "I" })]
    [InlineData("abc defgh", 8, new[] { "abc", "defgh" })]
    public void Lines_wrap_at_spaces_and_cut_words_longer_than_a_line(string text, int width, string[] lines) =>
        Assert.Equal(lines, PrinterText.Wrap(text, width));

    [Fact]
    public void A_row_fills_the_paper_width_or_wraps_the_value_indented_under_its_label()
    {
        var writer = new EscPosWriter();
        // The label, two spaces and the 20-character value make 32 characters and fit on one line.
        // The 25-character value does not fit, so it goes on its own line indented two spaces.
        writer.Row("KODE TIKET", "ABCDEFGHIJKLMNOPQRST");
        writer.Row("KODE TIKET", "ABCDEFGHIJKLMNOPQRSTUVWXY");
        writer.Qr(new string('x', 20));

        var bytes = writer.ToArray();
        var text = Ascii.Of(bytes);
        Assert.StartsWith("KODE TIKET  ABCDEFGHIJKLMNOPQRST\nKODE TIKET\n  ABCDEFGHIJKLMNOPQRSTUVWXY\n", text);
        var store = text.IndexOf(QrStore + "\u0017\u00001P0", StringComparison.Ordinal);
        Assert.True(store > 0);
        // The QR is written last, so the output ends with this fixed trailing sequence after the
        // QR data.
        Assert.Equal(new byte[] { 0x1d, 0x28, 0x6b, 3, 0, 0x31, 0x51, 0x30, 0x0a }, bytes[^9..]);
    }
}
