namespace Daldatra.Core;

/// <summary>
/// La sortie complète d'une vente : le résultat métier et le reçu d'impression.
/// </summary>
public sealed record CompletedSale(PurchaseResult Result, PreparedReceipt Receipt);
