/*
 * Accepts an eight-digit yyyyMMdd string as a date only when no non-Gregorian calendar reads the
 * same digits as a later date that is not after today. The calendar cultures are built once, in a
 * static field, with one per calendar type found among the specific cultures.
 */
using System.Globalization;
namespace RealTimeTranslator.Core.Services;

internal static class LogFileDateParser {
  private static readonly CultureInfo[] LegacyCalendarCultures = CreateLegacyCalendarCultures();

  public static bool TryParseUnambiguousDate(string value, DateTime today, out DateTime date) {
    if (!DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture,
          DateTimeStyles.None, out date)) {
      return false;
    }
    foreach (CultureInfo culture in LegacyCalendarCultures) {
      // A reading that falls after the Gregorian date but no later than today makes the value
      // ambiguous, so false is returned.
      if (DateTime.TryParseExact(value, "yyyyMMdd", culture, DateTimeStyles.None, out var legacy)
          && legacy > date && legacy <= today) {
        return false;
      }
    }
    return true;
  }

  private static CultureInfo[] CreateLegacyCalendarCultures() {
    var result = new List<CultureInfo>();
    var calendarTypes = new HashSet<Type>();
    foreach (CultureInfo culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures)) {
      foreach (Calendar calendar in culture.OptionalCalendars) {
        if (calendar is GregorianCalendar || !calendarTypes.Add(calendar.GetType())) {
          continue;
        }
        var clone = (CultureInfo)culture.Clone();
        clone.DateTimeFormat.Calendar = calendar;
        result.Add(CultureInfo.ReadOnly(clone));
      }
    }
    return [.. result];
  }
}
