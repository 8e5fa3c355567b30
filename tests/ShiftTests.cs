/*
 * Job 4, the shift dashboard: check-in and check-out as ShiftWindow runs them, the shift summary,
 * and the till rules (TillState, TillActions, TillSession, ShellNavigation) the screens paint from.
 */
using System.Net;
using Daldatra.Core;

namespace Daldatra.Tests;

public sealed class ShiftTests
{
    /// <summary>
    /// Check-in reply with check_out_at null. The check-out route reuses it with a time swapped in
    /// by string replacement, so the key spelling there must match exactly.
    /// </summary>
    private const string Attendance = """
        {"attendance":{"id":"att-1","shift_date":"2026-12-15","check_in_at":"2026-12-15T01:00:00Z",
         "check_out_at":null,"check_in_location":"Loket Utama","check_out_location":null}}
        """;

    /// <summary>
    /// A fixed clock pins Today and every same-day comparison made by the till rules.
    /// </summary>
    private sealed class FixedClock(DateTimeOffset now) : IWibClock
    {
        public DateTimeOffset Now => now;
    }

    private static readonly DateTimeOffset Earlier = DateTimeOffset.UtcNow.AddHours(-2);
    /// <summary>
    /// Without a check-out time this is a running shift, and passing one closes it. The shift is
    /// dated from Earlier through WibTime.Date.
    /// </summary>
    private static AttendanceRecord Shift(DateTimeOffset? checkOut = null) =>
        new("att-1", WibTime.Date(Earlier), Earlier, checkOut, "Loket Utama", null!);
    /// <summary>
    /// The drawer opens at Earlier with 200000. Passing closedAt closes it, and status plus
    /// rejectedAt model a drawer sent back for another count.
    /// </summary>
    private static DrawerRecord Drawer(DateTimeOffset? closedAt = null, string? status = null, DateTimeOffset? rejectedAt = null) =>
        new("drw-1", "att-1", 200000, null, null, null, null, "tidak_dihitung", Earlier, closedAt, Status: status, RejectedAt: rejectedAt);

    [Fact]
    public async Task Check_in_at_a_listed_location_starts_the_shift_and_check_out_ends_it()
    {
        var server = new FakeServer
        {
            Reply = sent => FakeServer.Answer(HttpStatusCode.OK, sent.Path.EndsWith("locations")
                ? """{"locations":[{"id":"loc-1","name":"Loket Utama","active":true}]}"""
                : sent.Path.EndsWith("check-out") ? Attendance.Replace("\"check_out_at\":null", "\"check_out_at\":\"2026-12-15T09:30:00Z\"") : Attendance),
        };
        var client = server.Client();
        // 18:30 UTC is 01:30 the next day at UTC+7. session.Today is therefore the next calendar
        // day, which the check-in body's date is asserted against.
        var session = new TillSession(new FixedClock(new DateTimeOffset(2026, 12, 14, 18, 30, 0, TimeSpan.Zero)));

        var locations = await client.GetCheckInLocationsAsync("tok");
        var attendance = await client.CheckInAsync("tok", session.Today, locations[0].Id);
        // With methods return a new state that must be stored back through Update. Update and
        // StateFor accept codes in any case.
        session.Update("demo01", session.StateFor("DEMO01").WithCheckIn(attendance));

        Assert.Equal(new VenueLocationRecord("loc-1", "Loket Utama"), locations.Single());
        // Requests[0] was the locations fetch, so index 1 is the check-in post.
        Assert.Equal("2026-12-15", server.Requests[1].Json.GetProperty("date").GetString());
        Assert.Equal("loc-1", server.Requests[1].Json.GetProperty("locationId").GetString());
        Assert.Equal(("att-1", "2026-12-15", "Loket Utama"), (attendance.Id, attendance.ShiftDate, attendance.CheckInLocation));
        Assert.Equal(new DateTimeOffset(2026, 12, 15, 1, 0, 0, TimeSpan.Zero), attendance.CheckInAt);
        Assert.True(session.StateFor("Demo01").IsCheckedIn);
        Assert.True(TillActions.OpenDrawer(session.StateFor("DEMO01")).Allowed);

        var ended = await client.CheckOutAsync("tok");
        session.Update("DEMO01", session.StateFor("DEMO01").WithCheckOut(ended));

        // Check-out sends an empty JSON object as its body.
        Assert.Equal("{}", server.Requests[2].Body);
        Assert.NotNull(ended.CheckOutAt);
        Assert.False(session.StateFor("DEMO01").IsCheckedIn);
    }

    [Fact]
    public async Task Attendance_and_location_answers_without_their_object_are_handled()
    {
        // An empty object reads as no locations. Check-in and check-out instead throw
        // DaldatraApiException because there is no attendance to return.
        var server = new FakeServer { Reply = _ => FakeServer.Answer(HttpStatusCode.OK, "{}") };
        Assert.Empty(await server.Client().GetCheckInLocationsAsync("tok"));
        await Assert.ThrowsAsync<DaldatraApiException>(() => server.Client().CheckInAsync("tok", "2026-12-15", "loc-1"));
        await Assert.ThrowsAsync<DaldatraApiException>(() => server.Client().CheckOutAsync("tok"));
    }

    [Fact]
    public async Task The_shift_summary_reads_drawer_sales_and_a_returned_drawer()
    {
        var server = new FakeServer
        {
            Reply = _ => FakeServer.Answer(HttpStatusCode.OK, """
                {"attendanceId":"att-2","shiftDate":"2026-12-15","checkInAt":"2026-12-15T01:00:00Z","location":"Loket Utama",
                 "drawer":{"id":"drw-2","openedAt":"2026-12-15T01:05:00Z","status":"open","openingAmount":"200000",
                           "cashCollected":0,"verificationState":"tidak_dihitung","expectedCash":85000,"expectedNonCash":null},
                 "sales":{"ticketTransactions":4,"ticketsSold":9,"ticketIncome":225000,"parkingTransactions":2,
                          "parkingIncome":15000,"cashIncome":140000,"nonCashIncome":100000,"totalIncome":240000},
                 "rejectedDrawer":{"attendanceId":"att-1","shiftDate":"2026-12-14",
                                   "drawer":{"id":"drw-1","status":"pending_audit","openingAmount":200000,"cashCollected":5000,
                                             "verificationState":"selisih","rejectionReason":"Hitung ulang"}}}
                """),
        };

        var summary = await server.Client().GetMyShiftAsync("tok");

        Assert.Equal("/api-root/api/tenant/my-shift", server.Requests.Single().Path);
        Assert.Equal(("att-2", "Loket Utama", "drw-2", 200000m, 85000m), (summary.AttendanceId, summary.Location, summary.Drawer.Id, summary.Drawer.OpeningAmount, summary.Drawer.ExpectedCash));
        // Transactions is ticketTransactions 4 plus parkingTransactions 2, giving 6.
        Assert.Equal(6, summary.Sales.Transactions);
        Assert.Equal(240000m, summary.Sales.TotalIncome);
        Assert.Equal(("2026-12-14", "drw-1", "Hitung ulang"), (summary.RejectedDrawer!.ShiftDate, summary.RejectedDrawer.Drawer.Id, summary.RejectedDrawer.Drawer.RejectionReason));
    }

    [Fact]
    public void Check_in_is_refused_while_a_shift_runs_or_after_todays_shift_closed()
    {
        // closedToday checks in a shift already checked out now, so ActiveShift is null and
        // check-in is refused for the day. closedLastWeek's check-out seven days back no longer
        // blocks check-in.
        var running = TillState.Empty.WithCheckIn(Shift());
        var closedToday = TillState.Empty.WithCheckIn(Shift(DateTimeOffset.UtcNow));
        var closedLastWeek = TillState.Empty.WithCheckOut(Shift(DateTimeOffset.UtcNow.AddDays(-7)));

        Assert.Equal("Shift sudah aktif. Akhiri shift sebelum check-in lagi.", TillActions.CheckIn(running).Reason);
        Assert.Null(closedToday.ActiveShift);
        Assert.Equal("Shift hari ini sudah ditutup. Tidak bisa check-in lagi hari ini.", TillActions.CheckIn(closedToday).Reason);
        Assert.True(TillActions.CheckIn(closedLastWeek).Allowed);
        Assert.False(TillState.Empty.IsCheckedIn);
        // A shift record without CheckInAt does not count as checked in.
        Assert.False(TillState.Empty.WithCheckIn(Shift() with { CheckInAt = null }).IsCheckedIn);
    }

    [Fact]
    public void Selling_needs_a_check_in_and_an_open_drawer()
    {
        var checkedIn = TillState.Empty.WithCheckIn(Shift());

        // The check-in rule is tested before the drawer rule. A drawer with no shift gets the
        // check-in reason, a shift with no drawer gets the drawer reason, and a closed drawer also
        // blocks selling.
        Assert.Equal("Lakukan check-in sebelum menjual tiket.", TillActions.Sell(TillState.Empty.WithDrawer(Drawer())).Reason);
        Assert.Equal("Buka laci kas sebelum menjual tiket.", TillActions.Sell(checkedIn).Reason);
        Assert.True(TillActions.Sell(checkedIn.WithDrawer(Drawer())).Allowed);
        Assert.False(TillActions.Sell(checkedIn.WithDrawer(Drawer(DateTimeOffset.UtcNow))).Allowed);
    }

    [Fact]
    public void A_drawer_opens_once_per_shift_and_closes_only_while_open()
    {
        var checkedIn = TillState.Empty.WithCheckIn(Shift());
        var open = checkedIn.WithDrawer(Drawer());
        // A drawer closed today refuses to reopen, and closing requires a drawer that is still
        // open.
        var closed = checkedIn.WithDrawer(Drawer(DateTimeOffset.UtcNow, "closed"));

        Assert.Equal("Lakukan check-in sebelum membuka laci kas.", TillActions.OpenDrawer(TillState.Empty).Reason);
        Assert.True(TillActions.OpenDrawer(checkedIn).Allowed);
        Assert.Equal("Laci kas sudah terbuka.", TillActions.OpenDrawer(open).Reason);
        Assert.StartsWith("Laci hari ini sudah ditutup", TillActions.OpenDrawer(closed).Reason);

        Assert.Equal("Lakukan check-in sebelum menutup laci kas.", TillActions.CloseDrawer(TillState.Empty).Reason);
        Assert.Equal("Buka laci kas sebelum menutupnya.", TillActions.CloseDrawer(closed).Reason);
        Assert.True(TillActions.CloseDrawer(open).Allowed);
    }

    [Fact]
    public void A_drawer_returned_by_the_admin_may_be_resubmitted_even_after_check_out()
    {
        // Status pending_audit with RejectedAt set counts as returned even after check-out, and it
        // may be closed again. A "closed" status, or a fresh drawer after WithRejectedDrawer,
        // clears the flag.
        var returned = Drawer(DateTimeOffset.UtcNow, "pending_audit", DateTimeOffset.UtcNow);
        var afterCheckOut = TillState.Empty.WithCheckIn(Shift()).WithDrawer(returned).WithCheckOut(Shift(DateTimeOffset.UtcNow));

        Assert.True(afterCheckOut.IsDrawerRejected);
        Assert.True(TillActions.CloseDrawer(afterCheckOut).Allowed);
        Assert.False(afterCheckOut.WithDrawer(returned with { Status = "closed" }).IsDrawerRejected);
        Assert.False(afterCheckOut.WithRejectedDrawer(returned, "2026-12-14").WithDrawer(Drawer(DateTimeOffset.UtcNow)).IsDrawerRejected);
    }

    [Fact]
    public void Check_out_is_refused_before_check_in_and_while_the_drawer_is_open()
    {
        var checkedIn = TillState.Empty.WithCheckIn(Shift());

        Assert.Equal("Belum ada shift aktif. Lakukan check-in terlebih dahulu.", TillActions.CheckOut(TillState.Empty).Reason);
        // An open drawer blocks check-out. A closed drawer or no drawer at all allows it.
        Assert.Equal("Tutup laci kas sebelum mengakhiri shift.", TillActions.CheckOut(checkedIn.WithDrawer(Drawer())).Reason);
        Assert.True(TillActions.CheckOut(checkedIn).Allowed);
        Assert.True(TillActions.CheckOut(checkedIn.WithDrawer(Drawer(DateTimeOffset.UtcNow))).Allowed);
    }

    [Fact]
    public void A_failed_load_keeps_the_shift_and_drawer_the_rules_read()
    {
        // WithError keeps the shift and drawer, so the rules still allow selling. A later
        // WithDrawer resets LoadState to Ready and clears the message.
        var failed = TillState.Empty.WithCheckIn(Shift()).WithDrawer(Drawer()).WithError("Server mati");

        Assert.Equal((DataLoadState.Error, "Server mati"), (failed.LoadState, failed.ErrorMessage));
        Assert.True(TillActions.Sell(failed).Allowed);
        Assert.Equal(DataLoadState.Ready, failed.WithDrawer(Drawer()).LoadState);
        Assert.Null(failed.WithDrawer(Drawer()).ErrorMessage);
    }

    [Fact]
    public void The_session_keeps_one_state_per_venue_and_counts_days_in_Jakarta_time()
    {
        // 17:00 UTC is exactly midnight at UTC+7, the first moment of the next day.
        var session = new TillSession(new FixedClock(new DateTimeOffset(2026, 12, 14, 17, 0, 0, TimeSpan.Zero)));
        session.Update("demo01", TillState.Loading);

        Assert.Equal("2026-12-15", session.Today);
        Assert.Same(TillState.Loading, session.StateFor("DEMO01"));
        // Unknown venues get the shared Empty instance, and Clear returns a venue to it.
        Assert.Same(TillState.Empty, session.StateFor("OTHER1"));
        session.Clear("Demo01");
        Assert.Same(TillState.Empty, session.StateFor("DEMO01"));
    }

    [Fact]
    public void Navigation_starts_on_the_dashboard_and_marks_only_the_selected_section()
    {
        // A new navigation state starts on Dashboard. Select moves the single active section, and
        // only that section gets the arrow marker.
        var navigation = new ShellNavigationState();
        Assert.True(navigation.IsActive(ShellSection.Dashboard));

        navigation.Select(ShellSection.Drawer);

        Assert.Equal("▸", navigation.MarkerFor(ShellSection.Drawer));
        Assert.Equal(string.Empty, navigation.MarkerFor(ShellSection.Dashboard));
        // The labels are compared as an ordered sequence, so reordering Items fails this test.
        Assert.Equal(
            new[] { (ShellSection.Dashboard, "Shift"), (ShellSection.Drawer, "Kas"), (ShellSection.Pos, "POS"), (ShellSection.Settings, "Pengaturan") },
            ShellNavigation.Items.Select(item => (item.Section, item.Label)));
    }
}
