/*
 * Turns a sale result confirmed by the service into a CompletedSale whose PreparedReceipt fixes
 * the amounts, codes, discounts and cash change. A sale without money comes back with a null
 * receipt. Otherwise the total sets both the paid amount and the change, and missing discounts or
 * free tickets become zero.
 */
using System;

namespace Daldatra.Core;

/// <summary>
/// Takes the result of a sale the server confirmed and turns it into data ready for the printer.
/// No sale is rebuilt here; this class only fixes what has already been confirmed.
/// </summary>
/// <remarks>
/// The moment of the sale is passed in, so the receipt stays reproducible and testable without the till's clock.
/// </remarks>
public static class ReceiptComposer
{
    /// <summary>
    /// Composes the receipt from a <see cref="PurchaseResult"/> already known to be a sale.
    /// </summary>
    /// <param name="sale">The sale result; it must carry a total amount.</param>
    /// <param name="brandName">The venue name printed as the receipt's title.</param>
    /// <param name="soldAt">The moment of the sale, kept as given in the fixed data.</param>
    /// <param name="paymentMethod">The payment method as entered at the counter.</param>
    /// <param name="parkingLabel">The parking option if one was sold, otherwise null.</param>
    /// <param name="plateNumber">The vehicle plate if one was entered, otherwise null.</param>
    /// <param name="customerName">The customer's name if one was entered, otherwise null.</param>
    /// <param name="cashReceived">
    /// The cash handed over, used to work out the change on the receipt.
    /// Ignored when the payment is not cash, when it is absent or when it does not exceed the total.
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
