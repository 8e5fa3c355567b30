/*
 * Replays sales stored while offline, sending each one with its stored key as the idempotency key.
 * After each send the sale is removed, marked replayed, or given a recorded attempt and a
 * next-attempt time. An ambiguous failure stops the whole drain so later sales wait behind it,
 * while a settled refusal marks that one sale and moves on. An optional callback must confirm each
 * success before its row is dropped, and an in-flight flag allows only one drain per instance at a
 * time.
 */
using System.Net;

namespace Daldatra.Core;

/// <summary>
/// Drains sales that could not reach the server while the device was offline, in
/// the order they were rung: the oldest sale is the one whose tap has already
/// happened.
/// </summary>
/// <remarks>
/// Retry is honest about the server's finality: a sale it has reported is never
/// sent again. A 408, 429 or 5xx answer is ambiguous — the work may have been
/// committed before the connection was lost — so those are retried after a
/// backoff, on the same key, and converge to one row. Nothing that could send the
/// same money twice is re-sent as if it had never been sent.
/// </remarks>
public sealed class SaleSyncService
{
    /// <summary>Backoff after each ambiguous failure, capped at the last entry.</summary>
    private static readonly TimeSpan[] RetryBackoff =
    {
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromMinutes(30)
    };

    private readonly DaldatraApiClient _client;
    /// <summary>
    /// May be null; each SyncAsync call then resolves a store from the venue code it is given.
    /// </summary>
    private readonly PendingSaleStore _store;

    // Concurrent drains double-post: each reads the queue, retains a sale the
    // other just removed, and sends it again, spending two numbers for one tap.
    private int _inFlight;

    /// <summary>
    /// Indexes by the attempts made before this failure: 0 gives 30 seconds, 2 gives 5 minutes, and
    /// 4 or more all give 30 minutes.
    /// </summary>
    private static TimeSpan BackoffAfter(int attempts)
        => RetryBackoff[Math.Min(attempts, RetryBackoff.Length - 1)];

    /// <summary>
    /// True when a failure is an ambiguous answer the same key may still resolve,
    /// as distinct from one the server has given a settled reason to refuse.
    /// </summary>
    private static bool IsRetryable(DaldatraApiException error)
        => error.IsUnauthorized || error.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests;

    public SaleSyncService(DaldatraApiClient client, PendingSaleStore store = null)
    {
        _client = client;
        _store = store;
    }

    public async Task<SaleSyncReport> SyncAsync(string personalAccessToken, string venueCode,
        CancellationToken cancellationToken = default,
        Func<SaleSyncSuccess, Task<bool>> onReplayed = null)
    {
        var store = _store ?? PendingSaleStore.ForVenue(venueCode);

        // Atomically swaps 0 to 1; any other previous value means a drain is already running, so
        // this call sends nothing and only reports the queue.
        if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0)
        {
            var queued = store.Load();
            var refused = queued.Count(row => row.PermanentlyFailed);
            return new SaleSyncReport(0, 0, queued.Count, Array.Empty<PurchaseResult>())
                { Waiting = queued.Count - refused, Refused = refused };
        }

        try
        {
            var results = new List<PurchaseResult>();
            var successes = new List<SaleSyncSuccess>();
            var failed = 0;

            // Oldest first: a later number never precedes an earlier one.
            var now = DateTimeOffset.UtcNow;

            // The single timestamp taken above dates every backoff in this run from when the drain
            // began, not from when the sale failed.
            foreach (PendingSale sale in store.Load())
            {
                // Refused rows are never sent again, but they stay stored and count as failed on
                // every run.
                if (sale.PermanentlyFailed)
                {
                    failed++;
                    continue;
                }

                // Recorded by the server already, but its tickets could not be printed
                // then. Sending it again would ask for that same sale a second time:
                // print the stored result instead.
                if (sale.ServerResult is not null && onReplayed is not null)
                {
                    try
                    {
                        // Replays reuse the stored server result, skip the NextAttemptAt check,
                        // and are not added to results or successes; with no callback, such a sale
                        // goes to the send path instead.
                        var printed = await onReplayed(new SaleSyncSuccess(sale, sale.ServerResult));
                        if (printed) store.Remove(sale.Key);
                    }
                    catch (Exception error)
                    {
                        // A throwing callback schedules a backoff without marking the row
                        // permanent, and the break leaves every later sale for the next run.
                        store.MarkAttempt(sale.Key, error.Message, false, now + BackoffAfter(sale.Attempts));
                        failed++;
                        // The network is down, not this one sale: waiting costs nothing.
                        break;
                    }
                    continue;
                }

                // Back off. Sending this sale now would only meet the answer this
                // device was already given: a 429 asked for time, and hammering the
                // same key in that time buys refusals.
                if (sale.NextAttemptAt is { } resumeAt && resumeAt > now)
                    continue;

                try
                {
                    var result = await _client.PurchaseAsync(personalAccessToken, new PurchaseRequest
                    {
                        PaymentMethod = sale.PaymentMethod,
                        Quantity = sale.Quantity,
                        VehicleTypeId = sale.VehicleTypeId,
                        PlateNumber = sale.PlateNumber,
                        CustomerName = sale.CustomerName,
                        IdempotencyKey = sale.Key,
                    }, cancellationToken);

                    var success = new SaleSyncSuccess(sale, result);

                    if (onReplayed is null)
                    {
                        store.Remove(sale.Key);
                    }
                    else
                    {
                        // Kept, marked replayed, if its tickets cannot be printed:
                        // removing it here would lose that sale's tickets for good.
                        var printed = await onReplayed(success);
                        // When printing is declined, the result is stored so the next run takes
                        // the replay branch, and continue keeps this sale out of this run's
                        // results.
                        if (printed) store.Remove(sale.Key);
                        else { store.MarkReplayed(sale.Key, result); continue; }
                    }

                    results.Add(result);
                    successes.Add(success);
                }
                catch (DaldatraApiException error)
                {
                    // A rejection with a status is the server committing to an
                    // answer; 408/429/5xx and a transport failure are not. They
                    // back off and keep trying, because the same key turns the
                    // retry into one row if the server settled while the
                    // connection was lost — and 429 is the server saying so.
                    var retryable = error.IsNetworkFailure || error.StatusCode is null || error.StatusCode >= HttpStatusCode.InternalServerError || IsRetryable(error);

                    // A 400 that is not unauthorized is none of network, null, 5xx, 408 or 429, so
                    // it is marked permanent with no next attempt; a 503 gets the backoff for its
                    // attempt count.
                    store.MarkAttempt(sale.Key, error.UserMessage, !retryable,
                        retryable ? now + BackoffAfter(sale.Attempts) : null);
                    failed++;

                    // A permanent refusal does not stop the loop, so the next sale is still tried.
                    if (retryable)
                        break;
                }
                catch (Exception error) when (error is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    // No status on this path is a transport failure, and retrying
                    // the same key stays safe whatever it was. The caller's own
                    // cancellation is no failure: it propagates and records nothing.
                    store.MarkAttempt(sale.Key, error.Message, false,
                        now + BackoffAfter(sale.Attempts));
                    failed++;
                    break;
                }
            }

            // Reloaded so the counts include the removals and marks made during this run.
            var remaining = store.Load();
            var refused = remaining.Count(row => row.PermanentlyFailed);
            // Failed also counts the refused rows skipped this run, so a refused row adds to both
            // Failed and Refused.
            return new SaleSyncReport(results.Count, failed, remaining.Count, results)
            {
                Successes = successes,
                Waiting = remaining.Count - refused,
                Refused = refused,
            };
        }
        finally
        {
            // Cleared in finally so a throw mid-drain does not leave later calls stuck on the
            // report-only path.
            Interlocked.Exchange(ref _inFlight, 0);
        }
    }
}
