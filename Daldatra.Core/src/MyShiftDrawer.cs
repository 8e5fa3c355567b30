/*
 * Describes the caller's shift drawer and pairs a rejected drawer with its attendance and shift
 * date. Trailing members default to null, so constructors may omit closing figures, differences,
 * rejection details and Id.
 */
namespace Daldatra.Core;

/// <summary>
/// The caller's shift drawer. <c>Status</c> is the drawer status, distinct
/// from the shift's <c>VerificationState</c>. The expected amounts may be null.
/// </summary>
public sealed record MyShiftDrawer(
    DateTimeOffset? OpenedAt,
    DateTimeOffset? ClosedAt,
    string Status,
    decimal OpeningAmount,
    decimal CashCollected,
    string VerificationState,
    decimal? ExpectedCash,
    decimal? ExpectedNonCash,
    decimal? ClosingAmount = null,
    decimal? PhysicalCount = null,
    decimal? CashDifference = null,
    decimal? NonCashDifference = null,
    DateTimeOffset? RejectedAt = null,
    string? RejectionReason = null,
    string? Id = null );

/// <summary>
/// ShiftDate stays a string, and no date parsing happens here.
/// </summary>
public sealed record MyShiftRejectedDrawer(string AttendanceId, string ShiftDate, MyShiftDrawer Drawer);
