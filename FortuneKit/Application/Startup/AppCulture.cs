/*
 * Makes the process culture use the Gregorian calendar at startup, and leaves a culture already on
 * GregorianCalendar alone. Otherwise it takes a writable clone with the Gregorian calendar from
 * its optional calendars, or the invariant culture when the culture has none. The result becomes
 * both the current culture and the default for new threads.
 */
using System.Globalization;

namespace FortuneKit.Application.Startup;

/// <summary>和暦の設定でも日付を西暦で扱うための起動時処理。</summary>
public static class AppCulture
{
    public static void EnsureGregorianCalendar()
    {
        var culture = CultureInfo.CurrentCulture;
        if (culture.DateTimeFormat.Calendar is GregorianCalendar)
        {
            return;
        }
        // Clone gives a writable copy; the current culture itself may be read-only and throw when
        // Calendar is set.
        var fixedCulture = (CultureInfo)culture.Clone();
        var gregorian = fixedCulture.OptionalCalendars.OfType<GregorianCalendar>().FirstOrDefault();
        if (gregorian is null)
        {
            fixedCulture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        }
        else
        {
            fixedCulture.DateTimeFormat.Calendar = gregorian;
        }
        CultureInfo.CurrentCulture = fixedCulture;
        CultureInfo.DefaultThreadCurrentCulture = fixedCulture;
    }
}
