namespace Daldatra.Core;

/// <summary>
/// A pending sale the server has recorded, paired with the result it returned.
/// </summary>
public sealed record SaleSyncSuccess(PendingSale Sale, PurchaseResult Result);
