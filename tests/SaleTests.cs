/*
 * Job 6, sell: quote and purchase as PosWindow sends them, the receipt composed and printed
 * through SalePrinter, the print log, and the pricing and printer rules under the sale screen.
 */
using System.Net;
using Daldatra.Core;
using Daldatra.Printing;
using Daldatra.WinUI;

namespace Daldatra.Tests;

/// <summary>
/// Each test builds its own fake server and printer and shares no state with the others. The fake's
/// Requests list keeps calls in the order they were sent, so later asserts index into it by
/// position.
/// </summary>
public sealed class SaleTests
{
    /// <summary>
    /// Purchase reply used by the cash-sale test. Its three ticket codes at 25000 each give
    /// ticketGross 75000, and adding parkingAmount 10000 gives totalAmount 85000. It is internal,
    /// so other classes in the test assembly can read it.
    /// </summary>
    internal const string Purchase = """
        {"ticketTransactionId":"TRX-1","ticketCodes":["T-01","T-02","T-03"],"parkingTransactionId":"PRK-1",
         "unitPrice":25000,"ticketGross":75000,"ticketDiscount":0,"ticketTotal":75000,"parkingAmount":10000,
         "totalAmount":85000,"freeTickets":0}
        """;

    [Fact]
    public async Task A_cash_sale_is_quoted_paid_once_printed_and_logged()
    {
        // Paths ending in "quote" get the quote body. Every other path, including the later
        // printer-log post, gets Purchase, so the log call's reply content is never checked here.
        var server = new FakeServer
        {
            Reply = sent => FakeServer.Answer(HttpStatusCode.OK, sent.Path.EndsWith("quote")
                ? """{"unitPrice":25000,"quantity":3,"issuedQuantity":3,"ticketGross":75000,"ticketTotal":75000,"parkingGross":10000,"parkingAmount":10000,"totalAmount":85000}"""
                : Purchase),
        };
        var client = server.Client();
        // One request object feeds both quote and purchase. The asserts expect the same JSON body
        // for both, with IdempotencyKey sent only as a header on the purchase and the unset
        // CustomerName left out of the body.
        var request = new PurchaseRequest { PaymentMethod = "cash", Quantity = 3, VehicleTypeId = "vt-mobil", PlateNumber = "B 1234 XY", IdempotencyKey = "key-1" };
        var printer = new KeepingPrinter();

        var quote = await client.QuoteAsync("tok", request);
        var sale = await client.PurchaseAsync("tok", request);
        // Compose is given 100000 as cash tendered against the 85000 total. The receipt should
        // therefore show paid 100000 and change 100000 − 85000 = 15000.
        var receipt = ReceiptComposer.Compose(sale, "Taman Demo", DateTimeOffset.UtcNow, "cash", "Mobil", "B 1234 XY", null, 100000).Receipt;
        // PrintResult returns an outcome instead of throwing. Its Queue, Succeeded and Error go
        // straight into the printer-log call on the next line.
        var outcome = new SalePrinter(printer).PrintResult(receipt, "DEMO01", "Taman Demo");
        await client.RecordPrinterLogAsync("tok", outcome.Queue, "till-1", outcome.Succeeded ? "success" : "failed", outcome.Error);

        Assert.Equal(85000m, quote.TotalAmount);
        Assert.Equal(server.Requests[0].Body, server.Requests[1].Body);
        Assert.Equal("""{"paymentMethod":"cash","quantity":3,"vehicleTypeId":"vt-mobil","plateNumber":"B 1234 XY"}""", server.Requests[1].Body);
        // The key travels only on the purchase. The quote sent from the same request must carry no
        // Idempotency-Key header.
        Assert.Equal("key-1", server.Requests[1].Message.Headers.GetValues("Idempotency-Key").Single());
        Assert.False(server.Requests[0].Message.Headers.Contains("Idempotency-Key"));
        Assert.Equal((15000m, 100000m, "TRX-1", 3), (receipt.ChangeAmount, receipt.PaidAmount, receipt.TransactionCode, receipt.Quantity));
        Assert.True(outcome.Succeeded);
        var printed = Ascii.Of(printer.Printed.Single().Document);
        // Splitting on the heading gives one more piece than there are occurrences, so Length − 1
        // counts the headings. With one per ticket, that is three here.
        Assert.Equal(3, printed.Split("TIKET MASUK").Length - 1);
        // The amount uses a dot as thousands separator and sits at a fixed column after the label.
        Assert.Contains("Kembalian              Rp 15.000", printed);
        Assert.Equal("/api-root/api/tenant/printers", server.Requests[2].Path);
        // The log body names the queue from the outcome, uses jobType "receipt", and writes
        // errorMessage as an explicit null on success.
        Assert.Equal("""{"deviceId":"till-1","printerName":"POS-80","jobType":"receipt","status":"success","errorMessage":null}""", server.Requests[2].Body);
    }

    /// <summary>
    /// Row one has no vehicle, so the plate "B 1" is dropped; the whitespace customer name is
    /// dropped too. Row two sends an empty plate because a vehicle is set. In both rows a null or
    /// empty key sends no header.
    /// </summary>
    [Theory]
    [InlineData(null, "B 1", " ", null, """{"paymentMethod":"qris","quantity":2}""")]
    [InlineData("vt-motor", null, "Budi", "", """{"paymentMethod":"qris","quantity":2,"vehicleTypeId":"vt-motor","plateNumber":"","customerName":"Budi"}""")]
    public async Task Vehicle_fields_go_only_with_a_vehicle_and_a_blank_key_sends_no_header(string? vehicle, string? plate, string? customer, string? key, string body)
    {
        // This reply has a single ticketCode and no amounts. The result's TotalAmount and
        // UnitPrice therefore stay null and HasMoney is false.
        var server = new FakeServer { Reply = _ => FakeServer.Answer(HttpStatusCode.OK, """{"ticketTransactionId":"TRX-9","ticketCode":"TC-9"}""") };

        var sale = await server.Client().PurchaseAsync("tok", new PurchaseRequest
        {
            PaymentMethod = "qris", Quantity = 2, VehicleTypeId = vehicle, PlateNumber = plate, CustomerName = customer, IdempotencyKey = key,
        });

        Assert.Equal(body, server.Requests.Single().Body);
        Assert.False(server.Requests.Single().Message.Headers.Contains("Idempotency-Key"));
        Assert.Equal(("TRX-9", "TC-9", null, null), (sale.TicketTransactionId, sale.TicketCode, sale.TotalAmount, sale.UnitPrice));
        Assert.False(sale.HasMoney);
    }

    /// <summary>
    /// With no vehicle the total is 3 × 25000 = 75000 and parking is 0. With "vt-motor" the
    /// catalogue's 5000 is added once, giving 80000. Doubles are used because decimal is not a
    /// valid attribute argument type, and they are cast back in the assert.
    /// </summary>
    [Theory]
    [InlineData(3, null, 75000, 0)]
    [InlineData(3, "vt-motor", 80000, 5000)]
    public void The_offline_quote_charges_parking_once_from_the_catalogue(int quantity, string? vehicle, double total, double parking)
    {
        var quote = OfflineQuote.FromCatalog(Catalog(25000), quantity, vehicle)!;
        Assert.Equal(((decimal)total, (decimal)parking, quantity, 0m), (quote.TotalAmount, quote.ParkingAmount, quote.IssuedQuantity, quote.TicketDiscount));
    }

    [Fact]
    public void No_offline_quote_without_a_price_a_known_vehicle_or_a_ticket()
    {
        // Each call is null for a different reason: zero tickets, a zero ticket price, and a
        // vehicle id absent from ParkingByVehicleType.
        Assert.Null(OfflineQuote.FromCatalog(Catalog(25000), 0, null));
        Assert.Null(OfflineQuote.FromCatalog(Catalog(0), 1, null));
        Assert.Null(OfflineQuote.FromCatalog(Catalog(25000), 1, "vt-bus"));
    }

    /// <summary>
    /// The only parking price here is "vt-motor" at 5000. ParkingByVehicleType is filled by a
    /// collection initializer, which adds to a dictionary the property must already hold.
    /// </summary>
    private static CatalogResponse Catalog(decimal ticket) => new()
    {
        Prices = new CatalogResponsePrices { Ticket = ticket, ParkingByVehicleType = { ["vt-motor"] = 5000 } },
    };

    [Fact]
    public void The_sale_total_adds_parking_once_and_refuses_bad_input()
    {
        // 3 × 50000 + 10000 = 160000, so parking is added once, not per ticket. A zero quantity, a
        // negative price and a negative parking amount each throw ArgumentOutOfRangeException.
        Assert.Equal(160000m, SaleTotal.Compute(3, 50000, 10000));
        Assert.Equal(50000m, SaleTotal.Compute(1, 50000, null));
        Assert.Throws<ArgumentOutOfRangeException>(() => SaleTotal.Compute(0, 50000, null));
        Assert.Throws<ArgumentOutOfRangeException>(() => SaleTotal.Compute(1, -1, null));
        Assert.Throws<ArgumentOutOfRangeException>(() => SaleTotal.Compute(1, 1, -1));
    }

    /// <summary>
    /// Uppercase "CASH" still counts as cash: 20 tendered on 12.5 gives paid 20 and change 7.5.
    /// Cash below the total reports paid 12.5 with no change. A non-cash method ignores the
    /// tendered amount, and no tendered amount pays exactly the total.
    /// </summary>
    [Theory]
    [InlineData("CASH", 20.0, 20.0, 7.5)]
    [InlineData("cash", 10.0, 12.5, 0.0)]
    [InlineData("qris", 20.0, 12.5, 0.0)]
    [InlineData("cash", null, 12.5, 0.0)]
    public void The_receipt_takes_cash_over_the_total_as_paid_and_gives_change(string method, double? cash, double paid, double change)
    {
        // An empty ticket-code list with a blank TicketCode still gives Quantity 1. The
        // TransactionCode comes from the transaction id.
        var sale = new PurchaseResult("TRX-1", [], null, 12.5m, 12.5m, 0m, 12.5m) { TicketCode = " " };
        var receipt = ReceiptComposer.Compose(sale, "Taman", DateTimeOffset.UtcNow, method, null, null, null, (decimal?)cash).Receipt;
        Assert.Equal(((decimal)paid, (decimal)change, "TRX-1", 1), (receipt.PaidAmount, receipt.ChangeAmount, receipt.TransactionCode, receipt.Quantity));
    }

    [Fact]
    public void A_sale_without_amounts_composes_no_receipt()
    {
        // The only difference from the sales in the other tests is a null sixth argument where
        // they pass 0. That alone leaves Receipt null, while Result is the very instance passed
        // in.
        var sale = new PurchaseResult("TRX-1", ["T-01"], null, 25000, 25000, null, 25000);
        var completed = ReceiptComposer.Compose(sale, "Taman", DateTimeOffset.UtcNow, "cash", null, null, null);
        Assert.Same(sale, completed.Result);
        Assert.Null(completed.Receipt);
    }

    [Fact]
    public void A_printer_fault_or_a_blank_venue_name_becomes_a_failed_outcome()
    {
        var sale = new PurchaseResult("TRX-1", ["T-01"], null, 25000, 25000, 0, 25000);
        var receipt = ReceiptComposer.Compose(sale, "Taman", DateTimeOffset.UtcNow, "qris", null, null, null).Receipt;
        // The fake throws Failure when printing. PrintResult turns it into an outcome with
        // Succeeded false, Error set to the exception message, and Queue still naming the printer.
        var printer = new KeepingPrinter { Failure = new PrinterException("Printer 'POS-80' tidak siap.") };

        var jammed = new SalePrinter(printer).PrintResult(receipt, "DEMO01", "Taman");
        // With the fault cleared, the blank venue name alone makes the second print fail. Printed
        // staying empty shows that neither attempt reached the printer.
        printer.Failure = null;
        var unnamed = new SalePrinter(printer).PrintResult(receipt, "DEMO01", "  ");

        Assert.Equal(("POS-80", "Printer 'POS-80' tidak siap.", false), (jammed.Queue, jammed.Error, jammed.Succeeded));
        Assert.False(unnamed.Succeeded);
        Assert.Empty(printer.Printed);
        // Print is the short form: it returns null when printing fails and the queue name when it
        // succeeds.
        Assert.Null(new SalePrinter(new KeepingPrinter { Failure = new PrinterException("x") }).Print(receipt, "DEMO01", "Taman"));
        Assert.Equal("POS-80", new SalePrinter(printer).Print(receipt, "DEMO01", "Taman"));
    }

    [Fact]
    public void The_printer_is_kept_per_venue_and_falls_back_to_the_default()
    {
        // The venue code is matched without regard to case, and the saved printer name is trimmed
        // before storing.
        using var folder = new TempFolder();
        var printers = new PrinterSettings(folder.Path);

        printers.Set("demo01", "  POS-80  ");
        Assert.Equal("POS-80", printers.Get("DEMO01"));
        Assert.Equal("POS-80", printers.Resolve("Demo01", () => "Default"));
        Assert.Equal("Default", printers.Resolve("OTHER1", () => "Default"));
        // A blank printer name is refused instead of being saved.
        Assert.Throws<ArgumentException>(() => printers.Set("DEMO01", " "));

        // A hand-written file holding only whitespace reads back as no printer. Clear removes a
        // saved printer.
        File.WriteAllText(Path.Combine(folder.Path, "OTHER1.txt"), " \n");
        Assert.Null(printers.Get("OTHER1"));
        printers.Clear("DEMO01");
        Assert.Null(printers.Get("DEMO01"));
    }
}
