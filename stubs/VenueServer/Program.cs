/*
 * Stand-in for the venue server, not the real one: an ASP.NET Core minimal API answering exactly
 * the routes DaldatraApiClient calls, plus the admin route that returns a drawer count for a
 * recount. State lives in memory (Venue) and the venue comes from venue.json beside this file.
 * Errors are {"error": CODE, "message": text}.
 * Start: dotnet run --project stubs/VenueServer -- --urls http://127.0.0.1:5080
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using VenueServer;

var app = WebApplication.CreateBuilder(args).Build();
var venue = new Venue(Seed.Load(Path.Combine(AppContext.BaseDirectory, "venue.json")));

app.MapPost("api/auth/login", (HttpRequest request) => Answer(async () =>
{
    var body = await Body(request);
    return venue.Login(Text(body, "code"), Text(body, "email"), Text(body, "password"));
}));

app.MapGet("api/catalog", (HttpRequest request) => Answer(() => Task.FromResult(venue.Catalog(User(request)))));

app.MapGet("api/attendance/locations", (HttpRequest request) => Answer(() =>
{
    User(request);
    return Task.FromResult(venue.Locations());
}));

app.MapPost("api/attendance/check-in", (HttpRequest request) => Answer(async () =>
{
    var user = User(request);
    var body = await Body(request);
    return venue.CheckIn(user, Text(body, "date"), Text(body, "locationId"));
}));

app.MapPost("api/attendance/check-out", (HttpRequest request) => Answer(() => Task.FromResult(venue.CheckOut(User(request)))));

app.MapPost("api/cash-drawer/open", (HttpRequest request) => Answer(() => Task.FromResult(venue.OpenDrawer(User(request)))));

app.MapPost("api/cash-drawer/preview", (HttpRequest request) => Answer(async () =>
{
    var user = User(request);
    var body = await Body(request);
    return venue.Preview(user, Text(body, "drawerId"));
}));

app.MapPost("api/cash-drawer/close", (HttpRequest request) => Answer(async () =>
{
    var user = User(request);
    var body = await Body(request);
    return venue.Close(user, Number(body, "closingAmount"), Number(body, "physicalCount"), Text(body, "drawerId"));
}));

app.MapPost("api/admin/cash-drawer/{id}/reject", (HttpRequest request, string id) => Answer(async () =>
{
    var admin = User(request);
    var body = await Body(request);
    return venue.Reject(admin, id, Text(body, "reason"));
}));

app.MapGet("api/tenant/my-shift", (HttpRequest request) => Answer(() => Task.FromResult(venue.MyShift(User(request)))));

app.MapPost("api/tickets/quote", (HttpRequest request) => Answer(async () =>
{
    User(request);
    return venue.Quote(SaleInputOf(await Body(request)));
}));

app.MapPost("api/tickets/purchase-with-parking", (HttpRequest request) => Answer(async () =>
{
    var user = User(request);
    var input = SaleInputOf(await Body(request));
    var key = request.Headers["Idempotency-Key"].ToString();
    return venue.Purchase(user, input, string.IsNullOrWhiteSpace(key) ? null : key);
}));

app.MapPost("api/tenant/printers", (HttpRequest request) => Answer(async () =>
{
    var user = User(request);
    return venue.LogPrinter(user, await Body(request));
}));

app.MapGet("api/updates/latest", (HttpRequest request) =>
    Answer(() => Task.FromResult(venue.LatestRelease($"{request.Scheme}://{request.Host}"))));

app.MapGet("api/updates/download/{version}", (string version) =>
{
    try
    {
        return Results.File(venue.ReleaseFile(version), "application/octet-stream", $"daldatra-pos-{version}.txt");
    }
    catch (VenueError error)
    {
        return Refusal(error);
    }
});

app.Run();

static async Task<IResult> Answer(Func<Task<object>> work)
{
    try
    {
        return Results.Json(await work());
    }
    catch (VenueError error)
    {
        return Refusal(error);
    }
}

static IResult Refusal(VenueError error) =>
    Results.Json(new { error = error.Code, message = error.Message }, statusCode: error.Status);

/// <summary>The bearer token's user, or 401 UNAUTHORIZED.</summary>
int User(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return venue.Authenticate(header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null);
}

static async Task<JsonObject> Body(HttpRequest request)
{
    try
    {
        using var reader = new StreamReader(request.Body);
        return JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject
            ?? throw new VenueError(400, "INVALID_BODY", "Body harus objek JSON.");
    }
    catch (JsonException)
    {
        throw new VenueError(400, "INVALID_BODY", "Body bukan JSON.");
    }
}

static string? Text(JsonObject body, string name) =>
    body[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

static decimal? Number(JsonObject body, string name) =>
    body[name] is JsonValue value && value.TryGetValue<decimal>(out var number) ? number : null;

static SaleInput SaleInputOf(JsonObject body) => new(
    Text(body, "paymentMethod"),
    body["quantity"] is JsonValue value && value.TryGetValue<int>(out var quantity) ? quantity : null,
    Text(body, "vehicleTypeId"),
    Text(body, "plateNumber"),
    Text(body, "customerName"));
