/*
 * Wraps the venue server's HTTP API for the point-of-sale client: signing in, catalog and shift
 * reads, ticket quotes and purchases, attendance, cash drawer, printer logs and app updates. Every
 * call builds a request against the slash-terminated base address, sends it through SendAsync,
 * checks the status with EnsureSuccessAsync, then reads JSON with ReadAsync into a private
 * response class that is mapped to a public record. Transport failures become transient
 * DaldatraApiException errors, error statuses become DaldatraApiException carrying the server's error code
 * and message, and unreadable bodies also become DaldatraApiException. Each authorized method takes
 * the token from LoginAsync explicitly, so the client itself keeps no session state.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Daldatra.Core;

public sealed class DaldatraApiClient
{
    /// <summary>
    /// Web defaults give camelCase names, case-insensitive matching and numbers readable from
    /// strings; nulls are still written, so optional fields that must be absent are built as
    /// dictionaries instead.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Always ends with a slash (see EnsureTrailingSlash), so relative paths append to it instead
    /// of replacing its last segment.
    /// </summary>
    private readonly Uri _baseAddress;
    private readonly HttpClient _http;

    public DaldatraApiClient(Uri baseAddress, HttpClient http)
    {
        // The HttpClient is used as given and never disposed here; its owner controls its lifetime
        // and timeout.
        _baseAddress = EnsureTrailingSlash(baseAddress);
        _http = http;
    }

    public Uri BaseAddress => _baseAddress;

    /// <summary>
    /// Reads the variable on every access and builds a new Uri; a value that is not an absolute URI
    /// makes the Uri constructor throw UriFormatException.
    /// </summary>
    public static Uri DefaultBaseAddress =>
        new(Environment.GetEnvironmentVariable("DALDATRA_API_URL") ?? "https://venue-api.example");

    public async Task<LoginResult> LoginAsync(string venueCode, string email, string password, CancellationToken cancellationToken = default)
    {
        // The code from VenueCode.Normalize is both sent and returned in LoginResult, so later
        // callers see the same value the server received.
        var code = VenueCode.Normalize(venueCode);
        using var request = new HttpRequestMessage(HttpMethod.Post, Resolve("api/auth/login"))
        {
            Content = JsonContent.Create(new { code, email, password }, options: Json),
        };
        // Login is the only request with this client header and no bearer token.
        request.Headers.Add("x-daldatra-client", "windows");
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var payload = await ReadAsync<LoginResponse>(response, cancellationToken);
        // A successful status with a blank token is still treated as failure, and the exception
        // carries that success status code.
        if (string.IsNullOrWhiteSpace(payload.PersonalAccessToken))
        {
            throw new DaldatraApiException("Server tidak mengirim token masuk.", response.StatusCode);
        }

        // A missing "user" object leaves the default LoginUser, so the user fields come back as
        // empty strings, not null.
        return new LoginResult(
            payload.PersonalAccessToken,
            new AuthenticatedUser(payload.User.Id, payload.User.Email, payload.User.Name, payload.User.Role),
            code);
    }

    public async Task<CatalogResponse> GetCatalogAsync(string personalAccessToken, CancellationToken cancellationToken = default)
    {
        using var request = Authorized(HttpMethod.Get, "api/catalog", personalAccessToken);
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadAsync<CatalogResponse>(response, cancellationToken);
    }

    public async Task<MyShiftSummary> GetMyShiftAsync(string personalAccessToken, CancellationToken cancellationToken = default)
    {
        using var request = Authorized(HttpMethod.Get, "api/tenant/my-shift", personalAccessToken);
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadAsync<MyShiftSummary>(response, cancellationToken);
    }

    /// <summary>
    /// Shared by QuoteAsync and PurchaseAsync so a quote and the following purchase send the same
    /// body. paymentMethod and quantity are always sent; vehicle fields only when a vehicle type is
    /// chosen, e.g. a null VehicleTypeId with a plate set sends no plate at all.
    /// </summary>
    private static Dictionary<string, object?> PurchasePayload(PurchaseRequest purchase)
    {
        Dictionary<string, object?> payload = new()
        {
            ["paymentMethod"] = purchase.PaymentMethod,
            ["quantity"] = purchase.Quantity,
        };
        if (!string.IsNullOrWhiteSpace(purchase.VehicleTypeId))
        {
            payload["vehicleTypeId"] = purchase.VehicleTypeId;
            // A chosen vehicle with a null plate still sends plateNumber as an empty string.
            payload["plateNumber"] = purchase.PlateNumber ?? string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(purchase.CustomerName))
        {
            payload["customerName"] = purchase.CustomerName;
        }

        return payload;
    }

    public async Task<PurchaseQuote> QuoteAsync(string personalAccessToken, PurchaseRequest purchase, CancellationToken cancellationToken = default)
    {
        using var request = Authorized(HttpMethod.Post, "api/tickets/quote", personalAccessToken);
        request.Content = JsonContent.Create(PurchasePayload(purchase), options: Json);
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var quote = await ReadAsync<QuoteResponse>(response, cancellationToken);
        // Every quote field is copied one to one; fields missing from the response arrive as 0 or
        // null because QuoteResponse uses non-nullable numbers.
        return new PurchaseQuote(
            quote.UnitPrice,
            quote.Quantity,
            quote.IssuedQuantity,
            quote.TicketGross,
            quote.TicketDiscount,
            quote.TicketTotal,
            quote.ParkingGross,
            quote.ParkingDiscount,
            quote.ParkingAmount,
            quote.TotalAmount,
            quote.FreeTickets,
            quote.PromotionName,
            quote.ParkingPromotionName);
    }

    public async Task<PurchaseResult> PurchaseAsync(string personalAccessToken, PurchaseRequest purchase, CancellationToken cancellationToken = default)
    {
        using var request = Authorized(HttpMethod.Post, "api/tickets/purchase-with-parking", personalAccessToken);
        // The key is attached only when non-blank, so a purchase without one carries no
        // Idempotency-Key header.
        if (!string.IsNullOrWhiteSpace(purchase.IdempotencyKey))
        {
            // TryAddWithoutValidation adds the value without header format checks and does not
            // throw on a malformed value.
            request.Headers.TryAddWithoutValidation("Idempotency-Key", purchase.IdempotencyKey);
        }
        request.Content = JsonContent.Create(PurchasePayload(purchase), options: Json);
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var purchaseResult = await ReadAsync<PurchaseResponse>(response, cancellationToken);
        // Arguments are positional and in a different order than the QuoteAsync mapping, so they
        // must follow PurchaseResult's constructor exactly; TicketCode is set separately through
        // its init property. Amounts missing from the response stay null here.
        return new PurchaseResult(purchaseResult.TicketTransactionId, purchaseResult.TicketCodes, purchaseResult.ParkingTransactionId, purchaseResult.UnitPrice, purchaseResult.TicketTotal, purchaseResult.ParkingAmount, purchaseResult.TotalAmount, purchaseResult.TicketGross, purchaseResult.TicketDiscount, purchaseResult.FreeTickets, purchaseResult.ParkingDiscount, purchaseResult.PromotionName, purchaseResult.ParkingPromotionName) { TicketCode = purchaseResult.TicketCode };
    }

    public async Task<IReadOnlyList<VenueLocationRecord>> GetCheckInLocationsAsync(string personalAccessToken, CancellationToken cancellationToken = default)
    {
        using var request = Authorized(HttpMethod.Get, "api/attendance/locations", personalAccessToken);
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var locations = await ReadAsync<CheckInLocationsResponse>(response, cancellationToken);
        // A missing or null locations list becomes an empty list, so callers never get null.
        return locations.Locations ?? [];
    }

    public async Task<AttendanceRecord> CheckInAsync(string personalAccessToken, string date, string locationId, CancellationToken cancellationToken = default)
    {
        using var request = Authorized(HttpMethod.Post, "api/attendance/check-in", personalAccessToken);
        // The date string is sent exactly as given; this method does no formatting or validation
        // of it.
        request.Content = JsonContent.Create(new { date, locationId }, options: Json);
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var payload = await ReadAsync<AttendanceResponse>(response, cancellationToken);
        // A success response without an attendance object is turned into an error instead of
        // returning null.
        return payload.Attendance
            ?? throw new DaldatraApiException("Server tidak mengirim data shift.", response.StatusCode);
    }

    public async Task<AttendanceRecord> CheckOutAsync(string personalAccessToken, CancellationToken cancellationToken = default)
    {
        using var request = Authorized(HttpMethod.Post, "api/attendance/check-out", personalAccessToken);
        // Sends an empty JSON object, not an empty body.
        request.Content = JsonContent.Create(new { }, options: Json);
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var payload = await ReadAsync<AttendanceResponse>(response, cancellationToken);
        return payload.Attendance
            ?? throw new DaldatraApiException("Server tidak mengirim data shift.", response.StatusCode);
    }

    public async Task<DrawerRecord> OpenDrawerAsync(string personalAccessToken, CancellationToken cancellationToken = default)
    {
        using var request = Authorized(HttpMethod.Post, "api/cash-drawer/open", personalAccessToken);
        request.Content = JsonContent.Create(new { }, options: Json);
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var payload = await ReadAsync<DrawerResponse>(response, cancellationToken);
        // ToRecord may also throw when an amount cannot be parsed; a missing drawer object throws
        // here with the response status.
        return payload.Drawer?.ToRecord(response.StatusCode)
            ?? throw new DaldatraApiException("Server tidak mengirim data laci kas.", response.StatusCode);
    }

    /// <summary>
    /// drawerId follows the cancellation token, so a caller giving a drawer id without a token must
    /// name the parameter.
    /// </summary>
    public async Task<DrawerRecord> CloseDrawerAsync(string personalAccessToken, decimal closingAmount, decimal? physicalCount, CancellationToken cancellationToken = default, string? drawerId = null)
    {
        using var request = Authorized(HttpMethod.Post, "api/cash-drawer/close", personalAccessToken);
        request.Content = JsonContent.Create(DrawerPayload(closingAmount, physicalCount, drawerId), options: Json);
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var payload = await ReadAsync<DrawerResponse>(response, cancellationToken);
        return payload.Drawer?.ToRecord(response.StatusCode)
            ?? throw new DaldatraApiException("Server tidak mengirim data laci kas.", response.StatusCode);
    }

    /// <summary>
    /// physicalCount is always present and written as JSON null when not given, while drawerId is
    /// left out entirely when blank.
    /// </summary>
    private static Dictionary<string, object?> DrawerPayload(decimal closingAmount, decimal? physicalCount, string? drawerId)
    {
        Dictionary<string, object?> payload = new()
        {
            ["closingAmount"] = closingAmount,
            ["physicalCount"] = physicalCount,
        };
        if (!string.IsNullOrWhiteSpace(drawerId))
        {
            payload["drawerId"] = drawerId;
        }

        return payload;
    }

    /// <summary>
    /// Only the status code is checked; the response body is never read. A null errorMessage is
    /// sent as JSON null.
    /// </summary>
    public async Task RecordPrinterLogAsync(string personalAccessToken, string printerName, string deviceId, string status, string? errorMessage, string jobType = "receipt", CancellationToken cancellationToken = default)
    {
        using var request = Authorized(HttpMethod.Post, "api/tenant/printers", personalAccessToken);
        request.Content = JsonContent.Create(new
        {
            deviceId,
            printerName,
            jobType,
            status,
            errorMessage,
        }, options: Json);
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<DrawerPreview> PreviewDrawerAsync(string personalAccessToken, CancellationToken cancellationToken = default, string? drawerId = null)
    {
        using var request = Authorized(HttpMethod.Post, "api/cash-drawer/preview", personalAccessToken);
        // With no drawer id the body is {}; otherwise it carries only drawerId.
        request.Content = JsonContent.Create(string.IsNullOrWhiteSpace(drawerId)
            ? new Dictionary<string, object?>()
            : new Dictionary<string, object?> { ["drawerId"] = drawerId }, options: Json);
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var payload = await ReadAsync<DrawerPreviewResponse>(response, cancellationToken);
        return payload.Preview ?? throw new DaldatraApiException("Server tidak mengirim pratinjau laci.", response.StatusCode);
    }

    public async Task<LatestRelease> GetLatestReleaseAsync(CancellationToken cancellationToken = default)
    {
        // Update checks are sent without a bearer token, so they work before sign-in.
        using var request = new HttpRequestMessage(HttpMethod.Get, Resolve("api/updates/latest"));
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        var release = await ReadAsync<UpdateResponse>(response, cancellationToken);
        // Version.TryParse needs two to four numeric parts, e.g. "1.4.2" parses but "v1.4" or a
        // missing version (empty string) does not. These errors carry no status code.
        if (!Version.TryParse(release.Version, out var version))
        {
            throw new DaldatraApiException("Server mengirim nomor versi yang tidak dikenali.");
        }

        // Only absolute URLs are accepted; a relative path such as "files/app.zip" is rejected
        // here.
        if (!Uri.TryCreate(release.DownloadUrl, UriKind.Absolute, out var downloadUrl))
        {
            throw new DaldatraApiException("Server mengirim alamat unduhan yang tidak dikenali.");
        }

        return new LatestRelease(version, release.Changelog ?? string.Empty, downloadUrl);
    }

    public async Task DownloadToAsync(Uri downloadUrl, Stream destination, CancellationToken cancellationToken = default)
    {
        // The origin check runs before any request, so a rejected URL never reaches the network.
        if (!UpdateOrigin.IsAllowed(_baseAddress, downloadUrl))
        {
            throw new DaldatraApiException(UpdateOrigin.Rejection);
        }

        try
        {
            // Calls _http directly instead of SendAsync; ResponseHeadersRead lets the body stream
            // into destination without buffering it all in memory.
            using var response = await _http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // This exception is not a transport exception, so the catch filter below lets it
                // pass through unchanged.
                throw new DaldatraApiException("Berkas pembaruan tidak dapat diunduh.", response.StatusCode);
            }

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            // The destination stream is neither rewound nor disposed and may hold partial data if
            // copying fails; the caller owns it.
            await source.CopyToAsync(destination, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Same transport wrapping as SendAsync: caller cancellation propagates as-is, other
            // cancellations such as timeouts become transient errors.
            throw new DaldatraApiException("Server DALDATRA tidak dapat dihubungi. Periksa jaringan lalu coba lagi.", null, null, isNetworkFailure: true, ex);
        }
    }

    /// <summary>
    /// The returned request is owned by the caller, which disposes it with using.
    /// </summary>
    private HttpRequestMessage Authorized(HttpMethod method, string path, string token)
    {
        var request = new HttpRequestMessage(method, Resolve(path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    private Uri Resolve(string path) => new(_baseAddress, path);

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        try
        {
            return await _http.SendAsync(request, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            throw new DaldatraApiException("Server DALDATRA tidak dapat dihubungi. Periksa jaringan lalu coba lagi.", null, null, isNetworkFailure: true, ex);
        }
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Success returns without touching the body, which ReadAsync reads next.
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        string? errorCode = null;
        string? serverMessage = null;
        // Error bodies are optional: a non-JSON or empty body throws JsonException, which is
        // swallowed and leaves both values null.
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                // Only string values are taken; for example {"error": 42} leaves errorCode null.
                if (document.RootElement.TryGetProperty("error", out var errorElement)
                    && errorElement.ValueKind == JsonValueKind.String)
                {
                    errorCode = errorElement.GetString();
                }

                if (document.RootElement.TryGetProperty("message", out var messageElement)
                    && messageElement.ValueKind == JsonValueKind.String)
                {
                    serverMessage = messageElement.GetString();
                }
            }
        }
        catch (JsonException)
        {
        }

        // The user-facing text comes from DaldatraApiException.Describe, while the raw code and server
        // message are kept separately on the exception.
        throw new DaldatraApiException(
            DaldatraApiException.Describe(errorCode, serverMessage),
            response.StatusCode,
            errorCode,
            serverMessage: serverMessage);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // A body of JSON null deserializes to null and is reported as an empty answer; that
            // exception is not caught by the filter below.
            return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken)
                ?? throw new DaldatraApiException("Server mengirim jawaban kosong.");
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // Malformed JSON or a shape that cannot be mapped is reported with the response
            // status, keeping the original exception as inner.
            throw new DaldatraApiException("Jawaban server tidak dapat dibaca.", response.StatusCode, inner: ex);
        }
    }

    private static Uri EnsureTrailingSlash(Uri uri)
    {
        // Compares the full absolute URI, so a base with a query string or fragment gets the slash
        // appended after them.
        return uri.AbsoluteUri.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/");
    }

    /// <summary>
    /// Defaults keep the mapped properties non-null when the server omits them.
    /// </summary>
    private sealed class LoginResponse
    {
        [JsonPropertyName("personalAccessToken")]
        public string PersonalAccessToken { get; init; } = string.Empty;

        [JsonPropertyName("user")]
        public LoginUser User { get; init; } = new();
    }

    private sealed class LoginUser
    {
        [JsonPropertyName("id")]
        public string Id { get; init; } = string.Empty;

        [JsonPropertyName("email")]
        public string Email { get; init; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; init; } = string.Empty;

        [JsonPropertyName("role")]
        public string Role { get; init; } = string.Empty;
    }

    private sealed class QuoteResponse
    {
        [JsonPropertyName("unitPrice")]
        public decimal UnitPrice { get; init; }

        [JsonPropertyName("quantity")]
        public int Quantity { get; init; }

        [JsonPropertyName("issuedQuantity")]
        public int IssuedQuantity { get; init; }

        [JsonPropertyName("ticketGross")]
        public decimal TicketGross { get; init; }

        [JsonPropertyName("ticketDiscount")]
        public decimal TicketDiscount { get; init; }

        [JsonPropertyName("ticketTotal")]
        public decimal TicketTotal { get; init; }

        [JsonPropertyName("parkingGross")]
        public decimal ParkingGross { get; init; }

        [JsonPropertyName("parkingDiscount")]
        public decimal ParkingDiscount { get; init; }

        [JsonPropertyName("parkingAmount")]
        public decimal ParkingAmount { get; init; }

        [JsonPropertyName("totalAmount")]
        public decimal TotalAmount { get; init; }

        [JsonPropertyName("freeTickets")]
        public int FreeTickets { get; init; }

        [JsonPropertyName("promotionName")]
        public string? PromotionName { get; init; }

        [JsonPropertyName("parkingPromotionName")]
        public string? ParkingPromotionName { get; init; }
    }

    /// <summary>
    /// Unlike QuoteResponse, amounts are nullable so a missing value stays null instead of looking
    /// like 0.
    /// </summary>
    private sealed class PurchaseResponse
    {
        [JsonPropertyName("ticketTransactionId")]
        public string TicketTransactionId { get; init; } = string.Empty;

        [JsonPropertyName("ticketCodes")]
        public List<string> TicketCodes { get; init; } = [];

        [JsonPropertyName("ticketCode")]
        public string? TicketCode { get; init; }

        [JsonPropertyName("parkingTransactionId")]
        public string? ParkingTransactionId { get; init; }

        [JsonPropertyName("unitPrice")]
        public decimal? UnitPrice { get; init; }

        [JsonPropertyName("ticketTotal")]
        public decimal? TicketTotal { get; init; }

        [JsonPropertyName("parkingAmount")]
        public decimal? ParkingAmount { get; init; }

        [JsonPropertyName("totalAmount")]
        public decimal? TotalAmount { get; init; }

        [JsonPropertyName("ticketGross")]
        public decimal? TicketGross { get; init; }

        [JsonPropertyName("ticketDiscount")]
        public decimal? TicketDiscount { get; init; }

        [JsonPropertyName("freeTickets")]
        public int? FreeTickets { get; init; }

        [JsonPropertyName("parkingDiscount")]
        public decimal? ParkingDiscount { get; init; }

        [JsonPropertyName("promotionName")]
        public string? PromotionName { get; init; }

        [JsonPropertyName("parkingPromotionName")]
        public string? ParkingPromotionName { get; init; }
    }

    private sealed class CheckInLocationsResponse
    {
        [JsonPropertyName("locations")]
        public List<VenueLocationRecord>? Locations { get; init; }
    }

    private sealed class AttendanceResponse
    {
        [JsonPropertyName("attendance")]
        public AttendanceRecord? Attendance { get; init; }
    }

    private sealed class DrawerResponse
    {
        [JsonPropertyName("drawer")]
        public DrawerDto? Drawer { get; init; }
    }

    /// <summary>
    /// Amounts are kept as raw JsonElement so DaldatraJson.ReadMoney decides how number or string
    /// tokens are parsed; a missing property leaves ValueKind Undefined.
    /// </summary>
    private sealed class DrawerDto
    {
        [JsonPropertyName("id")]
        public string Id { get; init; } = string.Empty;

        [JsonPropertyName("attendanceId")]
        public string AttendanceId { get; init; } = string.Empty;

        [JsonPropertyName("openingAmount")]
        public JsonElement OpeningAmount { get; init; }

        [JsonPropertyName("closingAmount")]
        public JsonElement ClosingAmount { get; init; }

        [JsonPropertyName("cashCollected")]
        public JsonElement CashCollected { get; init; }

        [JsonPropertyName("physicalCount")]
        public JsonElement PhysicalCount { get; init; }

        [JsonPropertyName("expectedCash")]
        public JsonElement ExpectedCash { get; init; }

        [JsonPropertyName("expectedNonCash")]
        public JsonElement ExpectedNonCash { get; init; }

        [JsonPropertyName("cashDifference")]
        public JsonElement CashDifference { get; init; }

        [JsonPropertyName("nonCashDifference")]
        public JsonElement NonCashDifference { get; init; }

        [JsonPropertyName("verificationState")]
        public string? VerificationState { get; init; }

        [JsonPropertyName("status")]
        public string? Status { get; init; }

        [JsonPropertyName("rejectedAt")]
        public DateTimeOffset? RejectedAt { get; init; }

        [JsonPropertyName("rejectionReason")]
        public string? RejectionReason { get; init; }

        [JsonPropertyName("openedAt")]
        public DateTimeOffset? OpenedAt { get; init; }

        [JsonPropertyName("closedAt")]
        public DateTimeOffset? ClosedAt { get; init; }

        /// <summary>
        /// The status is only used to label a parse failure, since the response itself was already
        /// successful.
        /// </summary>
        public DrawerRecord ToRecord(HttpStatusCode status)
        {
            try
            {
                // OpeningAmount goes straight to ReadMoney and is therefore required, while every
                // other amount passes through Money and may be null. Arguments are positional and
                // must follow DrawerRecord's constructor order.
                return new DrawerRecord(Id, AttendanceId, DaldatraJson.ReadMoney(OpeningAmount), Money(ClosingAmount), Money(CashCollected), Money(PhysicalCount), Money(ExpectedCash), VerificationState, OpenedAt, ClosedAt, Money(ExpectedNonCash), Money(CashDifference), Money(NonCashDifference), Status, RejectedAt, RejectionReason);
            }
            catch (FormatException ex)
            {
                // Only FormatException from money parsing is wrapped; other exceptions pass
                // through.
                throw new DaldatraApiException("Angka laci kas dari server tidak dapat dibaca.", status, inner: ex);
            }
        }

        private static decimal? Money(JsonElement element)
        {
            // Missing (Undefined) and explicit null both map to null; any other token, including a
            // number or string, goes to ReadMoney.
            return element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : DaldatraJson.ReadMoney(element);
        }
    }

    /// <summary>
    /// Version and DownloadUrl default to empty strings, which the parsing checks in
    /// GetLatestReleaseAsync then reject.
    /// </summary>
    private sealed class UpdateResponse
    {
        [JsonPropertyName("version")]
        public string Version { get; init; } = string.Empty;

        [JsonPropertyName("changelog")]
        public string? Changelog { get; init; }

        [JsonPropertyName("downloadUrl")]
        public string DownloadUrl { get; init; } = string.Empty;
    }
}
