namespace Daldatra.Core;

/// <summary>
/// The whole outcome of a sale: the sale result and the receipt to print.
/// </summary>
public sealed record CompletedSale(PurchaseResult Result, PreparedReceipt Receipt);
