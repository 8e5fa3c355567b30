/*
 * Defines the JSON shapes for venue locations and a day's attendance, mapping snake_case wire
 * names onto properties through System.Text.Json attributes.
 */
using System.Text.Json.Serialization;

namespace Daldatra.Core;

/// <summary>
/// Only id and name are bound; by System.Text.Json's default, any other fields in the payload are
/// ignored when it is read.
/// </summary>
public sealed record VenueLocationRecord(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name);

// ── attendance ───────────────────────────────────────────────────────────────

/// <summary>Today's record as the bridge reports it.</summary>
public sealed record AttendanceRecord(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("shift_date")] string ShiftDate,
    [property: JsonPropertyName("check_in_at")] DateTimeOffset? CheckInAt,
    [property: JsonPropertyName("check_out_at")] DateTimeOffset? CheckOutAt,
    [property: JsonPropertyName("check_in_location")] string CheckInLocation,
    [property: JsonPropertyName("check_out_location")] string CheckOutLocation);
