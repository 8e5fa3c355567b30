/*
 * Records for one cashier shift's report, where sales carry separate ticket and parking figures
 * alongside the cash, non-cash and overall income.
 */
namespace Daldatra.Core;

public sealed record MyShiftSales(
    int TicketTransactions,
    int TicketsSold,
    decimal TicketIncome,
    int ParkingTransactions,
    decimal ParkingIncome,
    decimal CashIncome,
    decimal NonCashIncome,
    decimal TotalIncome)
{
    /// <summary>
    /// Counts ticket and parking transactions together, so a shift with 4 ticket and 2 parking
    /// transactions reports 6.
    /// </summary>
    public int Transactions => TicketTransactions + ParkingTransactions;
}

public sealed record MyShiftSummary(
    string? AttendanceId,
    string? ShiftDate,
    DateTimeOffset? CheckInAt,
    DateTimeOffset? CheckOutAt,
    string? Location,
    MyShiftDrawer Drawer,
    MyShiftSales Sales,
    MyShiftRejectedDrawer? RejectedDrawer = null)
{
    /// <summary>
    /// A shift with no data, with zeroed sales and no attendance. Drawer is null despite its
    /// non-nullable type, so callers must check it before use.
    /// </summary>
    public static MyShiftSummary Empty { get; } = new(
        AttendanceId: null,
        ShiftDate: null,
        CheckInAt: null,
        CheckOutAt: null,
        Location: null,
        Drawer: null!,
        Sales: new MyShiftSales(0, 0, 0, 0, 0, 0, 0, 0));
}
