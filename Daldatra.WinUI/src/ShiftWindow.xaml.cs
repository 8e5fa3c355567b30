/*
 * Runs the cashier's shift dashboard as a three-step flow: check in at a location, open the cash
 * drawer, then sell. Every visible element is derived from the TillState that Session holds for
 * this venue code. Actions call the API, write the new state through Session.Update and then call
 * Refresh, which repaints the pills, cards, buttons and reason texts from that state; a 30-second
 * timer repeats Refresh and the summary fetch. RefreshSummaryAsync first replays queued offline
 * sales and reprints their tickets, then fetches the server's shift summary, rebuilds the session
 * state from it and renders the totals. An unauthorized response from any call clears the stored
 * token and the session, and replaces this window with the login window.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Daldatra.Core;
using Daldatra.Printing;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;
using System.Globalization;

namespace Daldatra.WinUI;

public sealed partial class ShiftWindow : Window
{
    private readonly DaldatraApiClient _client;
    private readonly TenantKeyedSettings _settings;
    private readonly TenantCache _cache;
    private readonly PrinterSettings _printers;
    private readonly IReceiptPrinter _printer;
    private readonly string _token;
    private readonly CatalogResponse _catalog;
    private readonly string _operatorName;
    private readonly string _operatorRole;
    private readonly string _venueCode;
    /// <summary>
    /// Created from this window's DispatcherQueue, so its ticks run on the UI thread and may update
    /// controls directly.
    /// </summary>
    private readonly DispatcherQueueTimer _refreshTimer;
    /// <summary>
    /// Replays sales queued while offline; every summary refresh runs it first.
    /// </summary>
    private readonly SaleSyncService _sync;

    /// <summary>
    /// At most one sales window exists at a time. This is reset to null when that window closes, so
    /// the next OpenPos builds a fresh one.
    /// </summary>
    private PosWindow? _posWindow;
    /// <summary>
    /// Last summary returned by the server. It is null before the first fetch and after any failed
    /// fetch, which makes RenderSummary show dashes instead of old totals.
    /// </summary>
    private MyShiftSummary? _summary;
    /// <summary>
    /// Sequence number for summary fetches. Each fetch takes the next value and discards its result
    /// if a newer fetch started while it was awaiting, so overlapping timer, button and action
    /// refreshes cannot paint stale data. Example: fetch 3 starts, fetch 4 starts, then fetch 3
    /// returns, sees 4 and exits without touching state.
    /// </summary>
    private int _summaryRequest;
    /// <summary>
    /// Set by DeliverReplayedSaleAsync when a replayed ticket fails to print. It is reset at the
    /// start of each sync and read once the sync returns.
    /// </summary>
    private string? _deliveryError;

    /// <summary>
    /// Most recently constructed shift window; on close it is cleared only if no newer window has
    /// replaced it.
    /// </summary>
    internal static ShiftWindow? Current { get; private set; }

    public ShiftWindow(DaldatraApiClient client, TenantKeyedSettings settings, TenantCache cache, PrinterSettings printers,
                       IReceiptPrinter printer, string token, CatalogResponse catalog, string operatorName, string? role)
    {
        _client = client;
        _settings = settings;
        _cache = cache;
        _printers = printers;
        _printer = printer;
        _token = token;
        _catalog = catalog;
        _operatorName = operatorName;
        _operatorRole = role;
        // The tenant code keys every Session lookup, the sync call and the token cleared on
        // sign-out.
        _venueCode = catalog.Tenant.Code;
        _sync = new SaleSyncService(client);
        Session = new TillSession(new WibClock());
        Navigation = new ShellNavigationState();

        // Controls named in the XAML exist only after this call, so the screens and labels below
        // must be set up after it.
        InitializeComponent();
        WindowSizing.Set(this, 1320, 720, resizable: true);

        // DrawerScreen calls back into this window for three things: sign-out, a fire-and-forget
        // summary refresh, and printing the shift report after the drawer closes.
        DrawerScreen = new DrawerScreen(client, token, _venueCode, Session, SignOut,
            () => _ = RefreshSummaryAsync(),
            drawer => PrintShiftReportAsync(drawer));
        DrawerHost.Content = DrawerScreen;
        SettingsScreen = new SettingsScreen(printers, client, _venueCode, SignOut);
        SettingsHost.Content = SettingsScreen;

        TopbarVenue.Text = _catalog.Tenant.Name;
        TopbarCode.Text = _catalog.Tenant.Code;
        // Shows just the operator name when there is no role, otherwise the name plus the label
        // RoleLabels gives for the role.
        TopbarOperator.Text = string.IsNullOrWhiteSpace(_operatorRole)
            ? _operatorName ?? string.Empty
            : $"{_operatorName} · {RoleLabels.For(_operatorRole)}";
        FooterVersionText.Text = $"DALDATRA POS v{VersionLabel()} · Contoso Software";

        // Starts on the dashboard with dashes painted. Locations and the summary then load without
        // blocking construction.
        ShowSection(ShellSection.Dashboard);
        RenderSummary();
        Refresh();
        _ = LoadLocationsAsync();
        _ = RefreshSummaryAsync();

        _refreshTimer = DispatcherQueue.CreateTimer();
        _refreshTimer.Interval = TimeSpan.FromSeconds(30);
        _refreshTimer.IsRepeating = true;
        // Each tick repaints the clock and the running duration, then re-fetches server state,
        // which also retries pending sale sync.
        _refreshTimer.Tick += (_, _) => { Refresh(); _ = RefreshSummaryAsync(); };
        _refreshTimer.Start();

        Current = this;
        // Stopping the timer on close keeps ticks from touching a closed window.
        Closed += (_, _) =>
        {
            _refreshTimer.Stop();
            if (ReferenceEquals(Current, this)) Current = null;
        };
    }

    public TillSession Session { get; }
    public ShellNavigationState Navigation { get; }
    public DrawerScreen DrawerScreen { get; }
    public SettingsScreen SettingsScreen { get; }

    private static string VersionLabel()
    {
        var version = typeof(ShiftWindow).Assembly.GetName().Version;
        // Uses the first three parts of the assembly version, or a dash when the assembly carries
        // no version.
        return version is null ? "—" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    /// <summary>
    /// Looks up a resource by key in the application resources and casts it; a resource that is not
    /// a Brush makes the cast throw.
    /// </summary>
    private static Brush BrushOf(string key) => (Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];

    private static void SetPill(Border pill, TextBlock text, string label, string background, string foreground)
    {
        pill.Background = BrushOf(background);
        text.Text = label;
        text.Foreground = BrushOf(foreground);
    }

    private static void SetCard(Border card, string background, string border, double opacity)
    {
        card.Background = BrushOf(background);
        card.BorderBrush = BrushOf(border);
        card.Opacity = opacity;
    }

    /// <summary>
    /// A call-to-action that is not allowed is both collapsed and disabled.
    /// </summary>
    private static void SetCta(Button button, bool allowed, string background, string foreground)
    {
        button.Visibility = allowed ? Visibility.Visible : Visibility.Collapsed;
        button.IsEnabled = allowed;
        button.Background = BrushOf(background);
        button.Foreground = BrushOf(foreground);
    }

    private void OnDashboardNav(object sender, RoutedEventArgs e) => SelectSection(ShellSection.Dashboard);

    private void OnPosNav(object sender, RoutedEventArgs e)
    {
        // When selling is blocked, the in-shell gate panel explains the next step; otherwise the
        // gate is skipped and the separate sales window opens directly.
        if (!TillActions.Sell(Session.StateFor(_venueCode)).Allowed)
        {
            SelectSection(ShellSection.Pos);
            return;
        }
        OpenPos();
    }

    private void OnSettingsNav(object sender, RoutedEventArgs e) => SelectSection(ShellSection.Settings);

    private void OnManageDrawerClick(object sender, RoutedEventArgs e) => SelectSection(ShellSection.Drawer);
    private void OnLogoutClick(object sender, RoutedEventArgs e) => SignOut();

    /// <summary>
    /// Only the dashboard triggers a summary refresh, because only it shows the shift totals.
    /// </summary>
    private void SelectSection(ShellSection section)
    {
        Navigation.Select(section);
        ShowSection(section);
        Refresh();
        if (section == ShellSection.Dashboard) _ = RefreshSummaryAsync();
    }

    private void ShowSection(ShellSection section)
    {
        // Exactly one of the four content areas is visible at a time.
        ShiftPanel.Visibility = section == ShellSection.Dashboard ? Visibility.Visible : Visibility.Collapsed;
        DrawerHost.Visibility = section == ShellSection.Drawer ? Visibility.Visible : Visibility.Collapsed;
        PosPanel.Visibility = section == ShellSection.Pos ? Visibility.Visible : Visibility.Collapsed;
        SettingsHost.Visibility = section == ShellSection.Settings ? Visibility.Visible : Visibility.Collapsed;
        PaintNav(section);
    }

    /// <summary>
    /// The drawer section has no nav button, so selecting it leaves all three buttons
    /// unhighlighted.
    /// </summary>
    private void PaintNav(ShellSection section)
    {
        PaintNavButton(NavDashboardButton, section == ShellSection.Dashboard);
        PaintNavButton(NavPosButton, section == ShellSection.Pos);
        PaintNavButton(NavSettingsButton, section == ShellSection.Settings);
    }

    private static void PaintNavButton(Button button, bool active)
    {
        // Swaps the style, then recolours every TextBlock directly inside the button's panel (icon
        // and label). A button whose content is not a Panel gets only the style change.
        button.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources[active ? "NavButtonActive" : "NavButton"];
        var ink = BrushOf(active ? "LeafDark" : "InkMuted");
        if (button.Content is not Panel panel) return;
        foreach (var child in panel.Children)
            if (child is TextBlock text) text.Foreground = ink;
    }

    /// <summary>
    /// Reads the venue's state once and derives every dashboard element from it. The drawer counts
    /// as closed when it has a ClosedAt, and rejected comes from the state's flag. This runs after
    /// every state change and on every timer tick, and it ends by repainting DrawerScreen too.
    /// </summary>
    public void Refresh()
    {
        var state = Session.StateFor(_venueCode);
        var posAccess = TillActions.Sell(state);
        var drawer = state.Drawer;
        var open = state.IsDrawerOpen;
        var closed = drawer?.ClosedAt is not null;
        var rejected = state.IsDrawerRejected;

        TopbarClock.Text = WibTime.Clock(Session.Clock.Now);
        DashboardDateText.Text = WibTime.InWib(Session.Clock.Now).ToString("dddd, d MMMM yyyy", CultureInfo.GetCultureInfo("id-ID"));

        // A failed load puts its message in the footer. A later successful load does not clear it,
        // because only the next SetStatus replaces it.
        if (state.LoadState == DataLoadState.Error)
            SetStatus(state.ErrorMessage ?? "Gagal memuat.", isError: true);

        var checkIn = TillActions.CheckIn(state);
        // Check-in needs both the rule's approval and a chosen location.
        CheckInButton.IsEnabled = checkIn.Allowed && LocationPicker.SelectedItem is VenueLocationRecord;
        // The location is locked once checked in or once today's shift is closed.
        LocationPicker.IsEnabled = !state.IsCheckedIn && !state.IsTodayClosed;
        CheckInForm.Visibility = state.IsCheckedIn ? Visibility.Collapsed : Visibility.Visible;
        ShiftEndPanel.Visibility = state.IsCheckedIn ? Visibility.Visible : Visibility.Collapsed;

        // Shows the check-in time and adds the recorded location after a dot; it falls back to a
        // generic label when there is no check-in time.
        var since = state.ActiveShift?.CheckInAt is { } t ? $"Sejak {WibTime.Clock(t)}" : "Shift aktif";
        var location = state.ActiveShift?.CheckInLocation;
        CheckInDoneText.Text = state.IsCheckedIn
            ? (string.IsNullOrWhiteSpace(location) ? since : $"{since} · {location}")
            : "Check-in untuk memulai shift.";

        CheckInReasonText.Text = checkIn.Allowed ? string.Empty : checkIn.Reason;
        CheckOutReasonText.Text = TillActions.CheckOut(state).Allowed ? string.Empty : TillActions.CheckOut(state).Reason;

        var openDrawer = TillActions.OpenDrawer(state);
        OpenDrawerQuickButton.IsEnabled = openDrawer.Allowed;
        // Before the drawer is opened only the quick-open button shows; once it is open or closed,
        // only the manage button shows.
        OpenDrawerQuickButton.Visibility = open || closed ? Visibility.Collapsed : Visibility.Visible;
        ManageDrawerButton.Visibility = open || closed ? Visibility.Visible : Visibility.Collapsed;
        // Label priority is rejected, then closed, then the default.
        ManageDrawerButton.Content = rejected ? "Hitung ulang laci" : closed ? "Lihat laci" : "Kelola laci";
        // Reason priority: open drawer, closed drawer, no check-in, then either the open prompt or
        // the rule's refusal reason.
        OpenDrawerReasonText.Text = open ? "Laci siap menerima pembayaran."
            : closed ? "Laci sudah ditutup hari ini."
            : !state.IsCheckedIn ? "Terbuka setelah check-in."
            : openDrawer.Allowed ? "Buka laci untuk menerima uang." : openDrawer.Reason;

        StepShiftDurationText.Text = state.IsCheckedIn ? ActiveDuration(state) : string.Empty;
        StepDrawerText.Text = !state.IsCheckedIn ? "Menunggu check-in."
            : open ? (state.Drawer?.OpenedAt is { } o ? $"Laci dibuka {WibTime.Clock(o)}." : "Laci terbuka.")
            : closed ? (rejected ? "Hitungan laci ditolak. Hitung ulang di layar Kas." : "Laci sudah ditutup.")
            : "Laci belum dibuka.";
        // While the drawer is open this shows the opening float; otherwise it shows cash
        // collected. With no drawer it is empty.
        StepDrawerInfo.Text = drawer is null ? string.Empty
            : open ? $"Modal {MoneyLabels.Amount(drawer.OpeningAmount)}"
            : $"Terkumpul {MoneyLabels.Amount(drawer.CashCollected)}";

        SetPill(ShiftPill, ShiftPillText, state.IsCheckedIn ? "Shift aktif" : "Shift belum mulai",
            state.IsCheckedIn ? "Mint" : "AmberSoft", state.IsCheckedIn ? "MintText" : "AmberText");
        ShiftPillDot.Fill = BrushOf(state.IsCheckedIn ? "Leaf" : "AmberText");
        // The label checks open, then rejected, then closed, but the colours depend only on open
        // and closed.
        SetPill(DrawerPill, DrawerPillText, open ? "Laci dibuka" : rejected ? "Laci ditolak" : closed ? "Laci ditutup" : "Laci belum dibuka",
            open ? "Mint" : closed ? "RoseSoft" : "AmberSoft",
            open ? "MintText" : closed ? "RoseText" : "AmberText");

        // The flow pill is hidden once the drawer or the day is closed. Otherwise it names the
        // next step in the order check-in, open drawer, sell.
        FlowPill.Visibility = closed || state.IsTodayClosed ? Visibility.Collapsed : Visibility.Visible;
        if (!closed && !state.IsTodayClosed)
        {
            var flow = posAccess.Allowed ? ("SIAP BUKA POS", "Mint", "MintText")
                : !state.IsCheckedIn ? ("MULAI CHECK-IN", "AmberSoft", "AmberText")
                : ("BUKA LACI DULU", "AmberSoft", "AmberText");
            SetPill(FlowPill, FlowPillText, flow.Item1, flow.Item2, flow.Item3);
        }

        SetCard(Step1Card, state.IsCheckedIn ? "StepMint" : "Surface", state.IsCheckedIn ? "StepMintLine" : "Leaf", 1);
        // The step 2 card is dimmed to 0.65 until check-in; the step 3 card is dimmed to 0.7 until
        // selling is allowed.
        SetCard(Step2Card, open ? "StepMint" : state.IsCheckedIn ? "Surface" : "SurfaceAlt",
            open ? "StepMintLine" : state.IsCheckedIn ? "AmberSolid" : "Line", state.IsCheckedIn ? 1 : 0.65);
        SetCard(Step3Card, posAccess.Allowed ? "Surface" : "SurfaceAlt", posAccess.Allowed ? "RoseSolid" : "Line",
            posAccess.Allowed ? 1 : 0.7);

        var checkOut = TillActions.CheckOut(state);
        SetCta(CheckOutButton, checkOut.Allowed, "Leaf", "OnLeaf");
        SetCta(PosLaunchButton, posAccess.Allowed, "RoseSolid", "OnLeaf");
        // A closed drawer overrides the rule's own reason with a fixed text.
        PosReasonText.Text = posAccess.Allowed ? "Transaksi masuk ke laporan shift."
            : closed ? (rejected ? "Hitungan laci ditolak. Hitung ulang di layar Kas." : "Laci sudah ditutup hari ini.")
            : posAccess.Reason;

        PosGateTile.Background = BrushOf(closed ? "RoseSoft" : "AmberSoft");
        PosGateGlyph.Foreground = BrushOf(closed ? "RoseText" : "AmberText");
        // The gate explains why selling is blocked, checking closed drawer, then closed day, then
        // missing check-in, and otherwise the unopened drawer.
        PosGateTitle.Text = closed ? "Kas hari ini sudah tutup"
            : state.IsTodayClosed ? "Shift hari ini sudah ditutup"
            : !state.IsCheckedIn ? "Absensi dulu, lalu buka laci" : "Buka laci untuk mulai jualan";
        PosGateText.Text = closed
            ? "Laci kas sudah ditutup untuk hari ini. POS bisa dibuka lagi setelah absensi besok."
            : state.IsTodayClosed
            ? "Shift sudah ditutup hari ini. Tidak bisa transaksi lagi sampai besok."
            : !state.IsCheckedIn
            ? "Check-in dulu supaya transaksi hari ini masuk ke laporan shift Anda."
            : "POS hanya bisa dibuka setelah laci kas dibuka dengan modal awal.";
        // The gate action reads as the check-in prompt while a check-in is still possible. It is
        // hidden and disabled after the drawer or the day closes.
        PosGateActionButton.Content = !state.IsCheckedIn && !state.IsTodayClosed ? "Isi absensi" : "Buka laci kas";
        PosGateActionButton.Visibility = closed || state.IsTodayClosed ? Visibility.Collapsed : Visibility.Visible;
        PosGateActionButton.IsEnabled = !closed && !state.IsTodayClosed;

        DrawerScreen.Refresh();
    }

    private string ActiveDuration(TillState state)
    {
        // Returns empty when there is no check-in time. The elapsed time is clamped at zero, so a
        // check-in stamped ahead of the local clock never shows as negative.
        if (state.ActiveShift?.CheckInAt is not { } since) return string.Empty;
        var elapsed = Session.Clock.Now - since;
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        return Duration(elapsed) + " berjalan";
    }

    /// <summary>
    /// Whole hours plus two-digit minutes, with hours not capped at 24. Example: 26 h 3 min gives
    /// "26j 03m", and 1 h 5 min gives "1j 05m".
    /// </summary>
    private static string Duration(TimeSpan elapsed) => $"{(int)elapsed.TotalHours}j {elapsed.Minutes:D2}m";

    private async Task RefreshSummaryAsync()
    {
        // Sync runs first, so the summary fetched next counts the sales just delivered.
        await SyncPendingAsync();

        var request = ++_summaryRequest;
        try
        {
            var summary = await _client.GetMyShiftAsync(_token);
            if (request != _summaryRequest) return;
            _summary = summary;
            // The server summary replaces the session state, and the dashboard repaints from the
            // result.
            HydrateSession(summary);
            Refresh();
            ConnectionText.Text = "Terhubung";
            ConnectionDot.Fill = BrushOf("Leaf");
            ConnectionChip.Background = BrushOf("Mint");
            ConnectionText.Foreground = BrushOf("MintText");
        }
        catch (DaldatraApiException ex)
        {
            if (request != _summaryRequest) return;
            // An unauthorized response ends the session instead of showing offline.
            if (ex.IsUnauthorized) { SignOut(); return; }
            // Any other API failure marks the connection offline and drops the summary, so old
            // totals are not shown as current.
            _summary = null;
            ConnectionText.Text = "Luring";
            ConnectionDot.Fill = BrushOf("AmberText");
            ConnectionChip.Background = BrushOf("AmberSoft");
            ConnectionText.Foreground = BrushOf("AmberText");
        }
        catch (Exception)
        {
            if (request != _summaryRequest) return;
            _summary = null;
            ConnectionText.Text = "Luring";
            ConnectionDot.Fill = BrushOf("AmberText");
            ConnectionChip.Background = BrushOf("AmberSoft");
            ConnectionText.Foreground = BrushOf("AmberText");
        }
        // Reached after success or a handled failure. It is skipped when a newer request
        // superseded this one or after sign-out.
        RenderSummary();
    }

    private async Task SyncPendingAsync()
    {
        _deliveryError = null;
        try
        {
            // DeliverReplayedSaleAsync is passed in so each sale the server accepts on replay gets
            // its ticket printed.
            var report = await _sync.SyncAsync(_token, _venueCode, default, DeliverReplayedSaleAsync);
            // The chip is hidden only when nothing is waiting and nothing was refused.
            if (report.Waiting == 0 && report.Refused == 0)
            {
                PendingSyncChip.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Example: 3 waiting and 0 refused gives "3 menunggu sinkron"; 0 and 2 gives "2
                // penjualan perlu ditinjau"; 3 and 2 shows both counts. Any refusal turns the chip
                // rose.
                PendingSyncText.Text = report.Refused == 0
                    ? $"{report.Waiting} menunggu sinkron"
                    : report.Waiting == 0
                        ? $"{report.Refused} penjualan perlu ditinjau"
                        : $"{report.Waiting} menunggu, {report.Refused} perlu ditinjau";
                PendingSyncChip.Background = BrushOf(report.Refused > 0 ? "RoseSoft" : "AmberSoft");
                PendingSyncText.Foreground = BrushOf(report.Refused > 0 ? "RoseText" : "AmberText");
                PendingSyncChip.Visibility = Visibility.Visible;
            }

            // A ticket print failure takes precedence over the synced-count message.
            if (_deliveryError is not null)
            {
                SetStatus(_deliveryError, isError: true);
                return;
            }
            if (report.Synced > 0) SetStatus($"{report.Synced} penjualan tersinkron.", isError: false);
        }
        catch (Exception)
        {
            // When sync throws, the chip stays visible with a generic label and keeps its previous
            // colours; the summary fetch still proceeds afterwards.
            PendingSyncText.Text = "Sinkron tertunda";
            PendingSyncChip.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Rebuilds the ticket from the stored sale and the catalog, prints it and logs the print
    /// attempt. The returned flag tells the sync service whether the ticket was delivered.
    /// </summary>
    private async Task<bool> DeliverReplayedSaleAsync(SaleSyncSuccess success)
    {
        var sale = success.Sale;
        // The vehicle name comes from the catalog; an absent or unknown id yields no name.
        var vehicle = sale.VehicleTypeId is null
            ? null
            : _catalog.VehicleTypes.FirstOrDefault(item => item.Id == sale.VehicleTypeId);
        var receipt = ReceiptComposer.Compose(success.Result, _catalog.Tenant.Name, sale.CreatedAt, sale.PaymentMethod,
            vehicle?.Name, sale.PlateNumber, sale.CustomerName, sale.PaidAmount).Receipt;
        // A sale with no ticket to print counts as delivered.
        if (receipt is null) return true;

        var printer = new SalePrinter(_printer);
        // Printing runs on a thread-pool thread so the UI thread stays responsive; execution
        // continues on the UI thread after the await.
        var outcome = await Task.Run(() => printer.PrintResult(receipt, _venueCode, _catalog.Tenant.Name, null));
        try
        {
            await _client.RecordPrinterLogAsync(_token, outcome.Queue ?? string.Empty, DeviceIdentity.Current,
                outcome.Succeeded ? "success" : "failed", outcome.Error, "receipt");
        }
        catch (Exception)
        {
            // Auditing never blocks a replayed sale.
        }
        if (outcome.Succeeded) return true;

        // Each failure overwrites this field, so only the last failure in a batch reaches the
        // footer.
        _deliveryError = $"Penjualan {receipt.TransactionCode} tersinkron, tetapi tiket gagal dicetak: {outcome.Error}. Tiket dicoba lagi pada sinkronisasi berikutnya.";
        return false;
    }

    /// <summary>
    /// Builds the venue's state fresh from the summary instead of merging it into the local state.
    /// </summary>
    private void HydrateSession(MyShiftSummary summary)
    {
        // When there is no attendance, any stale shift is released back to check-in.
        if (summary.AttendanceId is null)
        {
            // With no attendance on the server, a shift still held locally is recorded as checked
            // out, which reopens check-in.
            if (Session.StateFor(_venueCode).ActiveShift is { } stranded)
                Session.Update(_venueCode, TillState.Empty.WithCheckOut(stranded));
            return;
        }

        // Without a shift date from the server, the session's Today is used.
        var attendance = new AttendanceRecord(
            summary.AttendanceId, summary.ShiftDate ?? Session.Today, summary.CheckInAt, summary.CheckOutAt,
            summary.Location, CheckOutLocation: null!);
        var drawer = summary.Drawer is null ? null : ToDrawerRecord(summary.Drawer, summary.AttendanceId);

        // A checkout time marks the attendance as ended; otherwise it is active.
        var state = summary.CheckOutAt is not null
            ? TillState.Empty.WithCheckOut(attendance)
            : TillState.Empty.WithCheckIn(attendance);
        if (drawer is not null) state = state.WithDrawer(drawer);

        // A rejected drawer is kept only when it has a non-empty id.
        if (summary.RejectedDrawer is { Drawer.Id.Length: > 0 } rejected)
            state = state.WithRejectedDrawer(ToDrawerRecord(rejected.Drawer, rejected.AttendanceId), rejected.ShiftDate);

        Session.Update(_venueCode, state);
    }

    /// <summary>
    /// When the server omits the drawer id, one is built from the attendance id. Cash collected is
    /// kept only for closed drawers; an open drawer carries null.
    /// </summary>
    private static DrawerRecord ToDrawerRecord(MyShiftDrawer drawer, string attendanceId) => new(
        drawer.Id ?? $"my-shift-{attendanceId}", attendanceId, drawer.OpeningAmount, drawer.ClosingAmount,
        drawer.ClosedAt is not null ? drawer.CashCollected : null, drawer.PhysicalCount, drawer.ExpectedCash,
        drawer.VerificationState, drawer.OpenedAt, drawer.ClosedAt, drawer.ExpectedNonCash,
        drawer.CashDifference, drawer.NonCashDifference, drawer.Status, drawer.RejectedAt, drawer.RejectionReason);

    private void RenderSummary()
    {
        if (_summary is null)
        {
            ShiftDurationText.Text = "—";
            ShiftTransactionsText.Text = "—";
            ShiftIncomeText.Text = "—";
            SellStatText.Text = "—";
            return;
        }

        var checkIn = _summary.CheckInAt;
        var checkOut = _summary.CheckOutAt;
        if (checkIn is null)
            ShiftDurationText.Text = "—";
        else
        {
            // The duration runs to checkout if there is one, otherwise to now, clamped at zero.
            // Example: check-in 08:00 and checkout 16:30 gives "8j 30m selesai".
            var end = checkOut ?? Session.Clock.Now;
            var elapsed = end - checkIn.Value;
            if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
            ShiftDurationText.Text = Duration(elapsed) + (checkOut is null ? " berjalan" : " selesai");
        }

        // Uses Indonesian digit grouping, so 1234 becomes "1.234".
        var count = _summary.Sales.Transactions.ToString("N0", CultureInfo.GetCultureInfo("id-ID"));
        var income = MoneyLabels.Amount(_summary.Sales.TotalIncome);
        ShiftTransactionsText.Text = count;
        ShiftIncomeText.Text = income;
        SellStatText.Text = $"{count} transaksi · {income}";
    }

    private async Task LoadLocationsAsync()
    {
        // The selection is captured before the list is replaced, so it can be restored by id.
        var previous = LocationPicker.SelectedItem as VenueLocationRecord;
        try
        {
            var locations = await _client.GetCheckInLocationsAsync(_token);
            LocationPicker.ItemsSource = locations;
            var restored = -1;
            for (var index = 0; index < locations.Count; index++)
                if (previous is not null && locations[index].Id == previous.Id) restored = index;
            // The earlier choice is restored if it is still listed. Otherwise a list with exactly
            // one location selects it, and a longer list leaves the picker empty.
            LocationPicker.SelectedIndex = restored >= 0 ? restored : (locations.Count == 1 ? 0 : -1);

            CheckInLocationHint.Text = locations.Count == 0
                ? "Belum ada lokasi aktif. Minta admin menambahkannya di Pengaturan dashboard."
                : string.Empty;
        }
        catch (DaldatraApiException ex)
        {
            if (ex.IsUnauthorized) { SignOut(); return; }
            CheckInLocationHint.Text = ex.UserMessage;
        }
        catch (Exception)
        {
            CheckInLocationHint.Text = "Lokasi belum dapat dimuat. Tekan segarkan data.";
        }
        // Runs after loading or a handled failure, though not after sign-out, so the check-in
        // button matches the new list.
        Refresh();
    }

    private void OnLocationChanged(object sender, SelectionChangedEventArgs e)
    {
        var state = Session.StateFor(_venueCode);
        // A quick toggle on selection; the full rules are applied again on the next Refresh.
        CheckInButton.IsEnabled = !state.IsCheckedIn && LocationPicker.SelectedItem is VenueLocationRecord;
    }

    private async void OnCheckInClick(object sender, RoutedEventArgs? e)
    {
        // State is captured before the call, so success builds on it and failure restores it with
        // the error attached.
        var previous = Session.StateFor(_venueCode);
        if (previous.IsCheckedIn || previous.IsTodayClosed) return;
        if (LocationPicker.SelectedItem is not VenueLocationRecord location)
        {
            SetStatus("Pilih lokasi check-in terlebih dahulu.", isError: true);
            LocationPicker.Focus(FocusState.Programmatic);
            return;
        }

        CheckInButton.IsEnabled = false;
        // The loading state stays in place while the request is pending, and Refresh repaints the
        // dashboard from it.
        Session.Update(_venueCode, TillState.Loading);
        Refresh();
        try
        {
            var attendance = await _client.CheckInAsync(_token, Session.Today, location.Id);
            Session.Update(_venueCode, previous.WithCheckIn(attendance));
            SetStatus("Check-in tercatat.", isError: false);
            // The summary fetch then replaces this local state with the server's view.
            await RefreshSummaryAsync();
        }
        catch (DaldatraApiException ex)
        {
            Session.Update(_venueCode, previous.WithError(ex.UserMessage));
            SetStatus(ex.UserMessage, isError: true);
            if (ex.IsUnauthorized) SignOut();
        }
        finally { Refresh(); }
    }

    private async void OnCheckOutClick(object sender, RoutedEventArgs e)
    {
        var previous = Session.StateFor(_venueCode);
        // Same capture, loading and restore pattern as check-in, gated by the check-out rule.
        if (!TillActions.CheckOut(previous).Allowed) return;

        CheckOutButton.IsEnabled = false;
        Session.Update(_venueCode, TillState.Loading);
        Refresh();
        try
        {
            var attendance = await _client.CheckOutAsync(_token);
            Session.Update(_venueCode, previous.WithCheckOut(attendance));
            SetStatus("Shift diakhiri.", isError: false);
            await RefreshSummaryAsync();
        }
        catch (DaldatraApiException ex)
        {
            Session.Update(_venueCode, previous.WithError(ex.UserMessage));
            SetStatus(ex.UserMessage, isError: true);
            if (ex.IsUnauthorized) SignOut();
        }
        finally { Refresh(); }
    }

    private async void OnOpenDrawerQuickClick(object sender, RoutedEventArgs e)
    {
        var state = Session.StateFor(_venueCode);
        if (!TillActions.OpenDrawer(state).Allowed) return;
        OpenDrawerQuickButton.IsEnabled = false;
        SetStatus("Membuka laci...", isError: false);
        try
        {
            var drawer = await _client.OpenDrawerAsync(_token);
            Session.Update(_venueCode, state.WithDrawer(drawer));
            SetStatus("Laci dibuka · modal " + MoneyLabels.Amount(drawer.OpeningAmount), isError: false);
            await RefreshSummaryAsync();
        }
        catch (DaldatraApiException ex)
        {
            SetStatus(ex.UserMessage, isError: true);
            if (ex.IsUnauthorized) SignOut();
        }
        finally { Refresh(); }
    }

    /// <summary>
    /// Returns null without printing while the drawer is still open. Otherwise it returns the
    /// message and error flag for DrawerScreen to show.
    /// </summary>
    private async Task<(string Message, bool IsError)?> PrintShiftReportAsync(DrawerRecord drawer)
    {
        if (drawer.ClosedAt is null) return null;
        // The summary is refreshed first so the report's sales totals are current; if that fetch
        // fails, Sales is null.
        await RefreshSummaryAsync();
        var report = new ShiftReportRequest
        {
            Brand = new ReceiptBrand { Name = _catalog.Tenant.Name },
            Operator = _operatorName,
            DrawerId = drawer.Id,
            OpenedAt = drawer.OpenedAt,
            ClosedAt = drawer.ClosedAt,
            OpeningAmount = drawer.OpeningAmount,
            ExpectedCash = drawer.ExpectedCash,
            ExpectedNonCash = drawer.ExpectedNonCash,
            ActualCash = drawer.ClosingAmount,
            CashDifference = drawer.CashDifference,
            NonCashDifference = drawer.NonCashDifference,
            DrawerStatus = drawer.Status,
            Sales = _summary?.Sales,
            PrintedAt = DateTimeOffset.UtcNow
        };
        var printer = new SalePrinter(_printer);
        // Runs on a thread-pool thread like ticket printing; the print log is recorded afterwards
        // and its failure is ignored.
        var outcome = await Task.Run(() => printer.PrintShiftReport(report, _venueCode));
        var message = outcome.Succeeded ? "Laporan tutup laci tercetak." : "Laporan tutup laci gagal dicetak: " + outcome.Error;
        SetStatus(message, isError: !outcome.Succeeded);
        try
        {
            await _client.RecordPrinterLogAsync(_token, outcome.Queue ?? string.Empty, DeviceIdentity.Current,
                outcome.Succeeded ? "success" : "failed", outcome.Error, "shift_report");
        }
        catch (Exception)
        {
            // Auditing never blocks a shift close.
        }
        return (message, IsError: !outcome.Succeeded);
    }

    private async void OnRefreshDataClick(object sender, RoutedEventArgs e)
    {
        // Locations load before the summary. The closing message replaces whatever status those
        // steps left in the footer.
        Refresh();
        await LoadLocationsAsync();
        await RefreshSummaryAsync();
        SetStatus("Data disegarkan dari server.", isError: false);
    }

    private void OnOpenPosClick(object sender, RoutedEventArgs e) => OpenPos();

    private void OpenPos()
    {
        // Selling permission is checked again here, since this can be reached from buttons painted
        // before the last state change.
        if (!TillActions.Sell(Session.StateFor(_venueCode)).Allowed) return;
        if (_posWindow is not null)
        {
            _posWindow.Activate();
            return;
        }

        // The delegate lets the sales window ask the sell rule against the current session state
        // whenever it needs to.
        _posWindow = new PosWindow(_client, _settings, _cache, _printers, _printer, _token, _catalog, _operatorName,
            () => TillActions.Sell(Session.StateFor(_venueCode)));
        _posWindow.Closed += (_, _) => _posWindow = null;
        _posWindow.Activate();
    }

    private async void OnPosGateActionClick(object sender, RoutedEventArgs e)
    {
        var state = Session.StateFor(_venueCode);
        // Without a check-in, the button returns to the dashboard and focuses the location picker.
        if (!state.IsCheckedIn) { SelectSection(ShellSection.Dashboard); LocationPicker.Focus(FocusState.Programmatic); return; }
        if (TillActions.Sell(state).Allowed) { OpenPos(); return; }

        var openDrawer = TillActions.OpenDrawer(state);
        // With selling blocked and no drawer allowed, the rule's reason goes to the footer.
        if (!openDrawer.Allowed) { SetStatus(openDrawer.Reason, isError: true); return; }

        PosGateActionButton.IsEnabled = false;
        try
        {
            var drawer = await _client.OpenDrawerAsync(_token);
            Session.Update(_venueCode, state.WithDrawer(drawer));
            SetStatus("Laci dibuka · modal " + MoneyLabels.Amount(drawer.OpeningAmount), isError: false);
            await RefreshSummaryAsync();
        }
        catch (DaldatraApiException ex) { SetStatus(ex.UserMessage, isError: true); if (ex.IsUnauthorized) SignOut(); }
        finally { PosGateActionButton.IsEnabled = true; Refresh(); }
        // Opens the sales window only if opening the drawer made selling allowed.
        if (TillActions.Sell(Session.StateFor(_venueCode)).Allowed) OpenPos();
    }

    private void SignOut()
    {
        // The stored token and this venue's session state are cleared before the login window is
        // shown.
        _settings.ClearToken(_venueCode);
        Session.Clear(_venueCode);
        OpenSignIn();
    }

    internal void ForceSignOut() => SignOut();

    private void OpenSignIn()
    {
        // The login window becomes App.MainWindow and is activated before this window closes.
        var login = new LoginWindow(_client, _settings, _cache, _printers);
        App.MainWindow = login;
        login.Activate();
        Close();
    }

    private void SetStatus(string message, bool isError)
    {
        // A single status line, so each call overwrites the last; errors use the full ink colour
        // and other messages the muted one.
        ShiftStatusMessage.Text = message;
        ShiftStatusMessage.Foreground = BrushOf(isError ? "Ink" : "InkMuted");
    }
}
