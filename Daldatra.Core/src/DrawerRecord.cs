/*
 * Immutable snapshot of one cash drawer tied to an attendance shift; TillState reads its OpenedAt,
 * ClosedAt, RejectedAt and Status to tell open, closed and returned drawers apart.
 */
namespace Daldatra.Core;

public sealed record DrawerRecord(
    string Id,
    string AttendanceId,
    decimal OpeningAmount,
    decimal? ClosingAmount,
    decimal? CashCollected,
    decimal? PhysicalCount,
    decimal? ExpectedCash,
    string VerificationState,
    DateTimeOffset? OpenedAt,
    DateTimeOffset? ClosedAt,
    decimal? ExpectedNonCash = null,
    decimal? CashDifference = null,
    decimal? NonCashDifference = null,
    string? Status = null,
    DateTimeOffset? RejectedAt = null,
    string? RejectionReason = null);
