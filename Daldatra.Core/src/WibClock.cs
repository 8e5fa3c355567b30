/*
 * Pins every shown date and clock time to Jakarta time and keeps per-venue till state. WibTime
 * converts any instant into that zone before formatting it, and WibClock supplies the current
 * instant in UTC. TillSession derives today's date from whichever clock it is given and stores one
 * TillState per normalized venue code.
 */
using System;
using System.Globalization;

namespace Daldatra.Core
{
    /// <summary>One definition of Settlement Day for every device, independent of local clock or timezone state.</summary>
    public static class WibTime
    {
        /// <summary>
        /// Resolved once, when WibTime is first used; if the system has no Jakarta zone, a fixed
        /// UTC+7 zone with no daylight saving is built instead.
        /// </summary>
        static readonly TimeZoneInfo Zone = CreateZone();

        public static DateTimeOffset InWib(DateTimeOffset instant) => TimeZoneInfo.ConvertTime(instant, Zone);

        /// <summary>
        /// Conversion happens before formatting, so an instant at 18:30 UTC yields the following
        /// day's date, seven hours ahead.
        /// </summary>
        public static string Date(DateTimeOffset instant) => InWib(instant).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        public static string Clock(DateTimeOffset instant) => InWib(instant).ToString("HH:mm 'WIB'", CultureInfo.InvariantCulture);

        static TimeZoneInfo CreateZone()
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById("Asia/Jakarta");
            }
            catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException)
            {
                return TimeZoneInfo.CreateCustomTimeZone("WIB", TimeSpan.FromHours(7), "WIB", "WIB");
            }
        }
    }

    /// <summary>The current instant, handed to TillSession so a test can pin the business day.</summary>
    public interface IWibClock
    {
        DateTimeOffset Now { get; }
    }

    public sealed class WibClock : IWibClock
    {
        public DateTimeOffset Now => DateTimeOffset.UtcNow;
    }

    public sealed class TillSession
    {
        readonly object _gate = new();
        /// <summary>
        /// Keys compare case-insensitively on top of VenueCode.Normalize, and every read and write
        /// takes _gate, so concurrent callers never see the dictionary mid-update.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, TillState> _states = new(StringComparer.OrdinalIgnoreCase);

        public TillSession(IWibClock clock)
        {
            Clock = clock;
        }

        public IWibClock Clock { get; }
        public string Today => WibTime.Date(Clock.Now);

        public TillState StateFor(string venueCode)
        {
            var key = VenueCode.Normalize(venueCode);
            lock (_gate)
            {
                // A venue that has never been updated, or has been cleared, yields TillState.Empty
                // rather than null.
                return _states.TryGetValue(key, out var state) ? state : TillState.Empty;
            }
        }

        public void Update(string venueCode, TillState state)
        {
            var key = VenueCode.Normalize(venueCode);
            lock (_gate)
            {
                _states[key] = state;
            }
        }

        public void Clear(string venueCode)
        {
            var key = VenueCode.Normalize(venueCode);
            lock (_gate)
            {
                _states.Remove(key);
            }
        }
    }

}
