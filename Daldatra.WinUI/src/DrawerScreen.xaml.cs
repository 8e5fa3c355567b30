/*
 * Drives a cash-drawer screen from one venue's entry in a shared till session. Refresh reads that
 * entry and decides which cards, labels and button states show, and every click handler ends by
 * calling it again. Opening and closing go through the API client with the login token, write the
 * returned drawer back into the session, then notify the host through the change callback. Closing
 * and the older-drawer recount both parse the typed amounts, fetch a server preview, then submit.
 * API failures land in one status line, and unauthorized ones also trigger the host's callback.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Daldatra.Core;

namespace Daldatra.WinUI;

public sealed partial class DrawerScreen : UserControl
{
    private readonly DaldatraApiClient _client;
    private readonly string _token;
    private readonly string _venueCode;
    private readonly TillSession _session;
    private readonly Action _onUnauthorized;
    private readonly Action _onChanged;
    /// <summary>
    /// Host hook run after a close or on a print request. A non-null result is a message to append
    /// with its error flag; null means there is nothing to add.
    /// </summary>
    private readonly Func<DrawerRecord, Task<(string Message, bool IsError)?>> _onDrawerClosed;

    /// <summary>
    /// Optional callbacks fall back to no-op versions, so the handlers can invoke them without null
    /// checks. The default report hook returns null, which leaves the close message unchanged.
    /// </summary>
    public DrawerScreen(
        DaldatraApiClient client,
        string token,
        string venueCode,
        TillSession session,
        Action? onUnauthorized = null,
        Action? onChanged = null,
        Func<DrawerRecord, Task<(string Message, bool IsError)?>>? onDrawerClosed = null)
    {
        _client = client;
        _token = token;
        _venueCode = venueCode;
        _session = session;
        _onUnauthorized = onUnauthorized ?? (() => { });
        _onChanged = onChanged ?? (() => { });
        _onDrawerClosed = onDrawerClosed ?? (_ => Task.FromResult<(string Message, bool IsError)?>(null));

        // Refresh writes to the named XAML elements, which exist only after InitializeComponent,
        // so this order is required.
        InitializeComponent();
        Refresh();
    }

    /// <summary>
    /// Rebuilds every label, visibility and button state from this venue's session state alone and
    /// keeps nothing of its own, so it can be called again after any change.
    /// </summary>
    public void Refresh()
    {
        var state = _session.StateFor(_venueCode);
        var drawer = state.Drawer;
        // The load line is empty once data has loaded. A failure shows the state's error message
        // in preference to the fixed fallback.
        LoadText.Text = state.LoadState switch
        {
            DataLoadState.Empty => "Belum ada laci kas pada shift ini.",
            DataLoadState.Loading => "Memuat data laci kas...",
            DataLoadState.Error => state.ErrorMessage ?? "Data laci kas gagal dimuat.",
            _ => string.Empty
        };
        // A drawer counts as open only when it exists and has no close time. Examples: a closed
        // and rejected drawer shows the close card for a recount and hides the done card. A closed
        // drawer that is not rejected shows only the done card. No drawer shows the open card.
        var openDrawer = drawer is not null && drawer.ClosedAt is null;
        var isRejected = state.IsDrawerRejected;
        CloseCard.Visibility = openDrawer || isRejected ? Visibility.Visible : Visibility.Collapsed;
        OpenCard.Visibility = drawer is null ? Visibility.Visible : Visibility.Collapsed;
        DoneCard.Visibility = drawer is not null && !openDrawer && !isRejected ? Visibility.Visible : Visibility.Collapsed;

        DrawerStatusText.Text = drawer is null
            ? "Belum ada laci yang dibuka pada shift ini."
            : drawer.ClosedAt is null
                ? "Laci kas sedang terbuka."
                : isRejected
                    ? "Hitungan ditolak admin."
                    : "Laci kas sudah ditutup.";

        CloseCardTitle.Text = isRejected
            ? "Hitung ulang laci"
            : "Tutup laci";
        CloseCardNote.Text = isRejected
            ? "Hitung ulang uang laci, lalu kirim koreksi. Admin meninjau hasilnya sekali lagi."
            : "Hitung uang di laci, lalu tutup sebelum mengakhiri shift.";
        CloseDrawerButton.Content = isRejected ? "Kirim hitungan ulang" : "Tutup laci";

        // The rejection reason is shown only when non-empty, otherwise a fixed no-reason note
        // appears. Outside a rejection the notice is cleared and collapsed.
        RejectedNoticeText.Text = isRejected
            ? drawer?.RejectionReason is { Length: > 0 } reason
                ? $"Alasan penolakan: {reason}"
                : "Admin menolak hitungan ini tanpa catatan alasan."
            : string.Empty;
        RejectedNoticeText.Visibility = isRejected ? Visibility.Visible : Visibility.Collapsed;

        OpeningCashText.Text = drawer is null ? "-" : MoneyLabels.Amount(drawer.OpeningAmount);
        ClosingCashText.Text = MoneyLabels.Amount(drawer?.ClosingAmount);
        ExpectedCashText.Text = MoneyLabels.ExpectedCash(drawer?.ExpectedCash);
        CashCollectedText.Text = MoneyLabels.Amount(drawer?.CashCollected);
        PhysicalCountText.Text = MoneyLabels.Amount(drawer?.PhysicalCount);
        VerificationText.Text = VerificationLabels.For(drawer?.VerificationState);
        DoneNoteText.Text = drawer?.ClosingAmount is { } closingAmount
            ? $"Uang penutup tercatat {MoneyLabels.Amount(closingAmount)}."
            : "Kas hari ini sudah ditutup.";

        // The older rejected drawer is tracked apart from the current one, so its card can appear
        // alongside any of the cards above. Its button is enabled here because the recount handler
        // disables it and relies on this method to restore it.
        var oldRejectedDrawer = state.RejectedDrawer;
        OldRejectedCard.Visibility = oldRejectedDrawer is null ? Visibility.Collapsed : Visibility.Visible;
        if (oldRejectedDrawer is not null)
        {
            OldRejectedTitle.Text = state.RejectedDrawerDate is { Length: > 0 } rejectedDate
                ? $"Hitungan laci {rejectedDate} ditolak"
                : "Hitungan laci lama ditolak";
            OldRejectedNote.Text = oldRejectedDrawer.RejectionReason is { Length: > 0 } rejectionReason
                ? $"Alasan penolakan: {rejectionReason}"
                : "Admin menolak hitungan ini tanpa catatan alasan.";
            OldRejectedExpected.Text =
                $"Kas diharapkan saat ditutup: tunai {MoneyLabels.ExpectedCash(oldRejectedDrawer.ExpectedCash)}, " +
                $"non-tunai {MoneyLabels.Amount(oldRejectedDrawer.ExpectedNonCash)}.";
            OldRecountButton.IsEnabled = true;
            OldRecountReasonText.Text = "Periode penjualan tetap pada penutupan pertama.";
        }
        else
        {
            OldRecountReasonText.Text = string.Empty;
        }

        // Button enabling and the hint lines come from the same TillActions checks the click
        // handlers repeat. A refused action shows its reason in place of the hint.
        var openAction = TillActions.OpenDrawer(state);
        OpenDrawerButton.IsEnabled = openAction.Allowed;
        OpenReasonText.Text = openAction.Allowed ? "Modal laci diambil dari pengaturan venue di server." : openAction.Reason;
        var closeAction = TillActions.CloseDrawer(state);
        CloseDrawerButton.IsEnabled = closeAction.Allowed;
        CloseReasonText.Text = closeAction.Allowed
            ? (isRejected
                ? "Periode penjualan tetap pada penutupan pertama."
                : "Isi jumlah uang penutup. Hitungan fisik boleh dikosongkan.")
            : closeAction.Reason;
    }

    /// <summary>
    /// Rechecks the rule at click time because state may have changed since the last Refresh. The
    /// button stays disabled during the call, and the final Refresh restores it from the rules
    /// whether or not the call failed.
    /// </summary>
    private async void OnOpenDrawerClick(object sender, RoutedEventArgs e)
    {
        if (!TillActions.OpenDrawer(_session.StateFor(_venueCode)).Allowed)
        {
            return;
        }

        OpenDrawerButton.IsEnabled = false;
        SetStatus("Membuka laci kas...", isError: false);
        try
        {
            var drawer = await _client.OpenDrawerAsync(_token);
            // The returned drawer is stored in the session before the host is notified, so the
            // host sees the new drawer when it reads the session.
            _session.Update(_venueCode, _session.StateFor(_venueCode).WithDrawer(drawer));
            _onChanged();
            SetStatus($"Laci dibuka. Modal awal dari server: {MoneyLabels.Amount(drawer.OpeningAmount)}.", isError: false);
        }
        catch (DaldatraApiException error)
        {
            HandleFailure(error);
        }
        finally
        {
            Refresh();
        }
    }

    /// <summary>
    /// Validation runs before the button is disabled, so bad input returns with the button still
    /// usable. The recount flag is captured first because the returned drawer replaces the state
    /// that decided it.
    /// </summary>
    private async void OnCloseDrawerClick(object sender, RoutedEventArgs e)
    {
        var state = _session.StateFor(_venueCode);
        if (!TillActions.CloseDrawer(state).Allowed)
        {
            return;
        }
        var recount = state.IsDrawerRejected;
        if (!TryMoney(ClosingAmountBox.Text, out var closing) || closing < 0)
        {
            SetStatus("Jumlah uang penutup harus angka dan tidak boleh negatif.", isError: true);
            ClosingAmountBox.Focus(FocusState.Programmatic);
            return;
        }

        // Physical count is optional. A blank or whitespace-only box sends null, and any other
        // text must parse to a non-negative amount.
        decimal? counted = null;
        if (PhysicalCountBox.Text.Trim().Length > 0)
        {
            if (!TryMoney(PhysicalCountBox.Text, out var physical) || physical < 0)
            {
                SetStatus("Hitungan fisik harus angka dan tidak boleh negatif.", isError: true);
                PhysicalCountBox.Focus(FocusState.Programmatic);
                return;
            }
            counted = physical;
        }

        CloseDrawerButton.IsEnabled = false;
        try
        {
            // The preview is fetched before closing. Its status line is shown only until the next
            // status call replaces it.
            var preview = await _client.PreviewDrawerAsync(_token);
            SetStatus(
                $"Perkiraan server: tunai {MoneyLabels.Amount(preview.ExpectedCash)}, " +
                $"non-tunai {MoneyLabels.Amount(preview.ExpectedNonCash)}, " +
                $"total di laci {MoneyLabels.Amount(preview.ExpectedTotal)}.",
                isError: false);

            SetStatus(recount ? "Mengirim hitungan ulang..." : "Menutup laci kas...", isError: false);
            var drawer = await _client.CloseDrawerAsync(_token, closing, counted);
            _session.Update(_venueCode, _session.StateFor(_venueCode).WithDrawer(drawer));
            // Inputs are cleared only after a successful close, so a failed attempt keeps what was
            // typed.
            ClosingAmountBox.Text = string.Empty;
            PhysicalCountBox.Text = string.Empty;
            var closeMessage =
                $"{(recount ? "Hitungan ulang terkirim" : "Laci ditutup")}. {VerificationLabels.For(drawer.VerificationState)}. " +
                $"Uang terkumpul {MoneyLabels.Amount(drawer.CashCollected)}.";
            SetStatus(closeMessage, isError: false);
            (string Message, bool IsError)? printStatus;
            // The report hook has its own try because the drawer is already closed and stored by
            // now. Any exception from the hook becomes an error note appended to the close
            // message, not a close failure.
            try
            {
                printStatus = await _onDrawerClosed(drawer);
            }
            catch
            {
                printStatus = ("Laporan tutup laci gagal disiapkan.", true);
            }
            // Keeps the close message and appends the hook's message. The colour follows the
            // hook's error flag and counts as not an error when the hook returned null.
            SetStatus(
                printStatus is { } status
                    ? $"{closeMessage} {status.Message}"
                    : closeMessage,
                printStatus?.IsError ?? false);
            _onChanged();
        }
        catch (DaldatraApiException error)
        {
            HandleFailure(error);
        }
        finally
        {
            Refresh();
        }
    }

    /// <summary>
    /// Resubmits a count for the older rejected drawer by passing its id to both preview and close.
    /// A target that is missing, has a blank id, or has an id starting with the my-shift- prefix is
    /// refused before any call.
    /// </summary>
    private async void OnOldRecountClick(object sender, RoutedEventArgs e)
    {
        var state = _session.StateFor(_venueCode);
        var target = state.RejectedDrawer;
        if (target is null ||
            string.IsNullOrWhiteSpace(target.Id) ||
            target.Id.StartsWith("my-shift-", StringComparison.Ordinal))
        {
            SetStatus("Laci lama tidak dapat dikenali. Muat ulang data kas.", isError: true);
            return;
        }

        if (!TryMoney(OldClosingAmountBox.Text, out var closing) || closing < 0)
        {
            SetStatus("Uang penutup laci lama harus angka dan tidak boleh negatif.", isError: true);
            OldClosingAmountBox.Focus(FocusState.Programmatic);
            return;
        }

        decimal? counted = null;
        if (OldPhysicalCountBox.Text.Trim().Length > 0)
        {
            if (!TryMoney(OldPhysicalCountBox.Text, out var physical) || physical < 0)
            {
                SetStatus("Hitungan fisik laci lama harus angka dan tidak boleh negatif.", isError: true);
                OldPhysicalCountBox.Focus(FocusState.Programmatic);
                return;
            }
            counted = physical;
        }

        OldRecountButton.IsEnabled = false;
        try
        {
            var preview = await _client.PreviewDrawerAsync(_token, default, target.Id);
            SetStatus(
                $"Perkiraan server laci lama: tunai {MoneyLabels.Amount(preview.ExpectedCash)}, " +
                $"non-tunai {MoneyLabels.Amount(preview.ExpectedNonCash)}, " +
                $"total di laci {MoneyLabels.Amount(preview.ExpectedTotal)}.",
                isError: false);

            SetStatus("Mengirim hitungan ulang laci lama...", isError: false);
            // The returned drawer is not written into the session here. The old-drawer card keeps
            // showing session data until the session itself is updated.
            var drawer = await _client.CloseDrawerAsync(_token, closing, counted, default, target.Id);
            OldClosingAmountBox.Text = string.Empty;
            OldPhysicalCountBox.Text = string.Empty;
            SetStatus(
                $"Hitungan ulang laci lama terkirim. {VerificationLabels.For(drawer.VerificationState)}. " +
                $"Uang terkumpul {MoneyLabels.Amount(drawer.CashCollected)}.",
                isError: false);
            _onChanged();
        }
        catch (DaldatraApiException error)
        {
            HandleFailure(error);
        }
        finally
        {
            Refresh();
        }
    }

    /// <summary>
    /// Runs the report hook for the current drawer, but only once that drawer has a close time. The
    /// button is re-enabled explicitly because Refresh never touches it. A null result leaves the
    /// preparing message in place.
    /// </summary>
    private async void OnPrintReportClick(object sender, RoutedEventArgs e)
    {
        var drawer = _session.StateFor(_venueCode).Drawer;
        if (drawer?.ClosedAt is null)
        {
            return;
        }

        PrintReportButton.IsEnabled = false;
        SetStatus("Menyiapkan laporan laci...", isError: false);
        try
        {
            var printStatus = await _onDrawerClosed(drawer);
            if (printStatus is { } status)
            {
                SetStatus(status.Message, status.IsError);
            }
        }
        catch
        {
            SetStatus("Laporan tutup laci gagal disiapkan.", isError: true);
        }
        finally
        {
            PrintReportButton.IsEnabled = true;
            Refresh();
        }
    }

    /// <summary>
    /// Tries Indonesian number formatting first, then invariant. Under id-ID, "1.500.000" parses as
    /// 1500000 and "1,5" as 1.5. Null text fails both attempts and yields false.
    /// </summary>
    private static bool TryMoney(string? text, out decimal value) =>
        decimal.TryParse(text?.Trim(), NumberStyles.Number, CultureInfo.GetCultureInfo("id-ID"), out value) ||
        decimal.TryParse(text?.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Sets the exception's user message first, and calls the host's callback only for an
    /// unauthorized error.
    /// </summary>
    private void HandleFailure(DaldatraApiException error)
    {
        SetStatus(error.UserMessage, isError: true);
        if (error.IsUnauthorized)
        {
            _onUnauthorized();
        }
    }

    /// <summary>
    /// One status line serves every handler, so each call replaces the previous message. The colour
    /// comes from the app resource named Ink for errors and InkMuted otherwise.
    /// </summary>
    private void SetStatus(string message, bool isError)
    {
        StatusText.Text = message;
        StatusText.Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[isError ? "Ink" : "InkMuted"];
    }
}
