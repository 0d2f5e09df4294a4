/*
 * Cheap format checks on strings: JSON and XML are checked by a full parse, Base64 only by its
 * shape.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;

namespace PriveRex.Utilities;
public static class StringExtensions
{
    public static bool IsValidJson(this string data)
    {
        if (string.IsNullOrWhiteSpace(data))
        {
            return false;
        }

        try
        {
            // Parsing alone is the test; the document is disposed at once and any parse error
            // gives false.
            using var json = JsonDocument.Parse(data);
            return true;
        }
        catch (Exception e)
        {
            return false;
        }
    }

    /// <summary>
    /// Checks if the string is a valid XML document.
    /// </summary>
    public static bool IsValidXml(this string data)
    {
        if (string.IsNullOrWhiteSpace(data))
        {
            return false;
        }

        try
        {
            var reader = new StringReader(data);
            // Document level needs one root element; DTDs are skipped instead of raising an error.
            var settings = new XmlReaderSettings
            {
                ConformanceLevel = ConformanceLevel.Document,
                DtdProcessing = DtdProcessing.Ignore
            };

            using var xmlReader = XmlReader.Create(reader, settings);
            // Errors appear only when the reader reaches them, so the whole input is read.
            while (xmlReader.Read()) { /* forces full parse */ }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks if the string looks like Base64.
    /// </summary>
    public static bool LooksLikeBase64(this string data)
    {
        // Nothing is decoded, so text such as "abcd" also passes; whitespace inside the string
        // fails the pattern.
        if (string.IsNullOrWhiteSpace(data) || data.Length % 4 != 0)
            return false;

        return Regex.IsMatch(data, @"^[A-Za-z0-9+/]*={0,2}$");
    }
}
