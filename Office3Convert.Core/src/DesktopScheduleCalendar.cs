/*
 * Computes the next run of a recurring conversion schedule by walking forward one local calendar
 * day at a time in the recurrence's time zone. Each candidate reuses the wall-clock time of the
 * first due instant, and weekly recurrences also reuse its weekday.
 */
using System;
using System.IO;
using System.Linq;

namespace Office3Convert.Core;

/// <summary>Pure recurring date arithmetic for desktop conversion schedules.</summary>
public static partial class DesktopScheduleCalendar
{
    /// <summary>Return the next due instant in the recurrence's local timezone.</summary>
    public static DateTimeOffset Next(DesktopScheduleDefinition definition, DateTimeOffset after)
    {
        Validate(definition);

        // Only recurring definitions have a next run; a definition without a recurrence throws
        // here.
        var recurrence = definition.Recurrence ?? throw new ArgumentException(UiText.T("此计划不是周期计划。"));
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(recurrence.TimeZoneId);
        var localDue = TimeZoneInfo.ConvertTime(definition.DueAt, timeZone);
        // Searching starts from the later of `after` and DueAt, truncated to a local date, so the
        // due time on that same day is still tried.
        var startAfter = after < definition.DueAt ? definition.DueAt : after;
        var localStart = TimeZoneInfo.ConvertTime(startAfter, timeZone).Date;

        // A 370-day probe covers more than one full year.
        for (var offset = 0; offset < 370; offset++)
        {
            var day = localStart.AddDays(offset);
            // Weekly recurrences keep only days matching the first due instant's weekday; any
            // other frequency value accepts every day.
            if (recurrence.Frequency == "Weekly" && day.DayOfWeek != localDue.DayOfWeek)
            {
                continue;
            }

            var localInstant = DateTime.SpecifyKind(day.Add(localDue.TimeOfDay), DateTimeKind.Unspecified);
            // A wall-clock time skipped by a daylight-saving jump does not exist, so that day is
            // passed over rather than shifted.
            if (timeZone.IsInvalidTime(localInstant))
            {
                continue;
            }

            // In a repeated hour the larger offset gives the earlier UTC instant, so the first
            // pass is used.
            var offsetAtInstant = timeZone.IsAmbiguousTime(localInstant)
                ? timeZone.GetAmbiguousTimeOffsets(localInstant).Max()
                : timeZone.GetUtcOffset(localInstant);
            var candidate = new DateTimeOffset(localInstant, offsetAtInstant);
            // The strict comparison means a run due exactly at `after` is not returned again:
            // weekly, due Monday 09:00, with after = that Monday 09:00, yields the following
            // Monday.
            if (candidate > after && candidate >= definition.DueAt)
            {
                return candidate;
            }
        }

        throw new InvalidDataException(UiText.T("未找到预算范围内的下次执行时刻。"));
    }
}
