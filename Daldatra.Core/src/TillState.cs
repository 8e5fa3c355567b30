/*
 * Holds this device's shift and drawer snapshot in immutable records and derives the action rules
 * from it. Each With* method returns a copy made with `with`, so callers must keep the returned
 * state. TillActions reads only the derived flags IsCheckedIn, IsTodayClosed, IsDrawerOpen and
 * IsDrawerRejected. Each action checks its rules in a fixed order, and the first rule that fails
 * supplies the denial reason.
 */
namespace Daldatra.Core;

/// <summary>Where the till's data stands: nothing yet, a call in flight, loaded, or failed.</summary>
public enum DataLoadState
{
    Empty,
    Loading,
    Ready,
    Error,
}

/// <summary>Whether an action makes sense in this till's current state, and why not.</summary>
public sealed record ActionAvailability(bool Allowed, string Reason)
{
    /// <summary>
    /// An allowed result carries an empty reason, so callers should test Allowed rather than the
    /// reason text.
    /// </summary>
    public static ActionAvailability Allow() => new(true, string.Empty);
    public static ActionAvailability Deny(string reason) => new(false, reason);
}

/// <summary>
/// The shift and cash drawer state on this device. Immutable; every transition
/// produces a new copy.
/// </summary>
public sealed record TillState(
    DataLoadState LoadState,
    AttendanceRecord? ActiveShift,
    AttendanceRecord? LastShift,
    DrawerRecord? Drawer,
    string? ErrorMessage,
    DrawerRecord? RejectedDrawer = null,
    string? RejectedDrawerDate = null)  // Business date of the rejected drawer's shift (yyyy-MM-dd)
{
    /// <summary>
    /// Shared single instances; transitions always copy, so no caller can change them for another.
    /// </summary>
    public static TillState Empty { get; } = new(DataLoadState.Empty, null, null, null, null, null, null);
    public static TillState Loading { get; } = new(DataLoadState.Loading, null, null, null, null, null, null);

    /// <summary>
    /// Both conditions are needed: an ActiveShift without CheckInAt counts as not checked in, and
    /// every drawer and sell rule builds on this flag.
    /// </summary>
    public bool IsCheckedIn => ActiveShift?.CheckInAt != null && ActiveShift.CheckOutAt == null;

    /// <summary>
    /// The last shift on this device was closed today, so checking in again is not allowed
    /// from the cashier's button.
    /// </summary>
    public bool IsTodayClosed =>
        LastShift?.CheckOutAt is { } closedAt && WibTime.Date(closedAt) == WibTime.Date(DateTimeOffset.UtcNow);

    /// <summary>
    /// The drawer is open (not yet closed). Selling must stay off while this is false.
    /// Closing the drawer does not lock the shift: the cashier can still end the shift
    /// after the drawer is closed.
    /// </summary>
    public bool IsDrawerOpen =>
        IsCheckedIn && Drawer is { OpenedAt: not null, ClosedAt: null };

    /// <summary>
    /// The drawer was closed, but the admin returned it for a recount (<c>pending_audit</c>).
    /// Detected from structured fields, not from translated text; the one rule every screen
    /// uses.
    /// </summary>
    public bool IsDrawerRejected =>
        Drawer is { ClosedAt: not null, RejectedAt: not null }
        && Drawer.Status == "pending_audit";

    public string EmptyMessage =>
        "Belum ada shift aktif di perangkat ini. Lakukan check-in untuk memulai.";

    /// <summary>
    /// Only the load state and message change; the shift and drawer data stay, so the action rules
    /// still work on the last known values.
    /// </summary>
    public TillState WithError(string message) =>
        this with { LoadState = DataLoadState.Error, ErrorMessage = message };

    public TillState WithCheckIn(AttendanceRecord attendance)
    {
        // A check-in that already has a checkout time must not be treated as an active
        // cashier shift. The invariant is kept here in Core, so every UI and test path uses
        // the same rule.
        if (attendance.CheckOutAt == null)
        {
            // LastShift is also set to the open attendance, so IsTodayClosed stays false for as
            // long as this shift runs.
            return this with { LoadState = DataLoadState.Ready, ActiveShift = attendance, LastShift = attendance, ErrorMessage = null };
        }

        // An attendance that already has a checkout is routed here, becomes LastShift, and can
        // make IsTodayClosed true, which then denies CheckIn for the rest of that day.
        return WithCheckOut(attendance);
    }

    /// <summary>
    /// Drawer is kept; IsDrawerOpen turns false anyway because it requires IsCheckedIn.
    /// </summary>
    public TillState WithCheckOut(AttendanceRecord attendance) =>
        this with { LoadState = DataLoadState.Ready, ActiveShift = null, LastShift = attendance, ErrorMessage = null };

    public TillState WithDrawer(DrawerRecord drawer) =>
        this with { LoadState = DataLoadState.Ready, Drawer = drawer, ErrorMessage = null };

    /// <summary>
    /// Kept apart from Drawer and leaves LoadState alone, so IsDrawerRejected and CloseDrawer never
    /// read this value.
    /// </summary>
    public TillState WithRejectedDrawer(DrawerRecord drawer, string shiftDate) =>
        this with { RejectedDrawer = drawer, RejectedDrawerDate = shiftDate };
}

public static class TillActions
{
    public static ActionAvailability CheckIn(TillState state)
    {
        if (state.IsCheckedIn)
        {
            return ActionAvailability.Deny("Shift sudah aktif. Akhiri shift sebelum check-in lagi.");
        }

        // Checked after IsCheckedIn, so a running shift reports its own reason first.
        if (state.IsTodayClosed)
        {
            return ActionAvailability.Deny("Shift hari ini sudah ditutup. Tidak bisa check-in lagi hari ini.");
        }

        return ActionAvailability.Allow();
    }

    public static ActionAvailability Sell(TillState state)
    {
        if (!state.IsCheckedIn)
        {
            return ActionAvailability.Deny("Lakukan check-in sebelum menjual tiket.");
        }

        if (!state.IsDrawerOpen)
        {
            return ActionAvailability.Deny("Buka laci kas sebelum menjual tiket.");
        }

        return ActionAvailability.Allow();
    }

    public static ActionAvailability OpenDrawer(TillState state)
    {
        if (!state.IsCheckedIn)
        {
            return ActionAvailability.Deny("Lakukan check-in sebelum membuka laci kas.");
        }

        // Tested before the ClosedAt rule below, so an open drawer always gets this reason.
        if (state.IsDrawerOpen)
        {
            return ActionAvailability.Deny("Laci kas sudah terbuka.");
        }

        // A drawer that has been closed is not opened again.
        if (state.Drawer?.ClosedAt != null)
        {
            // WithCheckIn does not clear Drawer, so a closed drawer still held in state keeps
            // denying here until WithDrawer replaces it.
            return ActionAvailability.Deny("Laci hari ini sudah ditutup dan tidak dapat dibuka lagi. Akhiri shift atau hubungi admin.");
        }

        return ActionAvailability.Allow();
    }

    public static ActionAvailability CloseDrawer(TillState state)
    {
        // A drawer the admin returned for revision may be submitted again without an
        // active shift; the rule stays in Core, so there are not two sources of truth.
        if (state.IsDrawerRejected)
        {
            // Tested before any shift check, so a drawer returned as pending_audit can be
            // resubmitted even after checkout.
            return ActionAvailability.Allow();
        }

        if (!state.IsCheckedIn)
        {
            return ActionAvailability.Deny("Lakukan check-in sebelum menutup laci kas.");
        }

        if (!state.IsDrawerOpen)
        {
            return ActionAvailability.Deny("Buka laci kas sebelum menutupnya.");
        }

        return ActionAvailability.Allow();
    }

    public static ActionAvailability CheckOut(TillState state)
    {
        if (!state.IsCheckedIn)
        {
            return ActionAvailability.Deny("Belum ada shift aktif. Lakukan check-in terlebih dahulu.");
        }

        if (state.IsDrawerOpen)
        {
            // Only an open drawer blocks checkout; with Drawer null (never opened) or already
            // closed, checkout is allowed.
            return ActionAvailability.Deny("Tutup laci kas sebelum mengakhiri shift.");
        }

        return ActionAvailability.Allow();
    }
}
