namespace Daldatra.Core;

/// <summary>
/// A computed checkout price breakdown for tickets and parking.
/// </summary>
public sealed record PurchaseQuote(
    decimal UnitPrice,
    int Quantity,
    int IssuedQuantity,
    decimal TicketGross,
    decimal TicketDiscount,
    decimal TicketTotal,
    decimal ParkingGross,
    decimal ParkingDiscount,
    decimal ParkingAmount,
    decimal TotalAmount,
    int FreeTickets,
    string? PromotionName,
    string? ParkingPromotionName);
