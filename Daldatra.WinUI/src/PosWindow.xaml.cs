/*
 * Sells one checkout at a time on a single window: every change to quantity, vehicle, plate or
 * payment method goes through RefreshTotal, which paints a local preview at once and then asks the
 * server for a quote tagged with the cart combination and a version number. Pay is enabled only
 * when the shift gate allows it, any needed plate is present and a quote answers the current
 * combination. Pressing Pay freezes the checkout into a SaleSnapshot, sends it with a per-checkout
 * idempotency key, then composes, prints and reports the receipt and resets for the next customer.
 * When the server cannot be reached or faults, the same snapshot is queued on the device with
 * provisional ticket codes and printed anyway. While a purchase is running, _purchaseInFlight
 * makes every selection handler return early.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Daldatra.Core;
using Daldatra.Printing;
using Daldatra.WinUI.Infrastructure;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace Daldatra.WinUI;

/// <summary>
/// Ticket counter. Everything works from the catalog bundle cached at sign-in: the page paints from
/// memory, charges resolve the moment the operator picks something, and a refresh button pulls the
/// latest catalog without interrupting a sale.
/// </summary>
public sealed partial class PosWindow : Window
{
    /// <summary>
    /// Used for quotes, purchases, catalog refreshes and print logging; every call carries _token.
    /// </summary>
    private readonly DaldatraApiClient _client;
    private readonly TenantKeyedSettings _settings;
    private readonly TenantCache _cache;
    private readonly PrinterSettings _printers;
    private readonly SalePrinter _salePrinter;
    /// <summary>
    /// Invoked on every gate refresh and on Pay, never cached, so a drawer or check-in change made
    /// elsewhere takes effect without reopening the window.
    /// </summary>
    private readonly Func<ActionAvailability> _payGate;
    /// <summary>
    /// Holds sales priced and printed while the server was unreachable; QueueOfflineSaleAsync is
    /// its only writer here.
    /// </summary>
    private readonly PendingSaleStore _pending;
    /// <summary>
    /// Session token for this venue; ShowFailure clears the stored copy when the server answers
    /// unauthorized.
    /// </summary>
    private readonly string _token;
    /// <summary>
    /// Taken from the catalog at construction and never changed; a refreshed catalog for any other
    /// venue code is refused.
    /// </summary>
    private readonly string _venueCode;
    private readonly string _operatorName;

    /// <summary>
    /// Replaced only through ApplyCatalog, which also rebuilds the tiles that read it.
    /// </summary>
    private CatalogResponse _catalog;
    /// <summary>
    /// Null means no parking. It is part of CartKey, so changing it makes the current quote stale.
    /// </summary>
    private string? _selectedVehicleTypeId;
    /// <summary>
    /// One of the values in PaymentMethods. It is sent with each quote request but is not part of
    /// CartKey.
    /// </summary>
    private string _selectedPaymentMethod = "cash";

    /// <summary>
    /// Held between 1 and 100 by the +/- buttons and the quick-quantity buttons.
    /// </summary>
    private int _quantity = 1;

    /// <summary>
    /// Fixed for one checkout so re-clicking Pay — after a network failure or an expired session —
    /// can never write a second sale or burn a second ticket range. A new checkout generates a
    /// new key.
    /// </summary>
    private Guid _saleKey = Guid.Empty;

    /// <summary>
    /// The server's own charge for a combination of quantity and vehicle type. Only trusted while
    /// its key matches the current combination, so Pay can never run on a total that no longer
    /// matches what is on screen.
    /// </summary>
    private PurchaseQuote? _quote;
    /// <summary>
    /// The CartKey captured when the request for _quote was started; QuoteIsFresh compares it with
    /// the live key.
    /// </summary>
    private string? _quoteKey;
    /// <summary>
    /// True when _quote was priced from the cached catalog; RefreshQuoteAsync uses the change from
    /// true to false to clear the offline banner.
    /// </summary>
    private bool _quoteIsLocal;
    /// <summary>
    /// Raised by one for every quote request. A reply whose captured version is no longer current
    /// is dropped, so with requests 5 and 6 in flight, a late answer to 5 never overwrites 6.
    /// </summary>
    private int _quoteVersion;
    /// <summary>
    /// The NeedsPlate value at the last repaint; OnPlateChanged re-quotes only when the live value
    /// differs from it.
    /// </summary>
    private bool _plateWasMissing;
    /// <summary>
    /// True from just before PurchaseAsync until the finally block, so edits cannot change the cart
    /// under a sale being written.
    /// </summary>
    private bool _purchaseInFlight;

    /// <param name="payGate">
    /// Checked each time the pay gate is refreshed and when Pay is pressed. Readiness can change
    /// while this page is already open, so it is never captured once at open time.
    /// </param>
    public PosWindow(
        DaldatraApiClient client,
        TenantKeyedSettings settings,
        TenantCache cache,
        PrinterSettings printers,
        IReceiptPrinter printer,
        string token,
        CatalogResponse catalog,
        string operatorName,
        Func<ActionAvailability>? payGate = null,
        PendingSaleStore? pendingStore = null)
    {
        // Constructor arguments are stored before InitializeComponent because the build steps
        // below read them.
        _client = client;
        _settings = settings;
        _cache = cache;
        _printers = printers;
        _salePrinter = new SalePrinter(printer);
        // With no gate supplied the default always denies, so the window shows its reason and
        // never sells.
        _payGate = payGate ?? (() => ActionAvailability.Deny("Lakukan check-in dan buka laci kas sebelum menjual tiket."));
        _token = token;
        // The venue code comes from the catalog passed in, and the pending store and printer
        // choice are keyed by it.
        _venueCode = catalog.Tenant.Code;
        _catalog = catalog;
        _operatorName = operatorName;
        // Without an explicit store, offline sales go to the store for this venue code.
        _pending = pendingStore ?? PendingSaleStore.ForVenue(_venueCode);

        // Must run before the build steps below, which all write to named controls.
        InitializeComponent();
        WindowSizing.Set(this, 1320, 720, resizable: true);

        // Quick buttons are built before ApplyCatalog so the cash panel they feed exists when the
        // first total is painted.
        BuildQuickQuantities();
        BuildQuickCash();
        // Paints venue text and tiles and, through RefreshTotal, starts the first quote request.
        ApplyCatalog(catalog);
        // Fills the printer dropdown and its note from installed queues and the saved choice.
        LoadPrinters();
        // Sets the Pay button and its reason for the initial state before any quote has arrived.
        RefreshPayGate();
    }

    private static Style StyleOf(string key) =>
        (Style)Application.Current.Resources[key];

    private static Brush BrushOf(string key) => (Brush)Application.Current.Resources[key];

    // ---------------------------------------------------------------------
    // Gate
    // ---------------------------------------------------------------------

    /// <summary>
    /// Payment availability depends on three things, each of which can change while this page is
    /// open: the shift gate, the vehicle plate (tanpa parkir needs no plate, anything else does)
    /// and the server's quote.
    ///
    /// Each is checked separately so the operator sees the REASON, not a button that silently
    /// refuses to respond.
    /// </summary>
    private void RefreshPayGate()
    {
        // Checks run in a fixed order and the first failing one supplies the reason, so a closed
        // shift outranks a missing plate, which outranks a missing quote.
        var shiftGate = _payGate();
        if (!shiftGate.Allowed)
        {
            PayButton.IsEnabled = false;
            PayReasonText.Text = shiftGate.Reason;
            PayReasonText.Visibility = Visibility.Visible;
            return;
        }

        // Shown ahead of the quote check because no quote is requested at all while a plate is
        // missing.
        if (NeedsPlate)
        {
            PayButton.IsEnabled = false;
            PayReasonText.Text = "Nomor polisi wajib.";
            PayReasonText.Visibility = Visibility.Visible;
            return;
        }

        // An offline quote built from the catalog also counts as fresh here, so Pay stays
        // available when the server is down.
        if (!QuoteIsFresh)
        {
            PayButton.IsEnabled = false;
            PayReasonText.Text = "Menunggu total dari server sebelum menerima pembayaran.";
            PayReasonText.Visibility = Visibility.Visible;
            return;
        }

        // All three checks passed, so the reason line is cleared and hidden.
        PayButton.IsEnabled = true;
        PayReasonText.Text = string.Empty;
        PayReasonText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Read from the current catalog, so a refresh also updates the title and the receipt header.
    /// </summary>
    private string VenueName => _catalog.Tenant.Name;

    /// <summary>
    /// Sets the catalog, repaints venue and price text, rebuilds both tile groups and re-quotes;
    /// callers must clean up a vehicle choice the new catalog lacks before calling.
    /// </summary>
    private void ApplyCatalog(CatalogResponse catalog)
    {
        _catalog = catalog;
        VenueTitle.Text = VenueName;
        // Operator line pairs the venue code with the signed-in operator name.
        OperatorLine.Text = $"{_catalog.Tenant.Code} · {_operatorName}";
        // Both unit price labels use the catalog ticket price, not a quoted one.
        UnitPriceText.Text = $"Harga satuan {Rupiah.Format(catalog.Prices.Ticket)} per orang";
        TicketPriceRight.Text = $"{Rupiah.Format(catalog.Prices.Ticket)} / orang";
        // Tiles are rebuilt so that new or removed vehicle types show and the selected one stays
        // marked.
        BuildVehicleChoices();
        BuildPaymentChoices();
        // Starts a fresh quote for the current combination against the newly applied catalog.
        RefreshTotal();
    }

    /// <summary>
    /// Closes only this window; any unsent state in the fields is discarded.
    /// </summary>
    private void OnBackClick(object sender, RoutedEventArgs e) => Close();

    // ---------------------------------------------------------------------
    // Printer — a dropdown of installed queues.
    // ---------------------------------------------------------------------

    private void LoadPrinters()
    {
        // Suspend the handler while filling the list: Items.Clear and the Add calls below each
        // raise SelectionChanged, which would save every intermediate choice.
        PrinterBox.SelectionChanged -= OnPrinterChanged;
        // The handler is detached above, so clearing the list does not save an empty choice.
        PrinterBox.Items.Clear();

        // Queues come from the operating system each time, so a reload sees printers added since
        // the window opened.
        var installed = SystemReceiptPrinter.InstalledQueues();
        foreach (var queue in installed)
        {
            PrinterBox.Items.Add(queue);
        }

        // The printer last chosen for this venue, or null if none was saved.
        var saved = _printers.Get(_venueCode);

        // Keep a saved queue that is momentarily unreachable VISIBLE rather than overwriting
        // it with whatever happens to be installed — the note below says it is unreachable,
        // so the operator can fix the cable without losing the choice.
        if (saved is not null && !installed.Contains(saved, StringComparer.OrdinalIgnoreCase))
        {
            // Added after the installed queues, so an unreachable saved printer appears last but
            // still selectable.
            PrinterBox.Items.Add(saved);
        }

        // The saved queue wins; otherwise the system default when any queue is installed;
        // otherwise empty. Example: nothing saved, installed A and B, default B, so B is selected.
        var initial = saved ?? (installed.Count > 0 ? RawPrinter.DefaultPrinter() : string.Empty);
        // Items.Contains compares strings exactly; an initial name not in the list falls through
        // to the first item.
        if (initial.Length > 0 && PrinterBox.Items.Contains(initial))
        {
            // Selecting the saved or default queue here raises no save, since the handler is still
            // detached.
            PrinterBox.SelectedItem = initial;
        }
        else if (PrinterBox.Items.Count > 0)
        {
            // Fallback when the initial name is empty or not present; an empty list leaves nothing
            // selected.
            PrinterBox.SelectedIndex = 0;
        }

        // Reattached only after the final selection, so later picks by the operator are saved.
        PrinterBox.SelectionChanged += OnPrinterChanged;

        // The note is computed from the same installed list used to fill the box.
        RefreshPrinterNote(installed);
    }

    /// <summary>
    /// Recomputed on every selection and on every reload.
    /// </summary>
    private void RefreshPrinterNote(IReadOnlyList<string> installed)
    {
        // Visible by default; only an installed, selected queue hides it.
        PrinterNote.Visibility = Visibility.Visible;
        // No installed queues at all outranks any selection problem.
        if (installed.Count == 0)
        {
            PrinterNote.Text = "Printer tidak ditemukan.";
            return;
        }

        // Null selection is treated as not missing, so the note hides when nothing is selected but
        // queues exist.
        var selected = PrinterBox.SelectedItem as string;
        if (selected is not null &&
            !installed.Contains(selected, StringComparer.OrdinalIgnoreCase))
        {
            // The selected queue, typically the saved one kept in the list, is not among the
            // installed queues.
            PrinterNote.Text = "Printer tidak tersedia.";
            return;
        }

        PrinterNote.Text = string.Empty;
        PrinterNote.Visibility = Visibility.Collapsed;
    }

    private void OnPrinterChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores null or empty selections, so nothing empty is ever saved as the venue printer.
        if (PrinterBox.SelectedItem is not string queue || queue.Length == 0)
        {
            return;
        }

        try
        {
            // Saved per venue code, so other venues on the same device keep their own choice.
            _printers.Set(_venueCode, queue);
        }
        catch (ArgumentException)
        {
            // Ignored rather than surfaced, since there is nothing the operator could
            // correct from this dropdown.
            return;
        }
        catch (System.IO.IOException)
        {
            // Ignoring the result would let the sale print to one queue while the machine
            // believes it printed to another.
            SetStatus("Pilihan printer tidak dapat disimpan di perangkat ini.", isError: true);
        }

        // Reached on success and after the storage error above, but not after an
        // ArgumentException, which returns early.
        RefreshPrinterNote(SystemReceiptPrinter.InstalledQueues());
    }

    private void OnReloadPrintersClick(object sender, RoutedEventArgs e) => LoadPrinters();

    // ---------------------------------------------------------------------
    // Vehicle and payment choices — large toggle tiles, one tap
    // ---------------------------------------------------------------------

    private void BuildVehicleChoices()
    {
        // Tiles are rebuilt on every pick, so the checked state always comes from
        // _selectedVehicleTypeId rather than from the toggles themselves.
        VehiclePanel.Children.Clear();
        // The no-parking tile is first and selected whenever no vehicle type is chosen.
        AddChoice(VehiclePanel, "Tanpa parkir", _selectedVehicleTypeId is null, 100, 92,
            new Thickness(8, 6, 8, 6), 13, onChoose: () =>
            {
                // Selection is frozen while a purchase is running.
                if (_purchaseInFlight) return;
                _selectedVehicleTypeId = null;
                VehicleFields.Visibility = Visibility.Collapsed;
                // Rebuilding replaces the tile that was clicked, which is why the Click handlers
                // update help text before calling onChoose.
                BuildVehicleChoices();
                RefreshTotal();
            }, glyph: "\uE805");

        foreach (var vehicle in _catalog.VehicleTypes)
        {
            // A vehicle type with no price entry shows as zero rather than being hidden.
            var price = _catalog.Prices.ParkingByVehicleType.GetValueOrDefault(vehicle.Id);
            AddVehicleTile(vehicle.Name, Rupiah.Format(price),
                selected: _selectedVehicleTypeId == vehicle.Id, onChoose: () =>
                {
                    if (_purchaseInFlight) return;
                    // Choosing a paid vehicle makes NeedsPlate true until the plate box holds
                    // text.
                    _selectedVehicleTypeId = vehicle.Id;
                    VehicleFields.Visibility = Visibility.Visible;
                    // Focus moves to the plate so the operator can type it at once.
                    PlateBox.Focus(FocusState.Programmatic);
                    BuildVehicleChoices();
                    // Re-quotes; with an empty plate RefreshQuoteAsync clears the quote instead of
                    // calling the server.
                    RefreshTotal();
                });
        }
    }

    /// <summary>
    /// One parking tile: icon, word, fee. Icons come from the icon font.
    /// Selection shows as a check mark and the filled card itself.
    /// </summary>
    private void AddVehicleTile(string name, string price, bool selected, Action onChoose)
    {
        // Selected tiles draw every element in the OnLeaf brush, others in Ink.
        var ink = BrushOf(selected ? "OnLeaf" : "Ink");
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, HorizontalAlignment = HorizontalAlignment.Center };
        var check = CheckGlyph(selected);
        check.Foreground = ink;
        content.Children.Add(check);
        content.Children.Add(new TextBlock
        {
            Text = name,
            FontFamily = (FontFamily)Application.Current.Resources["UiFontSemiBold"],
            FontSize = 13,
            Foreground = ink,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        });
        var body = new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new TextBlock
                {
                    // The icon is picked from the vehicle name, not from its id.
                    Text = GlyphForVehicle(name),
                    FontFamily = IconFamily,
                    FontSize = 20,
                    Foreground = ink,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                content,
                new TextBlock
                {
                    Text = price,
                    Style = StyleOf("Note"),
                    FontSize = 11,
                    Foreground = ink,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                },
            },
        };

        // Uses MinWidth and MinHeight so long names or prices can grow the tile.
        var toggle = new ToggleButton
        {
            Content = body,
            IsChecked = selected,
            Style = StyleOf("ChoiceToggle"),
            MinWidth = 100,
            MinHeight = 92,
            Padding = new Thickness(8, 6, 8, 6),
        };
        // Screen readers get the plain name; the help text carries the selected state.
        AutomationProperties.SetName(toggle, name);
        AutomationProperties.SetHelpText(toggle, selected ? $"{name}, terpilih" : $"{name}, belum terpilih");
        // Help text follows the toggle's own IsChecked just before onChoose rebuilds the panel.
        toggle.Click += (_, _) =>
        {
            AutomationProperties.SetHelpText(toggle, (toggle.IsChecked == true) ? $"{name}, terpilih" : $"{name}, belum terpilih");
            onChoose();
        };
        // Tiles are always added to VehiclePanel, after the no-parking tile.
        VehiclePanel.Children.Add(toggle);
    }

    // Glyphs in the bundled icon font.
    private static FontFamily IconFamily =>
        (FontFamily)Application.Current.Resources["IconFont"];

    /// <summary>
    /// Matches on lowercased substrings and the first match wins, so a name containing both "motor"
    /// and "bus" gets the motor glyph; names matching nothing get the last glyph.
    /// </summary>
    private static string GlyphForVehicle(string name)
    {
        // ToLowerInvariant keeps the match independent of the device culture.
        var n = name.ToLowerInvariant();
        if (n.Contains("motor")) return "\uE7EC";
        if (n.Contains("bus")) return "\uE806";
        if (n.Contains("truk") || n.Contains("truck")) return "\uE7B8";
        if (n.Contains("tanpa")) return "\uE805";
        return "\uE804";
    }

    /// <summary>
    /// One large tile: icon on top and the word under it.
    ///
    /// Selection gets a check mark as well as the filled card.
    /// </summary>
    private void AddPaymentCard(string label, bool selected, Action onChoose, string value)
    {
        // Same brush rule as the vehicle tiles.
        var ink = BrushOf(selected ? "OnLeaf" : "Ink");

        var content = new StackPanel { Spacing = 2 };
        // QRIS gets a drawn mark instead of a font glyph; see PaymentIcon.
        content.Children.Add(PaymentIcon(value, ink));
        // Word and check share one row, the same treatment as a vehicle tile.
        var check = CheckGlyph(selected);
        check.Foreground = ink;
        content.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                check,
                new TextBlock
                {
                    Text = label,
                    FontFamily = (FontFamily)Application.Current.Resources["UiFontSemiBold"],
                    FontSize = 12,
                    Foreground = ink,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        });

        // Fixed Height rather than MinHeight, so all payment cards stay one size.
        var toggle = new ToggleButton
        {
            Content = content,
            IsChecked = selected,
            Style = StyleOf("ChoiceToggle"),
            MinWidth = 120,
            Height = 64,
            Padding = new Thickness(12, 4, 12, 4),
        };
        AutomationProperties.SetName(toggle, label);
        AutomationProperties.SetHelpText(toggle, selected ? $"{label}, terpilih" : $"{label}, belum terpilih");
        toggle.Click += (_, _) =>
        {
            AutomationProperties.SetHelpText(toggle, (toggle.IsChecked == true) ? $"{label}, terpilih" : $"{label}, belum terpilih");
            onChoose();
        };
        // Cards are added in the order of PaymentMethods.
        PaymentPanel.Children.Add(toggle);
    }

    /// <summary>
    /// Generic choice tile: optional glyph, check mark and label in one row. <paramref name="onChoose"/>
    /// is the selection handler.
    /// </summary>
    private void AddChoice(Panel panel, string label, bool selected,
        double minWidth, double minHeight, Thickness padding, double fontSize,
        Action onChoose, string? glyph = null)
    {
        // Shared tile builder used for the no-parking choice; unlike the vehicle and payment
        // builders it adds to whichever panel is passed.
        var ink = BrushOf(selected ? "OnLeaf" : "Ink");

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        // The glyph is drawn before the check mark when supplied.
        if (glyph is not null)
        {
            content.Children.Add(new TextBlock
            {
                Text = glyph,
                FontFamily = IconFamily,
                FontSize = 14,
                Foreground = ink,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }

        var check = CheckGlyph(selected);
        check.Foreground = ink;
        content.Children.Add(check);
        content.Children.Add(new TextBlock
        {
            Text = label,
            FontFamily = (FontFamily)Application.Current.Resources["UiFontSemiBold"],
            FontSize = fontSize,
            Foreground = ink,
            // Wrap rather than truncate at the tile's MinWidth.
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        });

        // FontSize is set on the toggle as well as on the label.
        var toggle = new ToggleButton
        {
            Content = content,
            IsChecked = selected,
            Style = StyleOf("ChoiceToggle"),
            MinWidth = minWidth,
            MinHeight = minHeight,
            Padding = padding,
            FontSize = fontSize,
        };

        AutomationProperties.SetName(toggle, label);
        AutomationProperties.SetHelpText(toggle, selected ? $"{label}, terpilih" : $"{label}, belum terpilih");
        toggle.Click += (_, _) =>
        {
            AutomationProperties.SetHelpText(toggle, (toggle.IsChecked == true) ? $"{label}, terpilih" : $"{label}, belum terpilih");
            onChoose();
        };
        // Callers clear the panel first; this only appends.
        panel.Children.Add(toggle);
    }

    /// <summary>Zero when no paid parking category is selected — never a sentinel amount.</summary>
    private decimal ParkingPrice =>
        _selectedVehicleTypeId is null
            ? 0m
            : _catalog.Prices.ParkingByVehicleType.GetValueOrDefault(_selectedVehicleTypeId);

    /// <summary>
    /// Local estimate from catalog prices, passed null for parking when no vehicle is chosen; it is
    /// what the screen and cash panel show until a fresh quote arrives.
    /// </summary>
    private decimal PreviewTotal => SaleTotal.Compute(_quantity,
        _catalog.Prices.Ticket,
        _selectedVehicleTypeId is null ? null : ParkingPrice);

    /// <summary>Identifies the combination a quote was priced against.</summary>
    private string CartKey =>
        $"{_quantity}|{_selectedVehicleTypeId ?? "-"}";

    /// <summary>
    /// A vehicle type is chosen but no plate entered.
    /// </summary>
    private bool NeedsPlate =>
        _selectedVehicleTypeId is not null && PlateBox.Text.Trim().Length == 0;

    /// <summary>True only when the server's quote answers the current combination.</summary>
    private bool QuoteIsFresh => _quote is not null && _quoteKey == CartKey;

    /// <summary>
    /// Every input funnels through here: the display updates at once from what is known, then a
    /// fresh quote is requested for the current combination.
    /// </summary>
    private void RefreshTotal()
    {
        // Paints from what is known first, so the screen never waits on the network.
        UpdateTotalDisplay();
        // The task is discarded; RefreshQuoteAsync catches failures of the request itself and
        // repaints when it completes.
        _ = RefreshQuoteAsync();
    }

    private void UpdateTotalDisplay()
    {
        // Recorded on every repaint so OnPlateChanged can detect the plate box moving between
        // empty and filled.
        _plateWasMissing = NeedsPlate;

        // Invariant culture keeps the digits plain whatever the device culture.
        QuantityText.Text = _quantity.ToString(CultureInfo.InvariantCulture);

        // Line items are refreshed before the total so both come from the same quote state.
        UpdateOrderLines();

        // With a plate missing no quote is sought, so the preview is the only total to show.
        if (NeedsPlate)
        {
            TotalText.Text = Rupiah.Format(PreviewTotal);
        }
        else if (QuoteIsFresh)
        {
            // The server's total, which may include promotions that the preview does not know
            // about.
            TotalText.Text = Rupiah.Format(_quote!.TotalAmount);
        }
        else
        {
            // No fresh quote yet: show the local preview.
            TotalText.Text = Rupiah.Format(PreviewTotal);
        }

        // Cash-received and change derive from the total, so any total change must flow through here.
        UpdateCashPanel();
        // Last, so the gate sees the quote state that was just painted.
        RefreshPayGate();
    }

    /// <summary>
    /// Order lines: the ticket gross and, when a vehicle is chosen, its parking gross. With a
    /// fresh quote these come from the server and any free tickets or discounts are listed on
    /// their own line; without one they fall back to the catalog prices and no discount is shown.
    /// </summary>
    private void UpdateOrderLines()
    {
        // Null when no vehicle is chosen or the id is missing from the catalog; either way the
        // parking line hides.
        var vehicle = _selectedVehicleTypeId is null ? null
            : _catalog.VehicleTypes.FirstOrDefault(v => v.Id == _selectedVehicleTypeId);

        // Without a fresh quote the ticket line is price times quantity, for example 25,000 × 3 =
        // 75,000.
        var ticketGross = QuoteIsFresh
            ? _quote!.TicketGross
            : _catalog.Prices.Ticket * _quantity;
        // Parking gross falls back to the catalog fee only when the vehicle exists in the catalog.
        var parkingGross = QuoteIsFresh
            ? _quote!.ParkingGross
            : vehicle is null ? 0m : ParkingPrice;

        // The multiplier shows the quantity ordered, not the quantity issued after any free
        // tickets.
        TicketLineText.Text = $"× {_quantity}";
        TicketAmountText.Text = Rupiah.Format(ticketGross);

        if (vehicle is null)
        {
            ParkingLine.Visibility = Visibility.Collapsed;
        }
        else
        {
            ParkingLine.Visibility = Visibility.Visible;
            ParkingNameText.Text = vehicle.Name;
            ParkingAmountText.Text = Rupiah.Format(parkingGross);
        }

        // Discounts are listed only from a fresh quote; the catalog preview never shows any.
        var discountParts = new List<string>();
        if (QuoteIsFresh)
        {
            var quote = _quote!;
            // Free tickets are listed by count, not by value.
            if (quote.FreeTickets > 0)
            {
                discountParts.Add($"{quote.FreeTickets} tiket gratis");
            }
            if (quote.TicketDiscount > 0)
            {
                // The promotion name is appended only when the quote supplies a non-blank one.
                var label = string.IsNullOrWhiteSpace(quote.PromotionName)
                    ? string.Empty
                    : $" · {quote.PromotionName}";
                // Ticket and parking discounts get separate entries with their own promotion
                // names.
                discountParts.Add($"Diskon tiket {Rupiah.Format(quote.TicketDiscount)}{label}");
            }
            if (quote.ParkingDiscount > 0)
            {
                var label = string.IsNullOrWhiteSpace(quote.ParkingPromotionName)
                    ? string.Empty
                    : $" · {quote.ParkingPromotionName}";
                discountParts.Add($"Diskon parkir {Rupiah.Format(quote.ParkingDiscount)}{label}");
            }
        }
        // An empty list gives empty text and the line is hidden.
        DiscountLineText.Text = string.Join("  ·  ", discountParts);
        DiscountLineText.Visibility = discountParts.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task RefreshQuoteAsync()
    {
        // Captured before the await so the answer is tagged with the combination it was priced
        // for, not whatever is on screen when it returns.
        var key = CartKey;
        // Taking the next version here also invalidates any request still in flight.
        var version = _quoteVersion + 1;
        _quoteVersion = version;
        // Saved before any change so the offline banner is cleared only on a move from local to
        // server pricing.
        var wasLocal = _quoteIsLocal;

        // No request is sent while a plate is missing; the quote is cleared so Pay stays disabled.
        if (NeedsPlate)
        {
            _quote = null;
            _quoteKey = null;
            _quoteIsLocal = false;
            UpdateTotalDisplay();
            return;
        }

        try
        {
            // The request carries payment method and trimmed plate as well as quantity and vehicle
            // type.
            var quote = await _client.QuoteAsync(_token, new PurchaseRequest
            {
                PaymentMethod = _selectedPaymentMethod,
                Quantity = _quantity,
                VehicleTypeId = _selectedVehicleTypeId,
                PlateNumber = _selectedVehicleTypeId is null ? null : PlateBox.Text.Trim(),
            });

            // A newer request has started since this one, so its answer is discarded.
            if (version != _quoteVersion) return;
            _quote = quote;
            _quoteKey = key;
            _quoteIsLocal = false;
        }
        catch (DaldatraApiException failure)
        {
            // Failures of outdated requests are ignored too, so they cannot clear a newer quote.
            if (version != _quoteVersion) return;
            _quote = null;
            _quoteKey = null;
            _quoteIsLocal = false;

            // Staff can still sell from the cached catalog when the network drops or the
            // server faults.
            if (failure.IsNetworkFailure
                || failure.StatusCode is null or >= System.Net.HttpStatusCode.InternalServerError)
            {
                // Reached on a network failure, a missing status code or a status of 500 or
                // higher; other error codes leave the quote null and Pay disabled and are shown
                // below. A null offline quote also leaves Pay disabled.
                var offline = OfflineQuote.FromCatalog(_catalog, _quantity, _selectedVehicleTypeId);
                if (offline is not null)
                {
                    _quote = offline;
                    _quoteKey = key;
                    _quoteIsLocal = true;
                    // Non-error status, since selling continues on cached prices.
                    SetStatus("Luring: total memakai harga tersimpan. Promosi server menyusul saat sinkron.", isError: false);
                }
            }
            else
            {
                // The server's own answer is shown, and an unauthorized one ends the session.
                ShowFailure(failure);
            }
        }
        catch (Exception)
        {
            // Any other fault leaves Pay disabled rather than trusting a stale total.
            if (version != _quoteVersion) return;
            // Any other exception leaves no quote, so Pay waits for a later successful request.
            _quote = null;
            _quoteKey = null;
            _quoteIsLocal = false;
        }

        // Clear the offline banner once the quote is no longer a local one.
        if (!_quoteIsLocal && wasLocal && StatusText.Text.StartsWith("Luring: total", StringComparison.Ordinal))
        {
            // Cleared only if the status still shows the offline banner, so a newer message such
            // as a sale result is kept.
            SetStatus(string.Empty, isError: false);
        }

        // Repaints with the outcome, which also refreshes the cash panel and the Pay gate.
        UpdateTotalDisplay();
    }

    /// <summary>
    /// Only re-quotes when the plate crosses between empty and filled.
    /// </summary>
    private void OnPlateChanged(object sender, TextChangedEventArgs e)
    {
        // Ignore edits while a purchase is running.
        if (_purchaseInFlight) return;

        // Compared with the last repaint: typing B then B1 crosses from empty once and re-quotes
        // once; later keystrokes change neither CartKey nor the quote.
        var needsPlate = NeedsPlate;
        // No crossing between empty and filled, so no work.
        if (needsPlate == _plateWasMissing) return;

        // Updated here as well as in UpdateTotalDisplay, so a burst of keystrokes triggers one
        // refresh.
        _plateWasMissing = needsPlate;
        RefreshTotal();
    }

    // ---------------------------------------------------------------------
    // Quantity — big numerals, large +/- targets
    // ---------------------------------------------------------------------

    private void OnDecreaseClick(object sender, RoutedEventArgs e)
    {
        // Blocked while a sale is being written, like every cart edit.
        if (_purchaseInFlight) return;

        // Never below one ticket.
        _quantity = Math.Max(1, _quantity - 1);
        RefreshTotal();
    }

    private void OnIncreaseClick(object sender, RoutedEventArgs e)
    {
        if (_purchaseInFlight) return;

        // Never above one hundred tickets.
        _quantity = Math.Min(100, _quantity + 1);
        RefreshTotal();
    }

    private void BuildQuickQuantities()
    {
        QuickQuantityPanel.Children.Clear();
        // Preset ticket counts offered as one-tap buttons.
        foreach (var value in new[] { 1, 2, 3, 5, 10, 20 })
        {
            var button = new Button
            {
                Content = value.ToString(CultureInfo.InvariantCulture),
                Style = StyleOf("ChoiceButton"),
                MinHeight = 44,
                MinWidth = 44,
                Padding = new Thickness(6, 0, 6, 0),
                FontSize = 14,
            };
            // Spoken as the count plus the word for ticket.
            AutomationProperties.SetName(button, $"{value} tiket");
            button.Click += (_, _) =>
            {
                if (_purchaseInFlight) return;
                // Clamp keeps the presets inside the same 1 to 100 range the +/- buttons hold.
                _quantity = Math.Clamp(value, 1, 100);
                RefreshTotal();
            };
            QuickQuantityPanel.Children.Add(button);
        }
    }

    // ---------------------------------------------------------------------
    // Refresh, pay and offline sale
    // ---------------------------------------------------------------------

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        // A catalog swap during a purchase could change prices under the sale, so refresh waits.
        if (_purchaseInFlight) return;

        // Disabled until the finally block to stop overlapping refreshes.
        RefreshButton.IsEnabled = false;
        SetStatus("Memuat harga...", isError: false);
        try
        {
            // Pulls the latest catalog for this session.
            var catalog = await _client.GetCatalogAsync(_token);
            // Checked before anything is cached, so another venue's catalog never overwrites this
            // venue's cache or screen.
            if (!string.Equals(catalog.Tenant.Code, _venueCode, StringComparison.OrdinalIgnoreCase))
            {
                SetStatus("Venue tidak cocok. Masuk ulang.", isError: true);
                return;
            }

            // The snapshot is stamped with the current UTC time so the cache records when it was
            // fetched.
            _cache.SaveCatalog(_venueCode, CatalogMapping.ToSnapshot(catalog, DateTimeOffset.UtcNow), CatalogMapping.ToIdentity(catalog));

            // Drop a selected vehicle type the refreshed catalog no longer offers.
            if (_selectedVehicleTypeId is not null && catalog.VehicleTypes.All(v => v.Id != _selectedVehicleTypeId))
            {
                // Otherwise the cart would keep an id the new catalog cannot price or name.
                _selectedVehicleTypeId = null;
            }

            // Rebuilds tiles and re-quotes with the cleaned-up selection.
            ApplyCatalog(catalog);
            SetStatus("Harga diperbarui.", isError: false);
        }
        catch (DaldatraApiException failure)
        {
            // An unauthorized answer here signs the operator out and closes the window.
            ShowFailure(failure);
        }
        catch (TenantCacheCorruptException)
        {
            // Shown as an error; the screen keeps the catalog already in memory.
            SetStatus("Cache perangkat rusak. Hubungi admin.", isError: true);
        }
        finally
        {
            // Runs on every path, including the venue-mismatch return.
            RefreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Runs the whole checkout from checks through printing; every early return leaves the cart as
    /// it was for correction.
    /// </summary>
    private async void OnPayClick(object sender, RoutedEventArgs e)
    {
        // Disabled first so a second click cannot start another purchase before _purchaseInFlight
        // is set.
        PayButton.IsEnabled = false;

        // Rechecked at the moment of payment because the shift may have changed since the gate was
        // last painted.
        var gate = _payGate();
        if (!gate.Allowed)
        {
            SetStatus(gate.Reason, isError: true);
            RefreshPayGate();
            return;
        }

        // Pay must run on a total that matches the screen; otherwise the operator is told to wait.
        if (!QuoteIsFresh)
        {
            SetStatus("Menunggu total...", isError: true);
            RefreshPayGate();
            return;
        }

        // Stays null for QRIS, and also for cash when the box is left empty, which the sale
        // accepts.
        decimal? cashReceived = null;
        if (_selectedPaymentMethod == "cash")
        {
            var raw = CashReceivedBox.Text.Trim();
            // Text that is present but unreadable is refused rather than treated as no amount.
            var received = ParseMoney(raw);
            if (raw.Length > 0 && received is null)
            {
                SetStatus("Uang diterima harus angka, tanpa huruf atau simbol mata uang.", isError: true);
                CashReceivedBox.Focus(FocusState.Programmatic);
                RefreshPayGate();
                return;
            }

            // Refused when short: total 75,000 with 50,000 received reports a shortfall of 25,000.
            if (received is not null && received.Value < _quote!.TotalAmount)
            {
                SetStatus($"Uang kurang {Rupiah.Format(_quote.TotalAmount - received.Value)}.", isError: true);
                CashReceivedBox.Focus(FocusState.Programmatic);
                RefreshPayGate();
                return;
            }

            // Only a readable amount at least equal to the total reaches the sale.
            cashReceived = received;
        }

        // Rechecked here because the gate could be stale; this return leaves the Pay button
        // disabled until the next gate refresh.
        var vehicleTypeId = _selectedVehicleTypeId;
        var plate = PlateBox.Text.Trim();
        if (vehicleTypeId is not null && plate.Length == 0)
        {
            SetStatus("Nomor polisi wajib.", isError: true);
            PlateBox.Focus(FocusState.Programmatic);
            return;
        }

        // Kept across retries of the same checkout and cleared only by ResetSale, so a retried Pay
        // reuses the key.
        if (_saleKey == Guid.Empty)
        {
            _saleKey = Guid.NewGuid();
        }

        // A blank customer name is sent as null.
        var customer = CustomerBox.Text.Trim();
        // Everything the purchase, receipt and offline queue need is frozen here, including the
        // quote that was shown.
        var snapshot = new SaleSnapshot(
            _selectedPaymentMethod,
            _quantity,
            vehicleTypeId,
            vehicleTypeId is null ? null : plate,
            customer.Length > 0 ? customer : null,
            _saleKey,
            _quote!,
            cashReceived);

        // Shown before the await so the operator sees progress during the network call.
        SetStatus("Memproses...", isError: false);
        // Set before the await; from here selection handlers and cash buttons ignore input.
        _purchaseInFlight = true;
        try
        {
            // The quote itself is not sent; the server prices the sale again from these fields.
            var request = new PurchaseRequest
            {
                PaymentMethod = snapshot.PaymentMethod,
                Quantity = snapshot.Quantity,
                VehicleTypeId = snapshot.VehicleTypeId,
                PlateNumber = snapshot.PlateNumber,
                CustomerName = snapshot.CustomerName,
                IdempotencyKey = snapshot.Key.ToString("N"),
            };
            // The idempotency key lets the server recognise a repeated attempt for this checkout.
            var sale = await _client.PurchaseAsync(_token, request);

            // Looked up only for the vehicle name printed on the receipt.
            var vehicle = vehicleTypeId is null ? null
                : _catalog.VehicleTypes.FirstOrDefault(v => v.Id == vehicleTypeId);
            // The receipt uses the server's sale result plus the snapshot's plate, customer and
            // cash for change.
            var receipt = ReceiptComposer.Compose(sale, VenueName, DateTimeOffset.UtcNow, snapshot.PaymentMethod,
                vehicle?.Name, snapshot.PlateNumber, snapshot.CustomerName, snapshot.CashReceived).Receipt;
            // The server has already accepted the sale, so the checkout is still reset and a new
            // key will be made.
            if (receipt is null)
            {
                SetStatus("Struk gagal disiapkan. Periksa laporan.", isError: true);
                ResetSale();
                return;
            }

            // Prints to the queue chosen for this venue.
            var outcome = _salePrinter.PrintResult(receipt, _venueCode, VenueName, null);
            // Awaited, but ReportPrintAsync swallows its own failures, so logging never stops the
            // sale.
            await ReportPrintAsync(outcome, DeviceIdentity.Current);
            // Success reports the number of ticket codes the server issued.
            SetStatus(outcome.Succeeded ? $"Tercetak {sale.TicketCodes.Count} tiket." : "Struk gagal dicetak.", !outcome.Succeeded);
            // Clears the cart and key so the next Pay is a new sale.
            ResetSale();
        }
        catch (DaldatraApiException failure)
        {
            // Same condition as the quote fallback: no response, no status or a server fault moves
            // the sale to the offline queue under the same key.
            if (failure.IsNetworkFailure
                || failure.StatusCode is null or >= System.Net.HttpStatusCode.InternalServerError)
            {
                await QueueOfflineSaleAsync(failure, snapshot);
                return;
            }

            // Other failures keep the cart and key so a retry reuses the same idempotency key.
            ShowFailure(failure);
        }
        finally
        {
            // Cleared on every path, and the gate is repainted so Pay comes back only if all its
            // checks hold.
            _purchaseInFlight = false;
            RefreshPayGate();
        }
    }

    /// <summary>
    /// Keeps the sale on the device with provisional ticket codes and prints its receipt, so the
    /// counter keeps selling while the server is unreachable.
    /// </summary>
    private async Task QueueOfflineSaleAsync(DaldatraApiException error, SaleSnapshot snapshot)
    {
        // The quote from the snapshot, server-priced or catalog-priced, sets every amount of the
        // offline sale.
        var quote = snapshot.Quote;
        // The same key the failed online attempt used, kept with the pending sale.
        var idempotencyKey = snapshot.Key.ToString("N");
        // A local timestamp code marked as provisional, used for the sale and as the stem of each
        // ticket code.
        var provisionalCode = $"OFF-{DateTime.Now:yyMMddHHmmss}";
        // At least one code even if the quote issues none; three issued tickets get the suffixes
        // -01, -02 and -03.
        var ticketCodes = Enumerable.Range(1, Math.Max(1, quote.IssuedQuantity))
            .Select(index => $"{provisionalCode}-{index:D2}")
            .ToArray();

        // Built in the shape of a server result so the same receipt composer prints online and
        // offline sales.
        var result = new PurchaseResult(
            provisionalCode,
            ticketCodes,
            null,
            quote.UnitPrice,
            quote.TicketTotal,
            quote.ParkingAmount,
            quote.TotalAmount,
            quote.TicketGross,
            quote.TicketDiscount,
            quote.FreeTickets,
            quote.ParkingDiscount,
            quote.PromotionName,
            quote.ParkingPromotionName);

        // Looked up only for the vehicle name printed on the receipt.
        var vehicle = snapshot.VehicleTypeId is null ? null
            : _catalog.VehicleTypes.FirstOrDefault(item => item.Id == snapshot.VehicleTypeId);

        // Stays true unless storing the pending sale fails.
        var queued = true;
        try
        {
            // Records the quote's amounts, the provisional codes, the time and the failure
            // message, with cash received as the paid amount.
            _pending.Add(new PendingSale(
                idempotencyKey,
                snapshot.PaymentMethod,
                snapshot.Quantity,
                snapshot.VehicleTypeId,
                snapshot.PlateNumber,
                snapshot.CustomerName,
                quote.UnitPrice,
                quote.TicketGross,
                quote.TicketDiscount,
                quote.TicketTotal,
                quote.ParkingGross,
                quote.ParkingDiscount,
                quote.ParkingAmount,
                quote.TotalAmount,
                quote.FreeTickets,
                quote.PromotionName,
                quote.ParkingPromotionName,
                provisionalCode,
                ticketCodes,
                DateTimeOffset.UtcNow,
                0,
                error.UserMessage,
                false)
            {
                PaidAmount = snapshot.CashReceived,
            });
        }
        catch (Exception failure) when (failure is System.IO.IOException
                                          or UnauthorizedAccessException
                                          or System.Text.Json.JsonException)
        {
            // Only storage, access and JSON errors are caught; the receipt is still printed below.
            queued = false;
        }

        // Composed whether or not the sale was stored, so the customer leaves with tickets either
        // way.
        var receipt = ReceiptComposer.Compose(result, VenueName, DateTimeOffset.UtcNow, snapshot.PaymentMethod,
            vehicle?.Name, snapshot.PlateNumber, snapshot.CustomerName, snapshot.CashReceived).Receipt;
        if (receipt is not null)
        {
            var outcome = _salePrinter.PrintResult(receipt, _venueCode, VenueName, null);
            await ReportPrintAsync(outcome, DeviceIdentity.Current);
            // An unstored sale is reported as an error even when printing succeeded.
            if (!queued)
            {
                SetStatus("Penjualan luring TIDAK tersimpan di perangkat. Struk dicetak. Hubungi admin.", isError: true);
            }
            else
            {
                // Stored sale: error colour only when the receipt failed to print.
                SetStatus(outcome.Succeeded
                    ? $"Offline · {provisionalCode} tersimpan."
                    : $"Offline · {provisionalCode} tersimpan, struk gagal.", !outcome.Succeeded);
            }
        }
        else
        {
            // No receipt could be made; both messages are shown in the error style.
            SetStatus(queued
                ? $"Offline · {provisionalCode} tersimpan."
                : "Penjualan luring TIDAK tersimpan di perangkat. Hubungi admin.", isError: true);
        }

        // Always resets, so the next Pay starts a new checkout with a new key.
        ResetSale();
    }

    /// <summary>
    /// Logs one receipt print result, sending an empty queue name when the outcome has none.
    /// </summary>
    private async Task ReportPrintAsync(PrintOutcome outcome, string deviceId)
    {
        try
        {
            // Status is sent as "success" or "failed" along with the outcome's error text.
            await _client.RecordPrinterLogAsync(_token, outcome.Queue ?? string.Empty, deviceId,
                outcome.Succeeded ? "success" : "failed", outcome.Error, "receipt");
        }
        catch (Exception)
        {
            // Print logging is best effort; it never blocks the sale.
        }
    }

    /// <summary>
    /// Shows the server's message and, for an unauthorized answer, ends the session.
    /// </summary>
    private void ShowFailure(DaldatraApiException error)
    {
        SetStatus(error.UserMessage, isError: true);
        // Any other failure only shows the message and leaves the window open.
        if (!error.IsUnauthorized)
        {
            return;
        }

        // Clears the stored token for this venue so a restart does not reuse it.
        _settings.ClearToken(_venueCode);
        // Captured before closing so the sign-out can be passed on to the shift window.
        var shift = ShiftWindow.Current;
        Close();
        if (shift is not null)
        {
            // The shift window handles sign-out itself when it exists.
            shift.ForceSignOut();
            return;
        }

        // Without a shift window, a new login window becomes the main window.
        var login = new LoginWindow(_client, _settings, _cache, _printers);
        App.MainWindow = login;
        login.Activate();
    }

    /// <summary>
    /// Returns the cart to one ticket, no parking and cash, and makes a new key on the next Pay.
    /// </summary>
    private void ResetSale()
    {
        _saleKey = Guid.Empty;
        _quantity = 1;
        _selectedVehicleTypeId = null;
        _selectedPaymentMethod = "cash";
        // Clearing the plate raises TextChanged; during a purchase _purchaseInFlight is still
        // true, so OnPlateChanged returns.
        PlateBox.Text = string.Empty;
        CustomerBox.Text = string.Empty;
        // Clearing the cash box also blanks the change line through its TextChanged handler.
        CashReceivedBox.Text = string.Empty;
        VehicleFields.Visibility = Visibility.Collapsed;
        BuildVehicleChoices();
        BuildPaymentChoices();
        // Starts a quote for the default cart so Pay can come back for the next customer.
        RefreshTotal();
        // Focus goes to the + button so the next ticket count can be entered straight away.
        IncreaseButton.Focus(FocusState.Programmatic);
    }

    private void SetStatus(string message, bool isError)
    {
        // An empty message hides the line; errors use the Ink brush and other messages the muted
        // one.
        StatusText.Text = message;
        StatusText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        StatusText.Foreground = BrushOf(isError ? "Ink" : "InkMuted");
    }

    // ---------------------------------------------------------------------
    // Cash — quick round amounts beside the received box
    // ---------------------------------------------------------------------

    private void BuildQuickCash()
    {
        // The exact-amount button comes first, followed by round cash amounts.
        QuickCashPanel.Children.Clear();
        // The amount is read at click time from the fresh quote, or the preview when there is
        // none.
        AddCashButton("Uang pas", () => SetCash(QuoteIsFresh ? _quote!.TotalAmount : PreviewTotal));
        // Standard Indonesian cash-counting amounts.
        foreach (var amount in new[] { 5000, 10_000, 20_000, 50_000, 100_000 })
        {
            // The label is formatted as rupiah while the box receives the plain number.
            AddCashButton(Rupiah.Format(amount), () => SetCash(amount));
        }
    }

    private void AddCashButton(string label, Action onChoose)
    {
        // Buttons append to the quick-cash panel in the order they are created.
        var button = new Button
        {
            // Uppercased on screen; the automation name keeps the label as written.
            Content = label.ToUpperInvariant(),
            Style = StyleOf("ChoiceButton"),
            MinHeight = 40,
            MinWidth = 54,
            Padding = new Thickness(8, 0, 8, 0),
            FontSize = 11,
        };
        // The automation name keeps the label as written.
        AutomationProperties.SetName(button, label);
        // Every quick-cash button routes through the given handler.
        button.Click += (_, _) => onChoose();
        QuickCashPanel.Children.Add(button);
    }

    private void SetCash(decimal amount)
    {
        // Cash entry is frozen while a purchase is running.
        if (_purchaseInFlight) return;

        // No decimals or group separators, so ParseMoney always reads the text back.
        CashReceivedBox.Text = amount.ToString("0", CultureInfo.InvariantCulture);
        // The caret goes to the end so the operator can keep typing.
        CashReceivedBox.SelectionStart = CashReceivedBox.Text.Length;
        // Repaints the change line straight away.
        UpdateCashPanel();
    }

    /// <summary>
    /// Every keystroke repaints the change line from the current text.
    /// </summary>
    private void OnCashReceivedChanged(object sender, TextChangedEventArgs e) => UpdateCashPanel();

    /// <summary>
    /// Strict numeric entry only — rejects non-numeric tokens, negative amounts and currency text
    /// rather than guessing at their meaning.
    /// </summary>
    private static decimal? ParseMoney(string text)
    {
        // Empty or blank text means no amount, not zero.
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        // Indonesian format is tried first, so "50.000" reads as fifty thousand; invariant format
        // is the fallback; currency text such as "Rp" fails both.
        if (decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.GetCultureInfo("id-ID"), out var parsed) ||
            decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed))
        {
            // A negative amount parses but is rejected as unreadable.
            return parsed < 0 ? null : parsed;
        }

        return null;
    }

    /// <summary>
    /// Shows on the same screen as the payment choice — never a Back and Forward round trip.
    /// The panel hides itself for non-cash payments.
    ///
    /// Falls back to the local preview when no fresh quote is in hand, the same as the displayed
    /// total (see <see cref="UpdateTotalDisplay"/>), so change never disappears while the total
    /// is shown.
    /// </summary>
    private void UpdateCashPanel()
    {
        // Only cash shows the received box and change line.
        var isCash = _selectedPaymentMethod == "cash";
        CashPanel.Visibility = isCash ? Visibility.Visible : Visibility.Collapsed;
        // Guard against being invoked before the control fields are wired.
        if (!isCash || ChangeText is null)
        {
            return;
        }

        // The same source as the displayed total, so change and total always agree.
        var total = QuoteIsFresh ? _quote!.TotalAmount : PreviewTotal;
        var raw = CashReceivedBox.Text.Trim();
        var received = ParseMoney(raw);

        // Text that fails ParseMoney is flagged instead of treated as zero.
        if (raw.Length > 0 && received is null)
        {
            ChangeText.Text = "Angka uang tidak terbaca";
            ChangeText.Foreground = BrushOf("RoseText");
            return;
        }

        if (received is null)
        {
            // Nothing typed yet — leave change blank rather than guessing.
            ChangeText.Text = string.Empty;
            return;
        }

        // Shortfall in the rose brush: total 75,000 with 50,000 received shows 25,000 short.
        if (received < total)
        {
            ChangeText.Text = $"Kurang {Rupiah.Format(total - received.Value)}";
            ChangeText.Foreground = BrushOf("RoseText");
            return;
        }

        // Change in the mint brush: total 75,000 with 100,000 received gives 25,000 change.
        ChangeText.Text = $"Kembali {Rupiah.Format(received.Value - total)}";
        ChangeText.Foreground = BrushOf("MintText");
    }

    // ---------------------------------------------------------------------
    // Payment method — large cards
    // ---------------------------------------------------------------------

    private void BuildPaymentChoices()
    {
        // Rebuilt on each pick so the checked card always matches _selectedPaymentMethod.
        PaymentPanel.Children.Clear();
        foreach (var (value, label) in PaymentMethods)
        {
            // The card's icon is chosen from the method value, not its label.
            AddPaymentCard(label, _selectedPaymentMethod == value, () =>
            {
                if (_purchaseInFlight) return;
                // The method is sent with the quote request but is not in CartKey, so the current
                // quote stays usable while the new one is fetched.
                _selectedPaymentMethod = value;
                BuildPaymentChoices();
                RefreshTotal();
            }, value);
        }

        // Reapply the cash panel's visibility for the chosen method.
        UpdateCashPanel();
    }

    /// <summary>
    /// Value strings are sent to the server and compared in code; "cash" alone turns on the cash
    /// panel.
    /// </summary>
    private static readonly (string Value, string Label)[] PaymentMethods =
    {
        ("cash", "Tunai"),
        ("qris", "QRIS"),
    };

    /// <summary>
    /// Check mark shown beside the selected choice. Callers set its foreground.
    /// </summary>
    private static TextBlock CheckGlyph(bool selected)
    {
        // Drawn from the icon font at a fixed small size.
        var glyph = new TextBlock
        {
            Text = "\uE73E",
            FontFamily = IconFamily,
            FontSize = 11,
        };

        // Fixed width and hidden by opacity, so nearby text never reflows when the
        // selection changes.
        glyph.Width = 13;
        // Hidden by opacity so it still takes up its 13 pixel width.
        glyph.Opacity = selected ? 1 : 0;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        return glyph;
    }

    /// <summary>
    /// Icon above each payment label: a glyph for cash and other methods, and for QRIS a small
    /// drawn QR mark — three finder squares and one filled data module — in the tile's own
    /// Ink/OnLeaf colour.
    /// </summary>
    private static FrameworkElement PaymentIcon(string value, Brush foreground)
    {
        // Every method other than QRIS is drawn with a font glyph.
        if (value != "qris")
        {
            return new TextBlock
            {
                Text = value == "cash" ? "\uEC59" : "\uE8C7",
                FontFamily = IconFamily,
                FontSize = 20,
                Foreground = foreground,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
        }

        // An 18 by 18 field: finders 7 wide at offsets 0 and 11 cover 0–7 and 11–18 on each axis,
        // leaving the lower-right corner free for the data module.
        var qr = new Grid { Width = 18, Height = 18 };

        void Finder(double x, double y)
        {
            qr.Children.Add(new Border
            {
                Width = 7,
                Height = 7,
                BorderThickness = new Thickness(2),
                BorderBrush = foreground,
                CornerRadius = new CornerRadius(1),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(x, y, 0, 0),
            });
        }

        // Top-left, top-right and bottom-left finders, as on a QR code.
        Finder(0, 0);
        Finder(11, 0);
        Finder(0, 11);

        // One filled data module in the lower-right corner.
        qr.Children.Add(new Border
        {
            Width = 4,
            Height = 4,
            Background = foreground,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
        });

        // Same height as the glyph icons so every payment tile lines up.
        var holder = new Grid { Height = 20, HorizontalAlignment = HorizontalAlignment.Center };
        // Centred in a 20 pixel high holder to match the glyph icons.
        holder.Children.Add(qr);
        return holder;
    }

    /// <summary>Everything one checkout needs, fixed at the moment Pay is pressed.</summary>
    private sealed record SaleSnapshot(
        string PaymentMethod,
        int Quantity,
        string? VehicleTypeId,
        string? PlateNumber,
        string? CustomerName,
        Guid Key,
        PurchaseQuote Quote,
        decimal? CashReceived);
}
