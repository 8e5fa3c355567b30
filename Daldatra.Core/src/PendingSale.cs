/*
 * Keeps a per-venue JSON file of sales taken offline and the operations a replay pass uses on it.
 * ForVenue hands out one shared store per cleaned venue code. Every public method takes that
 * store's lock, reads the whole file, changes the list and writes it back through a temp file, so
 * each call is one complete read-modify-write. A sale enters through Add, is updated by
 * MarkAttempt after each failed replay or by MarkReplayed with the server's answer, and leaves
 * only through Remove. Load and Count turn storage errors into an empty answer; the writing
 * methods let them propagate.
 */
namespace Daldatra.Core;

using System.Text.Json;

/// <summary>A ticket sale recorded while the cloud was unreachable — a road tunnel, a dead
/// router — rather than being lost. The operator still hands over the ticket, with its
/// provisional barcode, so the vehicle can leave; the record holds what the operator rang and
/// printed until the server is back.
///
/// <see cref="Key"/> is the server's deduplication key; the property names are part of the
/// offline queue file format.</summary>
public sealed record PendingSale(
    string Key,
    string PaymentMethod,
    int Quantity,
    string VehicleTypeId,
    string? PlateNumber,
    string? CustomerName,
    decimal UnitPrice,
    decimal TicketGross,
    decimal TicketDiscount,
    decimal TicketTotal,
    decimal ParkingGross,
    decimal ParkingDiscount,
    decimal ParkingAmount,
    decimal TotalAmount,
    int FreeTickets,
    string PromotionName,
    string ParkingPromotionName,
    string ProvisionalCode,
    IReadOnlyList<string> ProvisionalTickets,
    DateTimeOffset CreatedAt,
    int Attempts,
    string? LastError,
    bool PermanentlyFailed)
{
    /// <summary>When the next replay attempt is due — backoff for transient failures, so a server
    /// that is down does not get hammered. Null means "try now".</summary>
    public DateTimeOffset? NextAttemptAt { get; init; }

    /// <summary>What the operator handed over, so a replayed receipt matches the one they saw.</summary>
    public decimal? PaidAmount { get; init; }

    /// <summary>The server's answer once the sale has been recorded.</summary>
    public PurchaseResult? ServerResult { get; init; }
}

/// <summary>The on-disk queue of sales taken offline. Survives a restart and a crash: a sale is
/// only removed after the server has accepted it.</summary>
public sealed class PendingSaleStore
{
    private readonly string _path;
    /// <summary>
    /// Serializes the read-modify-write cycles of this instance; the static venue cache is what
    /// keeps a file to a single instance.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>One queue per venue, reused for the life of the process, so two caches for the
    /// same file can never race, each believing the other is empty.</summary>
    private static readonly Dictionary<string, PendingSaleStore> Venues =
        new(StringComparer.OrdinalIgnoreCase);

    public PendingSaleStore(string path) => _path = path;

    /// <summary>The queue for one venue, kept to the process lifetime.
    ///
    /// Each venue gets its own file, so a sale recorded at one venue is never replayed against
    /// another.</summary>
    public static PendingSaleStore ForVenue(string venueCode)
    {
        // Keeps only letters, digits, '-' and '_', so the code cannot put separators or ".." into
        // the file name; "Mall A/1" becomes "MallA1".
        string safe = new(venueCode.Where(character => char.IsLetterOrDigit(character) || character is '-' or '_').ToArray());
        // Used when nothing survives the filter, such as an empty code or "///".
        if (safe.Length == 0) safe = "venue";

        string directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DALDATRA", "pending");
        // Dictionary is not thread-safe, so lookups and inserts share this lock; the
        // case-insensitive comparer makes "MallA1" and "malla1" share one store and one file.
        lock (Venues)
        {
            if (Venues.TryGetValue(safe, out var existing)) return existing;
            var store = new PendingSaleStore(Path.Combine(directory, safe + ".json"));
            Venues[safe] = store;
            return store;
        }
    }

    /// <summary>Every sale still waiting for the server, oldest first across restarts.
    /// Never throws: an unreadable queue file answers as empty, because the cashier's ticket
    /// issuance must never crash over pending-queue trouble.</summary>
    public IReadOnlyList<PendingSale> Load()
    {
        lock (_gate)
        {
            // Read may already have set a corrupt file aside and returned an empty list before any
            // exception reaches here.
            try { return Read(); }
            catch (Exception error) when (IsStorageError(error)) { return Array.Empty<PendingSale>(); }
        }
    }

    public int Count()
    {
        lock (_gate) { try { return Read().Count; } catch (Exception error) when (IsStorageError(error)) { return 0; } }
    }

    public void Add(PendingSale sale)
    {
        lock (_gate)
        {
            // Any row with the same key is dropped before the new sale is appended, so keys stay
            // unique; re-adding a key replaces that sale and moves it to the end.
            var rows = Read().Where(row => row.Key != sale.Key).Append(sale).ToList();
            Write(rows);
        }
    }

    public void Remove(string key)
    {
        // An absent key still rewrites the file, unchanged.
        lock (_gate) { Write(Read().Where(row => row.Key != key).ToList()); }
    }

    /// <summary>Record a failed replay attempt, so the queue shows why it is stuck and a settled
    /// conflict is not retried forever. <paramref name="nextAttemptAt"/> sets the backoff: until
    /// then a reload keeps the sale but a replay pass leaves it alone.</summary>
    public PendingSale? MarkAttempt(string key, string? error, bool permanent, DateTimeOffset? nextAttemptAt = null)
    {
        lock (_gate)
        {
            var rows = Read();
            var found = rows.FirstOrDefault(row => row.Key == key);
            // An unknown key returns null and leaves the file untouched.
            if (found is null) return null;
            // Attempts counts every call, for example 2 becomes 3. A permanent failure keeps no
            // backoff time, because NextAttemptAt is cleared.
            var next = found with
            {
                Attempts = found.Attempts + 1,
                LastError = error,
                PermanentlyFailed = permanent,
                NextAttemptAt = permanent ? null : nextAttemptAt,
            };
            // Select keeps the original order, so the updated sale keeps its place in the queue.
            Write(rows.Select(row => row.Key == key ? next : row).ToList());
            return next;
        }
    }

    /// <summary>Record the server's answer for a queued sale, clearing any error and backoff, so
    /// the record is kept for the operator to look up by its receipt.</summary>
    public PendingSale? MarkReplayed(string key, PurchaseResult result)
    {
        lock (_gate)
        {
            var rows = Read();
            var found = rows.FirstOrDefault(row => row.Key == key);
            if (found is null) return null;
            // Attempts is left as it was, so the record still shows how many tries the sale took.
            var next = found with { ServerResult = result, PermanentlyFailed = false, LastError = null, NextAttemptAt = null };
            Write(rows.Select(row => row.Key == key ? next : row).ToList());
            return next;
        }
    }

    private List<PendingSale> Read()
    {
        // A missing file is an empty queue rather than an error.
        if (!File.Exists(_path)) return new List<PendingSale>();
        string raw = File.ReadAllText(_path);
        if (string.IsNullOrWhiteSpace(raw)) return new List<PendingSale>();
        // The JSON literal null deserializes to null, and the fallback turns that into an empty
        // list.
        try { return JsonSerializer.Deserialize<List<PendingSale>>(raw) ?? new List<PendingSale>(); }
        catch (JsonException)
        {
            // Set the damaged file aside rather than deleting it, so sales that were taken
            // offline can still be recovered by hand.
            QuarantineCorrupt();
            return new List<PendingSale>();
        }
    }

    /// <summary>True for the storage failures <see cref="Read"/> can meet mid-flight — a file
    /// half written by another process, or one locked by antivirus — so the public surface
    /// degrades to empty instead of surfacing a crash to the cashier.</summary>
    private static bool IsStorageError(Exception error) =>
        error is IOException or UnauthorizedAccessException or JsonException;

    private void QuarantineCorrupt()
    {
        // The UTC stamp is accurate to the second. A second quarantine of the same path within
        // that second meets an existing target, and the catch below leaves the file in place.
        string stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        string target = Path.Combine(Path.GetDirectoryName(_path) ?? string.Empty, $"{Path.GetFileName(_path)}.corrupt-{stamp}");
        try { File.Move(_path, target); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { /* left in place; next write replaces it */ }
    }

    private void Write(List<PendingSale> rows)
    {
        string? dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Write to a sibling temp file and move it into place, so a crash or power cut
        // mid-write cannot leave a half-written, unreadable queue file.
        string data = JsonSerializer.Serialize(rows);
        string tmp = _path + ".tmp";
        File.WriteAllText(tmp, data);
        // Overwriting replaces the previous queue file in a single move.
        File.Move(tmp, _path, overwrite: true);
    }
}
