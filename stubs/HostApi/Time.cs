// Stand-in for the host's API: settings with the day-start shift, and the day and time helpers.
// Day numbers are consecutive integers, one per calendar day (DateOnly.DayNumber).
using System;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public class GlobalAppSettings
    {
        public TimeSpan DayStartTimeSpan { get; set; }

        public GlobalAppSettings GetSnapshot(object owner = null, bool refresh = false) => new GlobalAppSettings { DayStartTimeSpan = DayStartTimeSpan };
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    using Finkit.ManicTime.Shared.AppSettings;

    public readonly struct DayStartShift
    {
        private readonly TimeSpan shift;

        public DayStartShift(TimeSpan shift) => this.shift = shift;

        public static implicit operator TimeSpan(DayStartShift dayStartShift) => dayStartShift.shift;
    }

    public static class DayStartShiftAppSettingsExtensions
    {
        public static DayStartShift GetDayStartShift(this GlobalAppSettings settings) => new DayStartShift(settings.DayStartTimeSpan);

        /// <summary>The moment the shifted day that holds dateTime starts.</summary>
        public static DateTime AsStartDate(this DateTime dateTime, TimeSpan dayStartShift) => (dateTime - dayStartShift).Date + dayStartShift;

        public static DateTime GetShiftedTime(this DateTime dateTime, TimeSpan dayStartShift) => dateTime + dayStartShift;
    }

    public static class DateTimeHelper
    {
        public static DateTime FromUnshiftedDateTime(DateTime dateTime) => dateTime;
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    public static class TimeExtensions
    {
        public static DateTime AddShift(this TimeSpan dayStartShift, int day) =>
            DateOnly.FromDayNumber(day).ToDateTime(TimeOnly.MinValue) + dayStartShift;

        public static DateTime ToUTCDate(this DateTime dateTime) => DateTime.SpecifyKind(dateTime.Date, DateTimeKind.Utc);
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }

    public static class ClockExtensions
    {
        public static DateTime ToClockLocalTime(this DateTime dateTime) =>
            dateTime.Kind == DateTimeKind.Utc ? dateTime.ToLocalTime() : dateTime;
    }
}

namespace Finkit.ManicTime.Common
{
    using Finkit.ManicTime.Shared.Time;

    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(this int day, TimeSpan dayStartShift) => dayStartShift.AddShift(day);

        public static DateTime AsEndDateTime(this int day, TimeSpan dayStartShift) => dayStartShift.AddShift(day + 1);
    }
}
