/*
 * Turns a sale result confirmed by the service into a CompletedSale whose PreparedReceipt fixes
 * the amounts, codes, discounts and cash change. A sale without money comes back with a null
 * receipt. Otherwise the total sets both the paid amount and the change, and missing discounts or
 * free tickets become zero.
 */
using System;

namespace Daldatra.Core;

/// <summary>
/// Prend le résultat d'une vente confirmée par le service et le transforme en données déjà prêtes pour l'imprimante.
/// Aucune vente réelle n'est reconstituée ici ; cette classe ne fait que figer ce qui a déjà été confirmé.
/// </summary>
/// <remarks>
/// L'instant précis de la vente passe par paramètre pour que le reçu reste reproductible et testable sans toucher l'horloge du poste.
/// </remarks>
public static class ReceiptComposer
{
    /// <summary>
    /// Compose le reçu à partir d'un <see cref="PurchaseResult"/> déjà reconnu comme vente.
    /// </summary>
    /// <param name="sale">Résultat métier, doit porter un montant total.</param>
    /// <param name="brandName">Nom de l'établissement imprimé en titre du reçu.</param>
    /// <param name="soldAt">Instant de la vente, conservé tel quel dans les données figées.</param>
    /// <param name="paymentMethod">Mode d'encaissement libellé tel que saisi au guichet.</param>
    /// <param name="parkingLabel">Formule de parking si elle a été vendue, ou null sinon.</param>
    /// <param name="plateNumber">Plaque du véhicule si elle a été saisie, ou null sinon.</param>
    /// <param name="customerName">Nom du titulaire du carnet s'il a été saisi, ou null sinon.</param>
    /// <param name="cashReceived">
    /// Montant remis en espèces, utilisé pour calculer la monnaie rendue sur reçu.
    /// Ignoré si l'encaissement n'est pas en espèces, s'il est absent ou s'il ne dépasse pas le total.
    /// </param>
    public static CompletedSale Compose(PurchaseResult sale, string brandName, DateTimeOffset soldAt, string paymentMethod, string? parkingLabel, string? plateNumber, string? customerName, decimal? cashReceived = null)
    {
        // When HasMoney is false, nothing below runs, so callers must check Receipt for null
        // before printing.
        if (!sale.HasMoney)
        {
            return new CompletedSale(sale, null!);
        }

        // The null-forgiving mark does no check, so if TotalAmount is null here, reading Value
        // throws InvalidOperationException.
        var total = sale.TotalAmount!.Value;
        // The received amount is cashReceived only for a cash payment, matched in any letter case,
        // that exceeds the total; otherwise it equals the total and the change is zero. For
        // example, a total of 12.50 with 20 in cash gives 20 paid and 7.50 change, while 10 in
        // cash gives 12.50 paid and no change.
        var received = string.Equals(paymentMethod, "cash", StringComparison.OrdinalIgnoreCase) && cashReceived is { } given && given > total
            ? given
            : total;

        // When TicketCode is blank, the transaction code falls back to TicketTransactionId, and
        // the quantity is at least 1 when there are no ticket codes. Null labels still pass
        // through despite the null-forgiving marks.
        var receipt = new PreparedReceipt(
            TransactionCode: string.IsNullOrWhiteSpace(sale.TicketCode) ? sale.TicketTransactionId! : sale.TicketCode!,
            SoldAt: soldAt,
            Quantity: sale.TicketCodes.Count > 0 ? sale.TicketCodes.Count : 1,
            UnitPrice: sale.UnitPrice!.Value,
            TicketTotal: sale.TicketTotal!.Value,
            ParkingAmount: sale.ParkingAmount!.Value,
            TotalAmount: total,
            PaymentMethod: paymentMethod,
            ParkingLabel: parkingLabel!,
            PlateNumber: plateNumber!,
            CustomerName: customerName!,
            TicketCodes: sale.TicketCodes,
            TicketDiscount: sale.TicketDiscount ?? 0m,
            FreeTickets: sale.FreeTickets ?? 0,
            ParkingDiscount: sale.ParkingDiscount ?? 0m,
            PromotionName: sale.PromotionName!,
            ParkingPromotionName: sale.ParkingPromotionName!,
            PaidAmount: received,
            ChangeAmount: received - total,
            ParkingCode: sale.ParkingCode);

        return new CompletedSale(sale, receipt);
    }
}
