/*
 * Turns one completed sale into the bytes for a set of printed receipts. Build checks the venue
 * name, then writes one entry slip per ticket code and finally one payment proof into a single
 * EscPosWriter. Each part ends with a cut, so the returned array prints as several separate papers
 * in one job. Slips carry a QR of the ticket code unless the code marks an offline ticket. The
 * payment proof lists quantity, parking, discounts and the total, plus money received and change
 * for cash; times go through JakartaText.
 */
using System.Globalization;
using Daldatra.Core;

namespace Daldatra.Printing;

public sealed record ReceiptBrand
{
    public required string Name { get; init; }
    public string? Address { get; init; }
}

/// <summary>
/// Amounts come in already computed and are printed as given, apart from the few derived rows in
/// AppendPaymentProof.
/// </summary>
public sealed class ReceiptRequest
{
    public required ReceiptBrand Brand { get; init; }
    public required string TransactionCode { get; init; }
    public DateTimeOffset SoldAt { get; set; }
    public string? Operator { get; init; }
    public int Quantity { get; set; } = 1;
    public decimal UnitPrice { get; set; }
    public decimal TicketTotal { get; set; }
    public decimal ParkingAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal TicketDiscount { get; set; }
    public int FreeTickets { get; set; }
    public decimal ParkingDiscount { get; set; }
    public string? PromotionName { get; set; }
    public string? ParkingPromotionName { get; set; }
    public string? ParkingLabel { get; set; }
    public string? PlateNumber { get; set; }
    public string? ParkingCode { get; set; }
    public required string PaymentMethod { get; set; }
    public string? CustomerName { get; init; }
    public decimal PaidAmount { get; set; }
    public decimal ChangeAmount { get; set; }
    public IReadOnlyList<string> TicketCodes { get; set; } = [];
}

/// <summary>
/// Builds receipts without an outside layout: everything is ESC/POS commands
/// sent straight to the spooler. One ticket slip per code, then one
/// payment proof.
/// </summary>
public sealed class ReceiptBuilder
{
    public const int PaperWidth = EscPosWriter.PaperWidth;

    private static readonly Dictionary<string, string> PaymentLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cash"] = "Tunai",
        ["qris"] = "QRIS",
        ["debit"] = "Debit",
        ["credit"] = "Kredit",
        ["transfer"] = "Transfer",
    };

    public byte[] Build(ReceiptRequest request)
    {
        // The name is sanitized first, so a name made only of spaces or control characters is
        // rejected too.
        var brand = Sanitize(request.Brand.Name);
        if (string.IsNullOrWhiteSpace(brand))
        {
            throw new ArgumentException("Nama venue wajib diisi sebelum struk dicetak.", nameof(request));
        }

        var writer = new EscPosWriter();
        // Initialize is sent once for the whole job; each later section sets its own alignment and
        // styles.
        writer.Initialize();

        // With no ticket codes the transaction code is used instead, so at least one slip always
        // prints.
        var codes = request.TicketCodes.Count > 0
            ? request.TicketCodes
            : [request.TransactionCode];

        for (var i = 0; i < codes.Count; i++)
        {
            // Position is one-based: the second of three codes prints "Pengunjung 2 dari 3".
            AppendTicketSlip(writer, request, brand, codes[i], i + 1, codes.Count);
        }

        AppendPaymentProof(writer, request, brand);

        return writer.ToArray();
    }

    private static void AppendTicketSlip(EscPosWriter writer, ReceiptRequest request, string brand, string code, int position, int total)
    {
        writer.AlignCenter();
        writer.Bold(true);
        writer.DoubleSize(true);
        writer.Text(brand);
        writer.DoubleSize(false);
        writer.Bold(false);

        if (!string.IsNullOrWhiteSpace(request.Brand.Address))
        {
            writer.Text(request.Brand.Address);
        }

        writer.Bold(true);
        writer.Text("TIKET MASUK");
        writer.Bold(false);
        writer.Divider();
        writer.Text(total > 1 ? $"Pengunjung {position} dari {total}" : "Pengunjung 1");

        // Codes starting with "OFF-", in any case, get a notice instead of a QR.
        if (IsProvisional(code))
        {
            writer.Bold(true);
            writer.Text("TIKET LURING");
            writer.Bold(false);
            writer.Text("Sinkronkan perangkat sebelum gate.");
        }
        else
        {
            writer.Qr(code, 6);
        }

        // Alignment switches to left for the rows and back to center for the footer; the next
        // section sets it again.
        writer.AlignLeft();
        writer.Row("KODE TIKET", code);
        writer.Row("Diterbitkan", JakartaText(request.SoldAt));
        writer.Divider();
        writer.AlignCenter();
        writer.Text("*** Tiket masuk berlaku 1x");
        writer.Text("*** Tunjukkan pada petugas gate");
        writer.Text("Simpan tiket ini sampai keluar.");
        writer.Cut();
    }

    private static void AppendPaymentProof(EscPosWriter writer, ReceiptRequest request, string brand)
    {
        writer.AlignCenter();
        writer.Bold(true);
        writer.DoubleSize(true);
        writer.Text(brand);
        writer.DoubleSize(false);
        writer.Bold(false);

        if (!string.IsNullOrWhiteSpace(request.Brand.Address))
        {
            writer.Text(request.Brand.Address);
        }

        writer.Bold(true);
        writer.Text("BUKTI PEMBAYARAN");
        writer.Bold(false);
        writer.Divider();

        writer.AlignLeft();
        writer.Row("No. Transaksi", request.TransactionCode);
        writer.Row("Tanggal", JakartaText(request.SoldAt));
        if (!string.IsNullOrWhiteSpace(request.Operator))
        {
            writer.Row("Petugas", request.Operator);
        }

        if (!string.IsNullOrWhiteSpace(request.CustomerName))
        {
            writer.Row("Nama", request.CustomerName);
        }

        if (request.FreeTickets > 0)
        {
            // Quantity 4 with FreeTickets 1 prints "1 tiket (bayar 3)".
            var paid = request.Quantity - request.FreeTickets;
            writer.Row("Jumlah tiket", $"{request.Quantity} org");
            writer.Row("Gratis", $"{request.FreeTickets} tiket (bayar {paid})");
        }
        else
        {
            writer.Row("Jumlah tiket", $"{request.Quantity} org");
        }

        writer.Divider();

        // Shows quantity times unit price as text, not a computed line total.
        writer.Row("Tiket", $"{request.Quantity} x {Rupiah.Format(request.UnitPrice)}");

        // A null label leaves out the whole parking block. An empty label still prints it as just
        // "Parkir", and "Motor" gives "Parkir Motor".
        if (request.ParkingLabel is not null)
        {
            var service = string.IsNullOrWhiteSpace(request.ParkingLabel) ? "Parkir" : "Parkir " + request.ParkingLabel;
            writer.Row(service, Rupiah.Format(request.ParkingAmount));

            if (!string.IsNullOrWhiteSpace(request.PlateNumber))
            {
                writer.Row("Plat", request.PlateNumber!);
            }

            if (!string.IsNullOrWhiteSpace(request.ParkingCode))
            {
                writer.Row("Kode parkir", request.ParkingCode!);
            }
        }

        if (request.TicketDiscount > 0)
        {
            // TicketTotal is taken as the amount after discount, so the normal price adds the
            // discount back: a total of 90000 with a discount of 10000 prints 100000.
            writer.Row("Tiket normal", Rupiah.Format(request.TicketTotal + request.TicketDiscount));
            var label = string.IsNullOrWhiteSpace(request.PromotionName) ? "Diskon" : request.PromotionName!;
            writer.Row(label, $"-{Rupiah.Format(request.TicketDiscount)}");
        }

        if (request.ParkingDiscount > 0)
        {
            var label = string.IsNullOrWhiteSpace(request.ParkingPromotionName) ? "Diskon parkir" : request.ParkingPromotionName!;
            writer.Row(label, $"-{Rupiah.Format(request.ParkingDiscount)}");
        }

        writer.Divider();
        writer.Bold(true);
        writer.Row("TOTAL BAYAR", Rupiah.Format(request.TotalAmount));
        writer.Bold(false);

        // Cash is matched without regard to case, like the label lookup below.
        var cash = string.Equals(request.PaymentMethod, "cash", StringComparison.OrdinalIgnoreCase);
        // With no paid amount given, the total stands in as money received; change is printed as
        // supplied, not computed.
        var received = request.PaidAmount > 0 ? request.PaidAmount : request.TotalAmount;
        if (cash)
        {
            writer.Row("Uang diterima", Rupiah.Format(received));
            writer.Row("Kembalian", Rupiah.Format(request.ChangeAmount));
        }

        // Methods not in the table are printed as stored.
        writer.Row("Metode bayar", PaymentLabels.TryGetValue(request.PaymentMethod, out var method) ? method : request.PaymentMethod);

        writer.Divider();
        writer.AlignCenter();
        writer.Text("Terima kasih");
        writer.Text("Tiket tidak dapat dicetak ulang.");
        writer.Cut();
    }

    private static bool IsProvisional(string code) =>
        code.StartsWith("OFF-", StringComparison.OrdinalIgnoreCase);

    public static string JakartaText(DateTimeOffset soldAt)
    {
        // The zone is looked up on every call, and FindSystemTimeZoneById throws if the system
        // cannot resolve it. Jakarta is UTC+7, so an instant at 03:30 UTC prints as 10:30 the same
        // day, as invariant day-month-year digits.
        var jakarta = TimeZoneInfo.FindSystemTimeZoneById("Asia/Jakarta");
        return TimeZoneInfo.ConvertTime(soldAt, jakarta).ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Public so ShiftReportBuilder uses the same sanitizer as receipts.
    /// </summary>
    public static string Sanitize(string value) => PrinterText.Sanitize(value);
}
