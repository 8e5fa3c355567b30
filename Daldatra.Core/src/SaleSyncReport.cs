using System.Collections.Generic;

namespace Daldatra.Core;

/// <summary>
/// The result of one sync pass over the pending sales.
/// </summary>
public sealed record SaleSyncReport(int Synced, int Failed, int Remaining, IReadOnlyList<PurchaseResult> Results)
{
    /// <summary>
    /// Sales still waiting after the pass; <see cref="Remaining"/> by default.
    /// </summary>
    public int Waiting { get; init; } = Remaining;

    /// <summary>
    /// Sales the server refused.
    /// </summary>
    public int Refused { get; init; }

    /// <summary>
    /// Sales the server recorded, each paired with its pending record; empty by default.
    /// </summary>
    public IReadOnlyList<SaleSyncSuccess> Successes { get; init; } = System.Array.Empty<SaleSyncSuccess>();
}
