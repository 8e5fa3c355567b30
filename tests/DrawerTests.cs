/*
 * Job 5, the cash drawer: open, preview and close as DrawerScreen sends them, the recount of an
 * older returned drawer, the drawer answers the client reads, and the shift report it prints.
 */
using System.Net;
using Daldatra.Core;
using Daldatra.Printing;
using Daldatra.WinUI;

namespace Daldatra.Tests;

public sealed class DrawerTests
{
    /// <summary>
    /// A closed-drawer answer shared by both fake servers. Its closingAmount is a grouped string
    /// while the other amounts are numbers, and physicalCount is null, so one parse exercises both
    /// money forms and a missing count.
    /// </summary>
    private const string ClosedDrawer = """
        {"drawer":{"id":"drw-1","attendanceId":"att-1","openingAmount":200000,"closingAmount":"290,000.00",
         "cashCollected":90000,"physicalCount":null,"expectedCash":85000,"cashDifference":-5000,
         "verificationState":"selisih","status":"closed","openedAt":"2026-12-15T01:00:00Z","closedAt":"2026-12-15T09:00:00Z"}}
        """;

    /// <summary>
    /// Fixed figures for the report-builder tests. An opening of 500,000 plus expected cash of
    /// 1,250,000 gives the printed expected balance of 1,750,000. The open and close instants lie
    /// 26 hours 5 minutes apart. Sales and status are parameters so each test varies only one of
    /// them.
    /// </summary>
    private static ShiftReportRequest Report(MyShiftSales? sales = null, string? status = "closed") => new()
    {
        Brand = new ReceiptBrand { Name = "Taman Demo" },
        Operator = "Sari",
        DrawerId = "drw-1",
        OpenedAt = new DateTimeOffset(2026, 12, 15, 1, 0, 0, TimeSpan.Zero),
        ClosedAt = new DateTimeOffset(2026, 12, 16, 3, 5, 0, TimeSpan.Zero),
        OpeningAmount = 500000,
        ExpectedCash = 1250000,
        ActualCash = 1745000,
        CashDifference = -5000,
        DrawerStatus = status,
        Sales = sales,
        PrintedAt = new DateTimeOffset(2026, 12, 16, 3, 10, 0, TimeSpan.Zero),
    };

    [Fact]
    public async Task Open_preview_close_and_print_the_shift_report()
    {
        // The fake server chooses its answer by the end of the request path. A path ending in open
        // or preview gets its own answer, and anything else, here the close, gets the closed
        // drawer.
        var server = new FakeServer
        {
            Reply = sent => FakeServer.Answer(HttpStatusCode.OK, sent.Path.EndsWith("open")
                ? """{"drawer":{"id":"drw-1","attendanceId":"att-1","openingAmount":"200000","status":"open","openedAt":"2026-12-15T01:00:00Z"}}"""
                : sent.Path.EndsWith("preview")
                    ? """{"preview":{"openingAmount":200000,"expectedCash":85000,"expectedNonCash":25000,"expectedTotal":285000,"drawerStatus":"open"}}"""
                    : ClosedDrawer),
        };
        var client = server.Client();
        // The state starts checked in with the same attendance id that the drawer answers carry.
        var state = TillState.Empty.WithCheckIn(new AttendanceRecord("att-1", "2026-12-15", DateTimeOffset.UtcNow, null, "Loket", null!));

        state = state.WithDrawer(await client.OpenDrawerAsync("tok"));
        // Once the opened drawer is held in the state, closing it is allowed.
        Assert.True(TillActions.CloseDrawer(state).Allowed);
        var preview = await client.PreviewDrawerAsync("tok");
        var closed = await client.CloseDrawerAsync("tok", 290000, null);
        state = state.WithDrawer(closed);

        // With no drawer named, open and preview each send an empty JSON object as the body.
        Assert.Equal(new[] { "{}", "{}" }, server.Requests.Take(2).Select(sent => sent.Body));
        Assert.Equal(new DrawerPreview(200000, 85000, 25000, 285000, "open"), preview);
        // Close sends the counted amount and a null physical count, in that key order.
        Assert.Equal("""{"closingAmount":290000,"physicalCount":null}""", server.Requests[2].Body);
        // The grouped string reads as 290000. The difference stays the server's -5000 rather than
        // being worked out from the other amounts.
        Assert.Equal((290000m, 90000m, -5000m, "selisih", "closed"), (closed.ClosingAmount, closed.CashCollected, closed.CashDifference, closed.VerificationState, closed.Status));
        Assert.Null(closed.PhysicalCount);
        // A closed status makes the state report no open drawer.
        Assert.False(state.IsDrawerOpen);

        var printer = new KeepingPrinter();
        // The report is filled straight from the closed drawer. The closing amount serves as the
        // actual cash, and no sales summary is given.
        var outcome = new SalePrinter(printer).PrintShiftReport(new ShiftReportRequest
        {
            Brand = new ReceiptBrand { Name = "Taman Demo" },
            DrawerId = closed.Id,
            OpenedAt = closed.OpenedAt,
            ClosedAt = closed.ClosedAt,
            OpeningAmount = closed.OpeningAmount,
            ExpectedCash = closed.ExpectedCash,
            ActualCash = closed.ClosingAmount,
            CashDifference = closed.CashDifference,
            DrawerStatus = closed.Status,
            PrintedAt = DateTimeOffset.UtcNow,
        }, "DEMO01");

        // The print reports success with no error on the POS-80 queue.
        Assert.Equal(("POS-80", null, true), (outcome.Queue, outcome.Error, outcome.Succeeded));
        Assert.Contains("LAPORAN TUTUP LACI", Ascii.Of(printer.Printed.Single().Document));
    }

    [Fact]
    public async Task The_recount_of_an_older_drawer_names_it_in_preview_and_close()
    {
        var server = new FakeServer
        {
            Reply = sent => FakeServer.Answer(HttpStatusCode.OK, sent.Path.EndsWith("preview")
                ? """{"preview":{"openingAmount":1,"expectedCash":2,"expectedNonCash":3,"expectedTotal":3,"drawerStatus":"pending_audit"}}"""
                : ClosedDrawer),
        };

        // The optional last argument names an older drawer to recount, and it goes into the
        // request body.
        await server.Client().PreviewDrawerAsync("tok", default, "drw-0");
        await server.Client().CloseDrawerAsync("tok", 1000, 950.5m, default, "drw-0");

        Assert.Equal("""{"drawerId":"drw-0"}""", server.Requests[0].Body);
        // The drawer id follows the amounts in the body, and a fractional physical count is sent
        // as a plain JSON number.
        Assert.Equal("""{"closingAmount":1000,"physicalCount":950.5,"drawerId":"drw-0"}""", server.Requests[1].Body);
    }

    /// <summary>
    /// Every body arrives with status 200, so any exception comes from reading the answer. The
    /// bodies cover no drawer, an amount that is not money, a drawer without an opening amount, and
    /// a null preview.
    /// </summary>
    [Theory]
    [InlineData("{}")]
    [InlineData("""{"drawer":{"id":"d","openingAmount":"banyak"}}""")]
    [InlineData("""{"drawer":{"id":"d"}}""")]
    [InlineData("""{"preview":null}""")]
    public async Task A_missing_drawer_or_an_unreadable_amount_is_an_error(string body)
    {
        var server = new FakeServer { Reply = _ => FakeServer.Answer(HttpStatusCode.OK, body) };
        var client = server.Client();
        // Bodies that mention preview go through the preview call, and the rest go through open.
        var refused = await Assert.ThrowsAsync<DaldatraApiException>(() => body.Contains("preview")
            ? client.PreviewDrawerAsync("tok")
            : client.OpenDrawerAsync("tok"));
        // The read failure keeps the 200 status on the exception.
        Assert.Equal(HttpStatusCode.OK, refused.StatusCode);
    }

    [Theory]
    [InlineData("12500.75", 12500.75)]
    [InlineData("\"12,500.75\"", 12500.75)]
    [InlineData("\"0\"", 0)]
    public void Money_reads_from_a_number_or_a_string(string json, double expected)
    {
        // Money reads from a bare number or from a string with comma grouping, and the double
        // 12500.75 converts to decimal exactly.
        Assert.Equal((decimal)expected, DaldatraJson.ReadMoney(System.Text.Json.JsonDocument.Parse(json).RootElement));
        // A JSON boolean is neither accepted form, so it throws FormatException.
        Assert.Throws<FormatException>(() => DaldatraJson.ReadMoney(System.Text.Json.JsonDocument.Parse("true").RootElement));
    }

    [Fact]
    public void The_shift_report_shows_the_balances_difference_and_status()
    {
        // With no sales summary, the report prints a dash for non-cash sales and leaves out both
        // the shift summary and the non-cash difference.
        var text = Ascii.Of(new ShiftReportBuilder().Build(Report()));

        // The expected balance is opening plus expected cash, 500,000 + 1,250,000 = 1,750,000,
        // grouped with dots.
        Assert.Contains("Saldo seharusnya    Rp 1.750.000", text);
        // A negative difference puts the minus sign before the currency prefix.
        Assert.Contains("Selisih tunai          -Rp 5.000", text);
        Assert.Contains("Penjualan non-tunai            -", text);
        Assert.Contains("** CLOSED **", text);
        Assert.DoesNotContain("Selisih non-tunai", text);
        Assert.DoesNotContain("RINGKASAN SHIFT", text);
        Assert.Contains("Laci                       drw-1", text);
    }

    /// <summary>
    /// Status codes match by exact case, so Closed with a capital falls to the same generic banner
    /// as null.
    /// </summary>
    [Theory]
    [InlineData("pending_audit", "** PENDING AUDIT **")]
    [InlineData("open", "** OPEN **")]
    [InlineData("Closed", "** LACI **")]
    [InlineData(null, "** LACI **")]
    public void The_status_banner_follows_the_drawer_status(string? status, string banner) =>
        Assert.Contains(banner, Ascii.Of(new ShiftReportBuilder().Build(Report(status: status))));

    [Fact]
    public void The_sales_summary_prints_duration_counts_and_income()
    {
        // Duration is taken from the open and close instants: 26 hours 5 minutes prints as 26j
        // 05m, with the minutes padded to two digits.
        var text = Ascii.Of(new ShiftReportBuilder().Build(Report(new MyShiftSales(4, 9, 225000, 2, 15000, 140000, 100000, 240000))));

        Assert.Contains("Durasi                   26j 05m", text);
        Assert.Contains("Pengunjung                     9", text);
        Assert.Contains("TOTAL PENDAPATAN      Rp 240.000", text);
        // A venue name made only of whitespace is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => new ShiftReportBuilder().Build(new ShiftReportRequest { Brand = new ReceiptBrand { Name = " \t" } }));
    }
}
