/*
 * Lays out the end-of-shift cash drawer report as one ESC/POS document ending in a single cut.
 * Build validates the venue name, then prints the header, shift times and drawer, the drawer
 * balances and a status banner. An optional sales summary follows when sales figures are present,
 * then the signature lines. Missing amounts in the balance section print as "-" so their rows
 * stay. A missing operator, time, drawer id or non-cash difference drops its row instead.
 */
using Daldatra.Core;

namespace Daldatra.Printing;

public sealed class ShiftReportRequest
{
    public required ReceiptBrand Brand { get; init; }
    public string? Operator { get; init; }
    public string? DrawerId { get; init; }
    public DateTimeOffset? OpenedAt { get; init; }
    public DateTimeOffset? ClosedAt { get; init; }
    public decimal OpeningAmount { get; init; }
    public decimal? ExpectedCash { get; init; }
    public decimal? ExpectedNonCash { get; init; }
    public decimal? ActualCash { get; init; }
    public decimal? CashDifference { get; init; }
    public decimal? NonCashDifference { get; init; }
    public string? DrawerStatus { get; init; }
    public MyShiftSales? Sales { get; init; }
    public DateTimeOffset PrintedAt { get; init; }
}

/// <summary>The ESC/POS drawer-closing report.</summary>
public sealed class ShiftReportBuilder
{
    public byte[] Build(ShiftReportRequest request)
    {
        var brand = ReceiptBuilder.Sanitize(request.Brand.Name);
        if (string.IsNullOrWhiteSpace(brand))
        {
            throw new ArgumentException("Nama venue wajib diisi sebelum laporan dicetak.", nameof(request));
        }

        var writer = new EscPosWriter();
        writer.Initialize();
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
        writer.Text("LAPORAN TUTUP LACI");
        writer.Bold(false);
        writer.Divider();
        writer.AlignLeft();

        if (!string.IsNullOrWhiteSpace(request.Operator)) writer.Row("Petugas", request.Operator);
        if (request.OpenedAt is { } opened) writer.Row("Buka", ReceiptBuilder.JakartaText(opened));
        if (request.ClosedAt is { } closed) writer.Row("Tutup", ReceiptBuilder.JakartaText(closed));
        if (!string.IsNullOrWhiteSpace(request.DrawerId)) writer.Row("Laci", request.DrawerId!);

        writer.Divider();
        writer.Row("Modal awal", Rupiah.Format(request.OpeningAmount));
        writer.Row("Penjualan tunai", Money(request.ExpectedCash));
        writer.Row("Penjualan non-tunai", Money(request.ExpectedNonCash));
        // Bold stays on through the difference rows; the banner below turns it on again.
        writer.Bold(true);
        // Expected balance is the opening amount plus expected cash sales: 500000 and 1250000 give
        // 1750000. Without expected cash the row shows "-".
        writer.Row("Saldo seharusnya", request.ExpectedCash is { } cash ? Rupiah.Format(request.OpeningAmount + cash) : "-");
        writer.Row("Saldo aktual", Money(request.ActualCash));
        // The cash difference row always prints, as "-" when unknown.
        writer.Row("Selisih tunai", Signed(request.CashDifference));
        if (request.NonCashDifference is not null)
            writer.Row("Selisih non-tunai", Signed(request.NonCashDifference));
        writer.Bold(false);
        writer.AlignCenter();
        writer.Bold(true);
        writer.Text(StatusLabel(request.DrawerStatus));
        writer.Bold(false);

        if (request.Sales is { } sales)
        {
            writer.AlignLeft();
            writer.Divider();
            writer.Bold(true);
            writer.Text("RINGKASAN SHIFT");
            writer.Bold(false);
            // Either time missing gives "-", even though those times are printed above only when
            // present.
            writer.Row("Durasi", Duration(request.OpenedAt, request.ClosedAt));
            writer.Row("Transaksi tiket", sales.TicketTransactions.ToString());
            writer.Row("Pengunjung", sales.TicketsSold.ToString());
            writer.Row("Transaksi parkir", sales.ParkingTransactions.ToString());
            writer.Row("Pendapatan tiket", Rupiah.Format(sales.TicketIncome));
            writer.Row("Pendapatan parkir", Rupiah.Format(sales.ParkingIncome));
            writer.Bold(true);
            writer.Row("TOTAL PENDAPATAN", Rupiah.Format(sales.TotalIncome));
            writer.Bold(false);
        }

        writer.Divider();
        writer.Row("Dicetak", ReceiptBuilder.JakartaText(request.PrintedAt));
        writer.AlignCenter();
        writer.Text("Tanda tangan");
        writer.Text("Petugas: ____________");
        writer.Text("Supervisor: ________");
        writer.Cut();
        return writer.ToArray();
    }

    /// <summary>
    /// An absent amount prints as "-" so the row stays on the report.
    /// </summary>
    private static string Money(decimal? value) => value is { } amount ? Rupiah.Format(amount) : "-";
    private static string Signed(decimal? value)
    {
        if (value is not { } amount) return "-";
        // Only negatives get a sign: -25000 prints "-" followed by the formatted 25000, while
        // positives and zero carry no "+".
        return (amount < 0 ? "-" : "") + Rupiah.Format(Math.Abs(amount));
    }

    /// <summary>
    /// Matched exactly and case-sensitively; any other value, including null, shows the generic
    /// banner.
    /// </summary>
    private static string StatusLabel(string? status) => status switch
    {
        "closed" => "** CLOSED **",
        "pending_audit" => "** PENDING AUDIT **",
        "open" => "** OPEN **",
        _ => "** LACI **",
    };

    private static string Duration(DateTimeOffset? openedAt, DateTimeOffset? closedAt)
    {
        if (openedAt is null || closedAt is null) return "-";

        var span = closedAt.Value - openedAt.Value;
        // A close time before the open time is clamped to zero, so the duration is never negative.
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        // Hours are the truncated total and so run past 24: 26 hours 5 minutes prints "26j 05m".
        return $"{(int)span.TotalHours}j {span.Minutes:D2}m";
    }
}
