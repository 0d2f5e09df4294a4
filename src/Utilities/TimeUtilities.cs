/*
 * Converts a time into a named system time zone, returning null on failure.
 */
namespace PriveRex.Utilities;

public static class TimeUtilities
{
    public static DateTime? ConvertTime(string timeZone, DateTime dateTime)
    {
        try
        {
            var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZone);
            return TimeZoneInfo.ConvertTime(dateTime, timeZoneInfo);
        }
        catch (Exception)
        {
            // An unknown zone id also gives null.
            return null;
        }
    }
}
