using System;
using System.Collections.Generic;

namespace Daldatra.Core;

/// <summary>
/// The fixed data of a receipt for a sale whose time is already set.
/// </summary>
public sealed record PreparedReceipt(
    string TransactionCode,
    DateTimeOffset SoldAt,
    int Quantity,
    decimal UnitPrice,
    decimal TicketTotal,
    decimal ParkingAmount,
    decimal TotalAmount,
    string PaymentMethod,
    string ParkingLabel,
    string PlateNumber,
    string CustomerName,
    IReadOnlyList<string> TicketCodes,
    decimal TicketDiscount,
    int FreeTickets,
    decimal ParkingDiscount,
    string PromotionName,
    string ParkingPromotionName,
    decimal PaidAmount = 0m,
    decimal ChangeAmount = 0m,
    string ParkingCode = null);
