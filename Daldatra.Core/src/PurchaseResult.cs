/*
 * Records what one sale produced: the ticket transaction and codes, an optional parking
 * transaction, and amounts that may each be null.
 */
namespace Daldatra.Core;

/// <summary>
/// What the server sells. The ticket side always goes; the vehicle side only when this sale
/// asked for parking *and* the venue has the module on. Codes instead of amounts when it didn't,
/// so the dialog has something to say.
/// </summary>
public sealed record PurchaseResult(
    string TicketTransactionId,
    IReadOnlyList<string> TicketCodes,
    string? ParkingTransactionId,
    decimal? UnitPrice,
    decimal? TicketTotal,
    decimal? ParkingAmount,
    decimal? TotalAmount,
    decimal? TicketGross = null,
    decimal? TicketDiscount = null,
    int? FreeTickets = null,
    decimal? ParkingDiscount = null,
    string? PromotionName = null,
    string? ParkingPromotionName = null)
{
    /// <summary>
    /// TicketCode and ParkingCode sit outside the positional list, so they are set with an object
    /// initializer and take no part in deconstruction.
    /// </summary>
    public string TicketCode { get; init; }
    public string? ParkingCode { get; init; }

    /// <summary>
    /// True when every amount a receipt is composed from came back: unit price, ticket total,
    /// parking amount and total.
    /// </summary>
    public bool HasMoney =>
        UnitPrice.HasValue && TicketTotal.HasValue && ParkingAmount.HasValue && TotalAmount.HasValue;
}
