/*
 * Runs sign-in before a shift. On load it first tries to resume the saved session and, if that
 * works, goes straight to the shift window; otherwise the form stays up and an update hint loads
 * in the background. A manual sign-in validates the fields and logs in. It then loads the
 * catalogue with the new token and checks that the catalogue belongs to the requested venue. Only
 * after that does it store the token and cache the catalogue. Both paths end in OpenTill, which
 * replaces this window as the app's main window.
 */
using System.Net;
using Daldatra.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Daldatra.Printing;

namespace Daldatra.WinUI;

public sealed partial class LoginWindow : Window
{
    private readonly DaldatraApiClient _client;
    private readonly TenantKeyedSettings _settings;
    private readonly TenantCache _cache;
    private readonly PrinterSettings _printers;
    /// <summary>
    /// Set only by ResumeAsync when it returns true, and read by OnLoaded; both stay null
    /// otherwise.
    /// </summary>
    private string? _resumedToken;
    private CatalogResponse? _resumedCatalog;
    /// <summary>
    /// Operator name shown for a resumed session, which yields no user name; the role is passed as
    /// null.
    /// </summary>
    private const string ResumedOperator = "Sesi tersimpan";

    public LoginWindow(DaldatraApiClient client, TenantKeyedSettings settings,
        TenantCache cache, PrinterSettings printers)
    {
        _client = client;
        _settings = settings;
        _cache = cache;
        _printers = printers;
        InitializeComponent();
        // Fixed-size 1328 by 712 DIP window, shrunk to fit and centred by WindowSizing.
        WindowSizing.Set(this, 1328, 712, resizable: false);
        FooterVersionText.Text = $"© 2026 DALDATRA POS v{AppVersion.Value}";
        // Every edit re-evaluates the saved-venue hint in the status line.
        VenueCodeBox.TextChanged += (_, _) => RefreshSavedVenueHint();
    }

    /// <summary>
    /// Called once the window is ready to show: it first tries to resume
    /// the last session and, when that works, opens the till screen at
    /// once. Otherwise the sign-in form shows as usual.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (await ResumeAsync())
        {
            // A true result guarantees both fields were set, hence the null-forgiving reads.
            OpenTill(_resumedToken!, _resumedCatalog!, ResumedOperator, role: null);
            return;
        }

        VenueCodeBox.Focus(FocusState.Programmatic);
        // Discarded task: the update check runs without delaying the form, and only when the form
        // is actually shown.
        _ = ShowUpdateHintAsync();
    }

    /// <summary>
    /// Carries out the <see cref="SessionResume"/> decision. Returns true
    /// only when the saved session can be resumed; the token and catalogue
    /// are kept to open the till screen. Any other answer leaves the form
    /// showing, with its own note.
    /// </summary>
    internal async Task<bool> ResumeAsync()
    {
        var lastCode = _settings.LastCode;
        if (lastCode is not null)
        {
            // Prefills the last venue so that, if the session cannot be resumed, the cashier only
            // has to type the password.
            VenueCodeBox.Text = lastCode;
            SetStatus("Memeriksa sesi tersimpan...", isError: false);
        }

        var resume = new SessionResume(_client, _settings);
        var result = await resume.TryResumeAsync(CancellationToken.None);
        switch (result.Outcome)
        {
            case SessionResumeOutcome.Restored:
                CatalogResponse catalog = result.Catalog!;
                try
                {
                    // The fresh catalogue is cached under the resumed venue code just as after a
                    // manual sign-in, stamped with the current UTC time.
                    _cache.SaveCatalog(result.VenueCode!, catalog.ToSnapshot(DateTimeOffset.UtcNow),
                        catalog.ToIdentity());
                }
                catch (TenantCacheCorruptException)
                {
                    // A failed cache write does not hold the cashier up, because the
                    // fresh catalogue is already in memory for the new screen.
                }

                _resumedToken = result.Token;
                _resumedCatalog = catalog;
                return true;
            case SessionResumeOutcome.Expired:
                SetStatus("Sesi tersimpan sudah berakhir. Masukkan sandi untuk melanjutkan.",
                    isError: false);
                return false;
            case SessionResumeOutcome.Offline:
                SetStatus("Perangkat sedang offline. Sesi tersimpan dipakai lagi saat jaringan " +
                    "pulih; masuk dengan sandi bila ingin langsung berjualan.", isError: false);
                return false;
            default:
                // Any other outcome clears the checking message.
                SetStatus(string.Empty, isError: false);
                return false;
        }
    }

    private void SetStatus(string message, bool isError)
    {
        StatusText.Text = message;
        StatusText.Foreground = (Brush)Application.Current.Resources[
            isError ? "Ink" : "InkMuted"];
    }

    /// <summary>
    /// Signs in with venue code, email and password. The password is cleared
    /// when the server refuses the attempt. Right after login the product
    /// catalogue is fetched: that is the real test of access to the till
    /// app; when it passes, the catalogue is cached for offline use and the
    /// till screen opens.
    /// </summary>
    private async void OnSignInClick(object sender, RoutedEventArgs e)
    {
        // Disabled for the whole attempt so a double click cannot start two logins; the finally
        // block re-enables it on every exit, including the early validation returns.
        SignInButton.IsEnabled = false;
        SetStatus("Menghubungi DALDATRA...", isError: false);
        try
        {
            if (!VenueCode.IsValid(VenueCodeBox.Text))
            {
                SetStatus("Kode venue hanya huruf dan angka, 3 sampai 30 karakter.", isError: true);
                return;
            }

            var code = VenueCode.Normalize(VenueCodeBox.Text);
            var email = EmailBox.Text.Trim();
            if (email.Length == 0)
            {
                SetStatus("Email belum diisi.", isError: true);
                return;
            }

            var password = PasswordBox.Password;
            if (password.Length == 0)
            {
                SetStatus("Sandi belum diisi.", isError: true);
                return;
            }

            var loginResult = await _client.LoginAsync(code, email, password, CancellationToken.None);

            CatalogResponse catalog;
            try
            {
                // This is the first call made with the new token; a 403 response means the account
                // can log in but has no till access.
                catalog = await _client.GetCatalogAsync(loginResult.PersonalAccessToken,
                    CancellationToken.None);
            }
            catch (DaldatraApiException fail) when (fail.StatusCode == HttpStatusCode.Forbidden)
            {
                SetStatus("Akun ini tidak memiliki akses ke aplikasi kasir. Gunakan dashboard web " +
                    "untuk fitur lainnya.", isError: true);
                return;
            }
            catch (DaldatraApiException fail)
            {
                // Login succeeded, but the token is not saved when the
                // catalogue fails to load. The new token is kept only once the
                // cashier can go on to the sales screen.
                SetStatus("Masuk berhasil, tetapi katalog harga gagal dimuat: " +
                    fail.UserMessage, isError: true);
                return;
            }

            // Stops a catalogue for another venue from being cached under this code; the
            // comparison ignores case, so abc123 and ABC123 match.
            if (!string.Equals(catalog.Tenant.Code, code, StringComparison.OrdinalIgnoreCase))
            {
                SetStatus("Server membalas untuk venue lain. Coba masuk ulang.", isError: true);
                return;
            }

            try
            {
                // The token is saved only after the catalogue checks pass, keyed by the normalised
                // code that RefreshSavedVenueHint later looks up with HasToken.
                _settings.SetToken(code, loginResult.PersonalAccessToken);
            }
            catch (TokenProtectionUnavailableException)
            {
                // The session keeps running in memory but is not saved to
                // disk. The cashier signs in with the password again next
                // shift.
                SetStatus("Masuk berhasil, tetapi perangkat ini tidak dapat mengingat sesi. " +
                    "Masukkan sandi lagi pada shift berikutnya.", isError: false);
            }

            try
            {
                // If the cache write fails, the till still opens with the in-memory catalogue;
                // only the status message tells the cashier.
                _cache.SaveCatalog(code, catalog.ToSnapshot(DateTimeOffset.UtcNow), catalog.ToIdentity());
            }
            catch (TenantCacheCorruptException)
            {
                SetStatus("Cache perangkat rusak dan tidak dapat diperbarui. Hubungi admin.", isError: true);
            }

            // Reached even when storing the token or caching failed above, because the catalogue
            // is already in memory.
            OpenTill(loginResult.PersonalAccessToken, catalog, loginResult.User.Name, loginResult.User.Role);
        }
        catch (ArgumentException fail)
        {
            // Any ArgumentException raised during the attempt is shown as-is, and the password is
            // kept.
            SetStatus(fail.Message, isError: true);
        }
        catch (DaldatraApiException fail)
        {
            // Login failures land here: the message is shown, then the password is cleared and
            // focused for a retry.
            SetStatus(fail.UserMessage, isError: true);
            PasswordBox.Password = string.Empty;
            PasswordBox.Focus(FocusState.Programmatic);
        }
        finally
        {
            SignInButton.IsEnabled = true;
        }
    }

    private void OpenTill(string token, CatalogResponse catalog, string operatorName, string? role)
    {
        // The shift window gets the same shared client, settings, cache and printer settings, plus
        // a receipt printer built on those printer settings.
        var shift = new ShiftWindow(_client, _settings, _cache, _printers,
            new SystemReceiptPrinter(_printers), token, catalog, operatorName, role);
        // The shift window is registered as the main window and activated before this one closes,
        // so an app window is always open.
        App.MainWindow = shift;
        shift.Activate();
        Close();
    }

    /// <summary>
    /// Warns, without blocking sign-in, when the release page shows a newer
    /// version. Failing silently is deliberate: an update check is not worth
    /// getting in the way of a cashier who wants to start selling.
    /// </summary>
    private async Task ShowUpdateHintAsync()
    {
        try
        {
            var latest = await new UpdateChecker(_client).FetchAsync(CancellationToken.None);
            // Nothing is shown when the published version is not newer than this build.
            if (!latest.IsNewerThan(CurrentVersion))
            {
                return;
            }

            UpdateText.Text = $"Versi {latest.Version} sudah tersedia. " +
                "Hubungi admin untuk pembaruan sebelum shift berikutnya.\n" + latest.Changelog;
            UpdateText.Visibility = Visibility.Visible;
        }
        catch (DaldatraApiException)
        {
            // Being offline is not the cashier's problem: the offline
            // catalogue can still be used later.
            UpdateText.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// A version string that does not parse, such as 1.4.2-beta with its text suffix, falls back to
    /// 0.0.0.
    /// </summary>
    private static Version CurrentVersion => Version.TryParse(AppVersion.Value, out var parsed)
        ? parsed
        : new Version(0, 0, 0);

    private void RefreshSavedVenueHint()
    {
        // Under three trimmed characters the line is cleared without an error, so the first
        // keystrokes raise no complaint.
        if (VenueCodeBox.Text.Trim().Length < 3)
        {
            StatusText.Text = string.Empty;
            return;
        }

        if (!VenueCode.IsValid(VenueCodeBox.Text))
        {
            SetStatus("Kode venue hanya huruf dan angka, 3 sampai 30 karakter.", isError: true);
            return;
        }

        var code = VenueCode.Normalize(VenueCodeBox.Text);
        // If the device already holds a token for this code, the hint asks only for the password;
        // otherwise the status is cleared.
        SetStatus(_settings.HasToken(code)
            ? $"Perangkat ini pernah masuk ke {code}. Masukkan sandi untuk melanjutkan."
            : string.Empty, isError: false);
    }
}
