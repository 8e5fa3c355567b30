/*
 * Job 7, the offline sale: queued with provisional OFF- codes and printed as PosWindow does it,
 * replayed on the next refresh through SaleSyncService as ShiftWindow runs it, and the queue file.
 */
using System.Net;
using Daldatra.Core;
using Daldatra.WinUI;

namespace Daldatra.Tests;

public sealed class OfflineTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and queue file,
    /// and Dispose removes them.
    /// </summary>
    private readonly TempFolder _folder = new();
    private readonly PendingSaleStore _store;
    private readonly FakeServer _server = new();

    /// <summary>
    /// The queue file sits in a pending subfolder, named by venue code. The corrupt-file test
    /// writes to this same path.
    /// </summary>
    public OfflineTests() => _store = new PendingSaleStore(Path.Combine(_folder.Path, "pending", "DEMO01.json"));

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// A cash sale of two tickets with provisional codes, no attempts yet and no permanent failure.
    /// Only the key differs between sales.
    /// </summary>
    private static PendingSale Sale(string key) => new(
        key, "cash", 2, "vt-motor", "B 1", null, 25000, 50000, 0, 50000, 5000, 0, 5000, 55000, 0, null!, null!,
        "OFF-261215093000", ["OFF-261215093000-01", "OFF-261215093000-02"], DateTimeOffset.UtcNow, 0, "offline", false);

    /// <summary>
    /// When no callback is passed, the service receives null for onReplayed.
    /// </summary>
    private Task<SaleSyncReport> Sync(Func<SaleSyncSuccess, Task<bool>>? onReplayed = null) =>
        new SaleSyncService(_server.Client(), _store).SyncAsync("tok", "DEMO01", default, onReplayed!);

    [Fact]
    public async Task An_offline_sale_prints_provisional_tickets_and_is_replayed_and_reprinted_later()
    {
        var printer = new KeepingPrinter();
        var salePrinter = new SalePrinter(printer);
        // Throwing from the handler makes the purchase fail as a network failure, which is the
        // case that puts a sale in the offline queue.
        _server.Reply = _ => throw new HttpRequestException("no route");
        // The offline quote comes from the catalogue ticket price alone: 2 x 25,000.
        var quote = OfflineQuote.FromCatalog(new CatalogResponse { Prices = new CatalogResponsePrices { Ticket = 25000 } }, 2, null)!;
        var request = new PurchaseRequest { PaymentMethod = "cash", Quantity = 2, IdempotencyKey = "key-1" };

        var failure = await Assert.ThrowsAsync<DaldatraApiException>(() => _server.Client().PurchaseAsync("tok", request));
        Assert.True(failure.IsNetworkFailure);
        // Provisional codes count from 1 with two digits, one code per issued ticket.
        var codes = Enumerable.Range(1, quote.IssuedQuantity).Select(index => $"OFF-261215093000-{index:D2}").ToArray();
        // The queued sale keeps the purchase's idempotency key and the paid amount of 60,000, so
        // the later receipt can show change.
        _store.Add(new PendingSale("key-1", "cash", 2, null!, null, null, quote.UnitPrice, quote.TicketGross, quote.TicketDiscount,
            quote.TicketTotal, quote.ParkingGross, quote.ParkingDiscount, quote.ParkingAmount, quote.TotalAmount, quote.FreeTickets,
            quote.PromotionName!, quote.ParkingPromotionName!, "OFF-261215093000", codes, DateTimeOffset.UtcNow, 0, failure.UserMessage, false)
        { PaidAmount = 60000 });
        var provisional = new PurchaseResult("OFF-261215093000", codes, null, quote.UnitPrice, quote.TicketTotal, quote.ParkingAmount, quote.TotalAmount);
        var offlineReceipt = ReceiptComposer.Compose(provisional, "Taman", DateTimeOffset.UtcNow, "cash", null, null, null, 60000).Receipt;
        Assert.True(salePrinter.PrintResult(offlineReceipt, "DEMO01", "Taman").Succeeded);
        // Each of the two provisional slips carries the offline notice exactly once.
        Assert.Equal(2, Ascii.Of(printer.Printed[0].Document).Split("TIKET LURING").Length - 1);

        _server.Reply = _ => FakeServer.Answer(HttpStatusCode.OK,
            """{"ticketTransactionId":"TRX-7","ticketCodes":["T-71","T-72"],"unitPrice":25000,"ticketTotal":50000,"parkingAmount":0,"totalAmount":50000}""");
        // The callback rebuilds the receipt from the server result and the sale's stored details,
        // then returns whether it printed. A true result lets the sale leave the queue.
        var report = await Sync(success =>
        {
            var receipt = ReceiptComposer.Compose(success.Result, "Taman", success.Sale.CreatedAt, success.Sale.PaymentMethod,
                null, success.Sale.PlateNumber, success.Sale.CustomerName, success.Sale.PaidAmount).Receipt;
            return Task.FromResult(salePrinter.PrintResult(receipt, "DEMO01", "Taman").Succeeded);
        });

        // The replay is the second request, and it carries the same Idempotency-Key header as the
        // failed purchase.
        Assert.Equal("key-1", _server.Requests[1].Message.Headers.GetValues("Idempotency-Key").Single());
        Assert.Equal((1, 0, 0, 0), (report.Synced, report.Failed, report.Waiting, report.Refused));
        Assert.Equal("TRX-7", report.Successes.Single().Result.TicketTransactionId);
        Assert.Empty(_store.Load());
        var reprinted = Ascii.Of(printer.Printed[1].Document);
        Assert.Contains("T-72", reprinted);
        Assert.DoesNotContain("TIKET LURING", reprinted);
        // Change is the stored paid amount less the server total: 60,000 - 50,000 = 10,000.
        Assert.Contains("Kembalian              Rp 10.000", reprinted);
    }

    /// <summary>
    /// Server busy, rate limited, timed out and unauthorized are all treated as retryable.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.ServiceUnavailable)]
    [InlineData(HttpStatusCode.TooManyRequests)]
    [InlineData(HttpStatusCode.RequestTimeout)]
    [InlineData(HttpStatusCode.Unauthorized)]
    public async Task An_ambiguous_answer_backs_off_and_stops_the_drain(HttpStatusCode status)
    {
        _store.Add(Sale("a"));
        _store.Add(Sale("b"));
        _server.Reply = _ => FakeServer.Answer(status, "{}");

        var started = DateTimeOffset.UtcNow;
        var report = await Sync();
        var first = _store.Load()[0];

        // The drain stops after the first retryable answer, so the second sale is never sent.
        Assert.Single(_server.Requests);
        // Both sales count as waiting: the one just tried and the one never reached.
        Assert.Equal((0, 1, 2, 0), (report.Synced, report.Failed, report.Waiting, report.Refused));
        Assert.Equal((1, false), (first.Attempts, first.PermanentlyFailed));
        // The next attempt is scheduled about 30 seconds after the failure.
        Assert.InRange(first.NextAttemptAt!.Value, started.AddSeconds(29), DateTimeOffset.UtcNow.AddSeconds(30));

        // On the second run the first sale is still backing off and is skipped, so only the second
        // sale is sent.
        await Sync();
        Assert.Equal(new[] { "a", "b" }, _server.Requests.Select(sent => sent.Message.Headers.GetValues("Idempotency-Key").Single()));
    }

    [Fact]
    public async Task A_drain_its_caller_cancels_is_cancelled_and_records_no_attempt()
    {
        _store.Add(Sale("a"));
        using var cancel = new CancellationTokenSource();
        // The handler cancels the caller's token and then throws TaskCanceledException.
        _server.Reply = _ => { cancel.Cancel(); throw new TaskCanceledException(); };

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => new SaleSyncService(_server.Client(), _store).SyncAsync("tok", "DEMO01", cancel.Token));

        // A cancelled drain leaves the sale untouched, with no attempt counted and no retry time
        // set.
        var kept = _store.Load().Single();
        Assert.Equal((0, null), (kept.Attempts, kept.NextAttemptAt));
    }

    [Fact]
    public async Task A_settled_refusal_is_marked_and_the_drain_goes_on()
    {
        _store.Add(Sale("a"));
        _store.Add(Sale("b"));
        // Only sale a is refused, with 400 INVALID_INPUT, and sale b succeeds.
        _server.Reply = sent => sent.Message.Headers.GetValues("Idempotency-Key").Single() == "a"
            ? FakeServer.Answer(HttpStatusCode.BadRequest, """{"error":"INVALID_INPUT"}""")
            : FakeServer.Answer(HttpStatusCode.OK, SaleTests.Purchase);

        var report = await Sync();
        var again = await Sync();

        // The refusal does not stop the drain. Sale b is synced, and sale a stays as the one
        // remaining sale, counted as failed and refused.
        Assert.Equal((1, 1, 1, 0, 1), (report.Synced, report.Failed, report.Remaining, report.Waiting, report.Refused));
        var refused = _store.Load().Single();
        // A permanent refusal stores the staff message for the error code and has no retry time.
        Assert.Equal(("a", true, "Data yang dikirim tidak valid.", null), (refused.Key, refused.PermanentlyFailed, refused.LastError, refused.NextAttemptAt));
        // The second run sends nothing, yet it still reports the refused sale as failed and
        // refused.
        Assert.Equal(2, _server.Requests.Count);
        Assert.Equal((0, 1, 1), (again.Synced, again.Failed, again.Refused));
    }

    [Fact]
    public async Task A_sale_whose_ticket_did_not_print_is_kept_and_reprinted_without_being_sent_again()
    {
        _store.Add(Sale("a"));
        _server.Reply = _ => FakeServer.Answer(HttpStatusCode.OK, SaleTests.Purchase);
        var delivered = new List<SaleSyncSuccess>();

        // The callback reports that printing failed, so the sale stays queued with the server
        // result attached and is not counted as synced.
        var unprinted = await Sync(_ => Task.FromResult(false));
        var kept = _store.Load().Single();
        // The second run hands over the stored result without sending a new request, then removes
        // the sale. It does not count that sale as synced either.
        var reprinted = await Sync(success => { delivered.Add(success); return Task.FromResult(true); });

        Assert.Equal(0, unprinted.Synced);
        Assert.Equal(new[] { "T-01", "T-02", "T-03" }, kept.ServerResult!.TicketCodes);
        Assert.Single(_server.Requests);
        Assert.Equal("TRX-1", delivered.Single().Result.TicketTransactionId);
        Assert.Equal(0, _store.Count());
        Assert.Equal(0, reprinted.Synced);
    }

    [Fact]
    public void The_queue_replaces_by_key_marks_attempts_and_replays_and_removes()
    {
        _store.Add(Sale("a"));
        _store.Add(Sale("b"));
        // Adding a key that is already queued replaces that sale and moves it to the end. The
        // order becomes b then a, with a's quantity now 5.
        _store.Add(Sale("a") with { Quantity = 5 });
        var next = DateTimeOffset.UtcNow.AddMinutes(2);

        // A retryable mark sets attempts to 1 and stores the given next time.
        var retried = _store.MarkAttempt("b", "503", permanent: false, next)!;
        // A permanent mark counts a second attempt and drops the next time, even though one is
        // passed.
        var refused = _store.MarkAttempt("b", "400", permanent: true, next)!;
        // Marking a sale replayed keeps its attempt count, clears the permanent flag and the last
        // error, and stores the server result.
        var replayed = _store.MarkReplayed("b", new PurchaseResult("TRX-1", ["T-01"], null, 1, 1, 0, 1) { TicketCode = "TC-1" })!;

        Assert.Equal(new[] { ("b", 2), ("a", 5) }, _store.Load().Select(sale => (sale.Key, sale.Quantity)));
        Assert.Equal((1, next), (retried.Attempts, retried.NextAttemptAt));
        Assert.Equal((2, true, (DateTimeOffset?)null), (refused.Attempts, refused.PermanentlyFailed, refused.NextAttemptAt));
        Assert.Equal((2, false, null), (replayed.Attempts, replayed.PermanentlyFailed, replayed.LastError));
        Assert.Equal("TC-1", _store.Load()[0].ServerResult!.TicketCode);
        // An unknown key returns null rather than throwing.
        Assert.Null(_store.MarkAttempt("zzz", "x", false));
        _store.Remove("b");
        Assert.Equal("a", _store.Load().Single().Key);
    }

    [Fact]
    public void A_corrupt_queue_file_is_set_aside_and_reads_as_empty()
    {
        var path = Path.Combine(_folder.Path, "pending", "DEMO01.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A truncated array makes the queue file unreadable.
        File.WriteAllText(path, "[{\"Key\": ");

        // Loading moves the bad file aside under a corrupt- suffix and returns an empty queue, so
        // later adds start a fresh file.
        Assert.Empty(_store.Load());
        Assert.False(File.Exists(path));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!, "DEMO01.json.corrupt-*"));
        _store.Add(Sale("a"));
        Assert.Equal(1, _store.Count());
    }
}
