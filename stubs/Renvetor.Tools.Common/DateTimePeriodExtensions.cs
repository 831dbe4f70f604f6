// Stand-in for the maker's shared library Renvetor.Tools.Common, which is not to be fetched: only
// the members that the widgets call.
using System.Globalization;

namespace Renvetor.Tools.Common.Utils;

public enum DateTimePeriod
{
  Weekly,
}

public static class DateTimePeriodExtensions
{
  /// <summary>
  /// The first moment of the period that holds the date; a week starts on the culture's first day
  /// of week.
  /// </summary>
  public static DateTime GetStartOfPeriod(this DateTime date, DateTimePeriod period, CultureInfo culture) => period switch
  {
    DateTimePeriod.Weekly => date.Date.AddDays(-((7 + date.DayOfWeek - culture.DateTimeFormat.FirstDayOfWeek) % 7)),
    _ => throw new ArgumentOutOfRangeException(nameof(period))
  };

  /// <summary>
  /// The last moment of the period that holds the date.
  /// </summary>
  public static DateTime GetEndOfPeriod(this DateTime date, DateTimePeriod period, CultureInfo culture) => period switch
  {
    DateTimePeriod.Weekly => date.GetStartOfPeriod(period, culture).AddDays(7).AddTicks(-1),
    _ => throw new ArgumentOutOfRangeException(nameof(period))
  };
}
