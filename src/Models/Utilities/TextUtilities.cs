namespace PriveRex.Models.Utilities;

public static class TextUtilities
{
    /// <summary>
    /// Shortens text to at most maxLength characters; with addEllipsis the last three become "...".
    /// </summary>
    public static string CutText(this string text, int maxLength, bool addEllipsis = false)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
        {
            return text;
        }

        return addEllipsis && maxLength > 3 ? text[..(maxLength - 3)] + "..." : text[..maxLength];
    }

    /// <summary>
    /// Drops the characters a file name cannot hold.
    /// </summary>
    public static string CleanFileName(this string fileName)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '/', '\\', '|', '?', '*']).ToHashSet();
        return new string(fileName.Where(x => !invalid.Contains(x)).ToArray()).Trim();
    }
}
