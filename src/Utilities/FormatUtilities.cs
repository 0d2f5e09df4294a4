namespace PriveRex.Utilities;

public static class FormatUtilities
{
    /// <summary>
    /// For example 512 gives "512 B", 1536 gives "1.5 KB" and 3145728 gives "3.0 MB".
    /// </summary>
    public static string FormatDocumentSize(int bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        return bytes < 1024 * 1024 ? $"{bytes / 1024.0:0.0} KB" : $"{bytes / (1024.0 * 1024.0):0.0} MB";
    }
}

public static class TimeSpanExtensions
{
    /// <summary>
    /// For example 1 hour, 2 minutes and 3 seconds gives "1h 2m 3s"; days are shown only when there are some.
    /// </summary>
    public static string LongTimeString(this TimeSpan timeSpan)
    {
        var text = $"{timeSpan.Hours}h {timeSpan.Minutes}m {timeSpan.Seconds}s";
        return timeSpan.Days > 0 ? $"{timeSpan.Days}d {text}" : text;
    }
}
