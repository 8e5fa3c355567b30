using System.Collections.Generic;

namespace Daldatra.Core;

/// <summary>
/// Résultat d'un lot de synchronisation de ventes en attente.
/// </summary>
public sealed record SaleSyncReport(int Synced, int Failed, int Remaining, IReadOnlyList<PurchaseResult> Results)
{
    /// <summary>
    /// Ventes encore en attente après la tentative ; vaut <see cref="Remaining"/> par défaut.
    /// </summary>
    public int Waiting { get; init; } = Remaining;

    /// <summary>
    /// Ventes que le service a refusées.
    /// </summary>
    public int Refused { get; init; }

    /// <summary>
    /// Ventes retrouvées côté service, chacune associée à son dossier en attente ; la liste est vide par défaut.
    /// </summary>
    public IReadOnlyList<SaleSyncSuccess> Successes { get; init; } = System.Array.Empty<SaleSyncSuccess>();
}
