/*
 * Stand-in for the venue server, not the real one: the seed read from venue.json and the in-memory
 * state behind every answer (sign-in tokens, shifts, cash drawers, sales, idempotent purchases and
 * print logs). Every answer is computed from the seed and what was done before; a refusal throws
 * VenueError with the status and error code the client knows.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace VenueServer;

public sealed record Seed(string Code, string Name, string Plan, List<SeedUser> Users, List<SeedLocation> Locations,
    List<SeedVehicle> VehicleTypes, decimal TicketPrice, Dictionary<string, decimal> ParkingPrices,
    decimal OpeningFloat, SeedRelease Release)
{
    public static Seed Load(string path) =>
        JsonSerializer.Deserialize<Seed>(File.ReadAllBytes(path), JsonSerializerOptions.Web)
        ?? throw new InvalidDataException("Seed kosong: " + path);
}

public sealed record SeedUser(string Email, string Password, string Name, string Role);
public sealed record SeedLocation(string Id, string Name);
public sealed record SeedVehicle(string Id, string Code, string Name);
public sealed record SeedRelease(string Version, string Changelog);

public sealed class VenueError(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

/// <summary>One purchase request, for a quote or a sale.</summary>
public sealed record SaleInput(string? PaymentMethod, int? Quantity, string? VehicleTypeId, string? PlateNumber, string? CustomerName);

public sealed class Venue(Seed seed)
{
    private sealed class Shift
    {
        public required string Id, UserId, Date, Location;
        public DateTimeOffset CheckInAt;
        public DateTimeOffset? CheckOutAt;
    }

    private sealed class Drawer
    {
        public required string Id;
        public required Shift Shift;
        public decimal Opening;
        public DateTimeOffset OpenedAt;
        public DateTimeOffset? ClosedAt, RejectedAt;
        public decimal? Closing, PhysicalCount, CashCollected, CashDifference;
        public string Verification = "tidak_dihitung", Status = "open";
        public string? RejectionReason;
    }

    private sealed record Sale(Drawer Drawer, int Quantity, decimal TicketAmount, decimal ParkingAmount, bool Parking, bool Cash);

    private readonly object _gate = new();
    private readonly Dictionary<string, int> _tokens = new();
    private readonly List<Shift> _shifts = new();
    private readonly List<Drawer> _drawers = new();
    private readonly List<Sale> _sales = new();
    private readonly Dictionary<string, object> _purchases = new();
    private readonly List<object> _printLogs = new();
    private int _sequence;

    private static readonly string[] NoTillRoles = ["gate_checker", "finance_officer"];

    private static string UserId(int index) => $"user-{index + 1}";

    /// <summary>The business day in Jakarta time, as the till's WibTime counts it.</summary>
    private static string Today => DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(7)).ToString("yyyy-MM-dd");

    private string Next(string prefix) => $"{prefix}-{++_sequence:D6}";

    public object Login(string? code, string? email, string? password)
    {
        if (code is null || email is null || password is null)
            throw new VenueError(400, "INVALID_BODY", "code, email dan password wajib.");
        if (!string.Equals(code.Trim(), seed.Code, StringComparison.OrdinalIgnoreCase))
            throw new VenueError(404, "TENANT_NOT_FOUND", "Venue tidak ditemukan.");
        var index = seed.Users.FindIndex(user =>
            string.Equals(user.Email, email.Trim(), StringComparison.OrdinalIgnoreCase) && user.Password == password);
        if (index < 0) throw new VenueError(401, "INVALID_CREDENTIALS", "Email atau sandi salah.");

        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        lock (_gate) _tokens[token] = index;
        var user = seed.Users[index];
        return new { personalAccessToken = token, user = new { id = UserId(index), email = user.Email, name = user.Name, role = user.Role } };
    }

    /// <summary>The signed-in user's index for a bearer token; 401 UNAUTHORIZED for any other.</summary>
    public int Authenticate(string? token)
    {
        lock (_gate)
        {
            return token is not null && _tokens.TryGetValue(token, out var index)
                ? index
                : throw new VenueError(401, "UNAUTHORIZED", "Token tidak dikenal.");
        }
    }

    public object Catalog(int user)
    {
        if (NoTillRoles.Contains(seed.Users[user].Role))
            throw new VenueError(403, "FORBIDDEN", "Peran ini tidak memakai aplikasi kasir.");
        return new
        {
            tenant = new { code = seed.Code, name = seed.Name, plan = seed.Plan },
            vehicleTypes = seed.VehicleTypes,
            prices = new { ticket = seed.TicketPrice, parkingByVehicleType = seed.ParkingPrices },
        };
    }

    public object Locations() => new { locations = seed.Locations };

    public object CheckIn(int user, string? date, string? locationId)
    {
        if (date is null || locationId is null) throw new VenueError(400, "INVALID_BODY", "date dan locationId wajib.");
        if (!DateOnly.TryParseExact(date, "yyyy-MM-dd", out _)) throw new VenueError(400, "INVALID_INPUT", "date harus yyyy-MM-dd.");
        var location = seed.Locations.FirstOrDefault(item => item.Id == locationId)
            ?? throw new VenueError(404, "NOT_FOUND", "Lokasi tidak dikenal.");
        lock (_gate)
        {
            var open = OpenShift(user);
            if (open is not null) return new { attendance = AttendanceJson(open) };
            if (_shifts.Any(shift => shift.UserId == UserId(user) && shift.Date == date))
                throw new VenueError(409, "SHIFT_ALREADY_CLOSED", "Shift tanggal ini sudah ditutup.");
            var created = new Shift { Id = Next("att"), UserId = UserId(user), Date = date, Location = location.Name, CheckInAt = DateTimeOffset.UtcNow };
            _shifts.Add(created);
            return new { attendance = AttendanceJson(created) };
        }
    }

    public object CheckOut(int user)
    {
        lock (_gate)
        {
            var shift = OpenShift(user) ?? throw new VenueError(409, "NOT_CHECKED_IN", "Belum check-in.");
            if (_drawers.Any(drawer => drawer.Shift == shift && drawer.ClosedAt is null))
                throw new VenueError(409, "DRAWER_NOT_CLOSED", "Laci masih terbuka.");
            shift.CheckOutAt = DateTimeOffset.UtcNow;
            return new { attendance = AttendanceJson(shift) };
        }
    }

    public object OpenDrawer(int user)
    {
        lock (_gate)
        {
            var shift = OpenShift(user);
            if (shift is null)
            {
                throw _shifts.Any(item => item.UserId == UserId(user) && item.Date == Today)
                    ? new VenueError(409, "SHIFT_CLOSED", "Shift hari ini sudah ditutup.")
                    : new VenueError(409, "NOT_CHECKED_IN", "Belum check-in.");
            }

            var drawer = _drawers.FirstOrDefault(item => item.Shift == shift);
            if (drawer is { ClosedAt: not null })
                throw new VenueError(409, "DRAWER_ALREADY_CLOSED", "Laci shift ini sudah ditutup.");
            if (drawer is null)
            {
                drawer = new Drawer { Id = Next("drw"), Shift = shift, Opening = seed.OpeningFloat, OpenedAt = DateTimeOffset.UtcNow };
                _drawers.Add(drawer);
            }

            return new { drawer = DrawerJson(drawer, forSummary: false) };
        }
    }

    public object Preview(int user, string? drawerId)
    {
        lock (_gate)
        {
            var drawer = drawerId is null ? CurrentDrawer(user) : OwnDrawer(user, drawerId);
            var (cash, nonCash) = Takings(drawer);
            return new
            {
                preview = new
                {
                    openingAmount = drawer.Opening,
                    expectedCash = cash,
                    expectedNonCash = nonCash,
                    expectedTotal = drawer.Opening + cash,
                    drawerStatus = drawer.Status,
                },
            };
        }
    }

    /// <summary>
    /// Closes the open drawer or recounts a returned one: records the count, what was collected
    /// over the float, the difference against float plus cash sales, and the verification state.
    /// </summary>
    public object Close(int user, decimal? closingAmount, decimal? physicalCount, string? drawerId)
    {
        if (closingAmount is null) throw new VenueError(400, "INVALID_BODY", "closingAmount wajib.");
        if (closingAmount < 0 || physicalCount < 0) throw new VenueError(400, "INVALID_INPUT", "Jumlah uang tidak boleh negatif.");
        lock (_gate)
        {
            var drawer = drawerId is null ? CurrentDrawer(user) : OwnDrawer(user, drawerId);
            if (drawer.ClosedAt is not null && drawer.Status != "pending_audit")
                throw new VenueError(409, "DRAWER_NOT_OPEN", "Laci tidak terbuka.");

            var (cash, _) = Takings(drawer);
            var difference = closingAmount.Value - (drawer.Opening + cash);
            drawer.Closing = closingAmount;
            drawer.PhysicalCount = physicalCount;
            drawer.CashCollected = closingAmount.Value - drawer.Opening;
            drawer.CashDifference = difference;
            drawer.Verification = difference != 0 ? "selisih" : _sales.Any(sale => sale.Drawer == drawer) ? "seimbang" : "nol_aktivitas";
            drawer.Status = "closed";
            drawer.ClosedAt ??= DateTimeOffset.UtcNow;
            drawer.RejectedAt = null;
            drawer.RejectionReason = null;
            return new { drawer = DrawerJson(drawer, forSummary: false) };
        }
    }

    /// <summary>What the web dashboard does when an admin returns a count for a recount.</summary>
    public object Reject(int admin, string drawerId, string? reason)
    {
        if (seed.Users[admin].Role is not ("admin" or "super_admin"))
            throw new VenueError(403, "FORBIDDEN", "Hanya admin yang boleh mengembalikan hitungan.");
        lock (_gate)
        {
            var drawer = _drawers.FirstOrDefault(item => item.Id == drawerId)
                ?? throw new VenueError(404, "NOT_FOUND", "Laci tidak dikenal.");
            if (drawer.ClosedAt is null) throw new VenueError(409, "DRAWER_NOT_CLOSED", "Laci belum ditutup.");
            drawer.Status = "pending_audit";
            drawer.RejectedAt = DateTimeOffset.UtcNow;
            drawer.RejectionReason = reason;
            return new { drawer = DrawerJson(drawer, forSummary: false) };
        }
    }

    public object MyShift(int user)
    {
        lock (_gate)
        {
            var mine = _shifts.Where(shift => shift.UserId == UserId(user)).ToList();
            var shift = OpenShift(user) ?? mine.LastOrDefault(item => item.Date == Today);
            var drawer = shift is null ? null : _drawers.FirstOrDefault(item => item.Shift == shift);
            var sales = shift is null ? [] : _sales.Where(sale => sale.Drawer.Shift == shift).ToList();
            var returned = _drawers.LastOrDefault(item => item.Shift.UserId == UserId(user) && item.Shift != shift && item.Status == "pending_audit");
            var ticket = sales.Sum(sale => sale.TicketAmount);
            var parking = sales.Sum(sale => sale.ParkingAmount);
            var cash = sales.Where(sale => sale.Cash).Sum(sale => sale.TicketAmount + sale.ParkingAmount);
            return new
            {
                attendanceId = shift?.Id,
                shiftDate = shift?.Date,
                checkInAt = shift?.CheckInAt,
                checkOutAt = shift?.CheckOutAt,
                location = shift?.Location,
                drawer = drawer is null ? null : DrawerJson(drawer, forSummary: true),
                sales = new
                {
                    ticketTransactions = sales.Count,
                    ticketsSold = sales.Sum(sale => sale.Quantity),
                    ticketIncome = ticket,
                    parkingTransactions = sales.Count(sale => sale.Parking),
                    parkingIncome = parking,
                    cashIncome = cash,
                    nonCashIncome = ticket + parking - cash,
                    totalIncome = ticket + parking,
                },
                rejectedDrawer = returned is null ? null : new
                {
                    attendanceId = returned.Shift.Id,
                    shiftDate = returned.Shift.Date,
                    drawer = DrawerJson(returned, forSummary: true),
                },
            };
        }
    }

    public object Quote(SaleInput input)
    {
        var (unit, quantity, parking) = Price(input);
        return PriceJson(unit, quantity, parking);
    }

    /// <summary>
    /// Sells on the open shift's open drawer. The same idempotency key answers the stored result
    /// again and never sells twice.
    /// </summary>
    public object Purchase(int user, SaleInput input, string? idempotencyKey)
    {
        var (unit, quantity, parking) = Price(input);
        lock (_gate)
        {
            var remembered = idempotencyKey is null ? null : $"{UserId(user)}|{idempotencyKey}";
            if (remembered is not null && _purchases.TryGetValue(remembered, out var earlier)) return earlier;

            var shift = OpenShift(user) ?? throw new VenueError(409, "NOT_CHECKED_IN", "Belum check-in.");
            var drawer = _drawers.FirstOrDefault(item => item.Shift == shift && item.ClosedAt is null)
                ?? throw new VenueError(409, "DRAWER_NOT_OPEN", "Laci belum dibuka.");
            var hasParking = input.VehicleTypeId is not null;
            var cash = string.Equals(input.PaymentMethod, "cash", StringComparison.OrdinalIgnoreCase);
            _sales.Add(new Sale(drawer, quantity, unit * quantity, parking, hasParking, cash));

            var ticketTransactionId = Next("TRX");
            var stem = $"{seed.Code}-{ticketTransactionId[4..]}";
            var result = new
            {
                ticketTransactionId,
                ticketCodes = Enumerable.Range(1, quantity).Select(index => $"{stem}-{index:D2}").ToList(),
                parkingTransactionId = hasParking ? Next("PRK") : null,
                unitPrice = unit,
                ticketGross = unit * quantity,
                ticketDiscount = 0m,
                ticketTotal = unit * quantity,
                freeTickets = 0,
                parkingDiscount = 0m,
                parkingAmount = parking,
                totalAmount = unit * quantity + parking,
                promotionName = (string?)null,
                parkingPromotionName = (string?)null,
            };
            if (remembered is not null) _purchases[remembered] = result;
            return result;
        }
    }

    public object LogPrinter(int user, object entry)
    {
        var logged = new { userId = UserId(user), at = DateTimeOffset.UtcNow, entry };
        lock (_gate) _printLogs.Add(logged);
        Console.WriteLine("printer log: " + JsonSerializer.Serialize(logged));
        return new { printerLog = logged };
    }

    public object LatestRelease(string origin) => new
    {
        version = seed.Release.Version,
        changelog = seed.Release.Changelog,
        downloadUrl = $"{origin}/api/updates/download/{seed.Release.Version}",
    };

    public byte[] ReleaseFile(string version) =>
        version == seed.Release.Version
            ? System.Text.Encoding.UTF8.GetBytes($"DALDATRA POS {version}\n{seed.Release.Changelog}\n")
            : throw new VenueError(404, "NOT_FOUND", "Versi tidak dikenal.");

    /// <summary>Ticket price times quantity plus the vehicle's parking price once; no promotions.</summary>
    private (decimal Unit, int Quantity, decimal Parking) Price(SaleInput input)
    {
        if (string.IsNullOrWhiteSpace(input.PaymentMethod) || input.Quantity is null)
            throw new VenueError(400, "INVALID_BODY", "paymentMethod dan quantity wajib.");
        if (input.Quantity is < 1 or > 100) throw new VenueError(400, "INVALID_INPUT", "quantity harus 1 sampai 100.");
        decimal parking = 0;
        if (input.VehicleTypeId is not null)
        {
            if (seed.VehicleTypes.All(vehicle => vehicle.Id != input.VehicleTypeId))
                throw new VenueError(404, "NOT_FOUND", "Jenis kendaraan tidak dikenal.");
            if (string.IsNullOrWhiteSpace(input.PlateNumber))
                throw new VenueError(400, "INVALID_INPUT", "Nomor polisi wajib untuk parkir.");
            if (!seed.ParkingPrices.TryGetValue(input.VehicleTypeId, out parking))
                throw new VenueError(409, "PRICE_NOT_CONFIGURED", "Harga parkir belum diatur.");
        }

        if (seed.TicketPrice <= 0) throw new VenueError(409, "PRICE_NOT_CONFIGURED", "Harga tiket belum diatur.");
        return (seed.TicketPrice, input.Quantity.Value, parking);
    }

    private static object PriceJson(decimal unit, int quantity, decimal parking) => new
    {
        unitPrice = unit,
        quantity,
        issuedQuantity = quantity,
        ticketGross = unit * quantity,
        ticketDiscount = 0m,
        ticketTotal = unit * quantity,
        parkingGross = parking,
        parkingDiscount = 0m,
        parkingAmount = parking,
        totalAmount = unit * quantity + parking,
        freeTickets = 0,
        promotionName = (string?)null,
        parkingPromotionName = (string?)null,
    };

    private Shift? OpenShift(int user) =>
        _shifts.LastOrDefault(shift => shift.UserId == UserId(user) && shift.CheckOutAt is null);

    /// <summary>The user's newest drawer while it is open or returned for a recount.</summary>
    private Drawer CurrentDrawer(int user) =>
        _drawers.LastOrDefault(drawer => drawer.Shift.UserId == UserId(user)) is { } drawer
        && (drawer.ClosedAt is null || drawer.Status == "pending_audit")
            ? drawer
            : throw new VenueError(409, "DRAWER_NOT_OPEN", "Tidak ada laci yang terbuka.");

    private Drawer OwnDrawer(int user, string drawerId) =>
        _drawers.FirstOrDefault(drawer => drawer.Id == drawerId && drawer.Shift.UserId == UserId(user))
        ?? throw new VenueError(404, "NOT_FOUND", "Laci tidak dikenal.");

    private (decimal Cash, decimal NonCash) Takings(Drawer drawer)
    {
        var sales = _sales.Where(sale => sale.Drawer == drawer).ToList();
        return (sales.Where(sale => sale.Cash).Sum(sale => sale.TicketAmount + sale.ParkingAmount),
            sales.Where(sale => !sale.Cash).Sum(sale => sale.TicketAmount + sale.ParkingAmount));
    }

    private static object AttendanceJson(Shift shift) => new
    {
        id = shift.Id,
        shift_date = shift.Date,
        check_in_at = shift.CheckInAt,
        check_out_at = shift.CheckOutAt,
        check_in_location = shift.Location,
        check_out_location = shift.CheckOutAt is null ? null : shift.Location,
    };

    /// <summary>The shift summary reads cash collected as a number, so it gets 0 before the close.</summary>
    private object DrawerJson(Drawer drawer, bool forSummary)
    {
        var (cash, nonCash) = Takings(drawer);
        return new
        {
            id = drawer.Id,
            attendanceId = drawer.Shift.Id,
            openingAmount = drawer.Opening,
            closingAmount = drawer.Closing,
            cashCollected = forSummary ? drawer.CashCollected ?? 0 : drawer.CashCollected,
            physicalCount = drawer.PhysicalCount,
            expectedCash = cash,
            expectedNonCash = nonCash,
            cashDifference = drawer.CashDifference,
            nonCashDifference = (decimal?)null,
            verificationState = drawer.Verification,
            status = drawer.Status,
            rejectedAt = drawer.RejectedAt,
            rejectionReason = drawer.RejectionReason,
            openedAt = drawer.OpenedAt,
            closedAt = drawer.ClosedAt,
        };
    }
}
