namespace Daldatra.Core;

/// <summary>
/// Une vente en attente retrouvée côté service, associée au résultat renvoyé.
/// </summary>
public sealed record SaleSyncSuccess(PendingSale Sale, PurchaseResult Result);
