using System.Text.RegularExpressions;

namespace PriveRex.Utilities;

/// <summary>
/// Represents a smart tag in the JSON document, which can be replaced with a generated value.
/// </summary>
/// <example>
/// The format is `&lt;&lt;tag[settings]&gt;&gt;`, where:
/// - tag is the name of the tag (e.g., Guid, IncrementNumber).
/// - settings are the parameters for the tag.
/// 
/// IE: `&lt;&lt;IncrementNumber[10]&gt;&gt;` tag = "IncrementNumber", settings = "10".
/// 
/// </example>
public class SmartTag
{
    /// <summary> The actual tag string (e.g., &lt;&lt;Guid&gt;&gt;) </summary>
    public string Tag { get; set; } = string.Empty;

    /// <summary> The type of smart tag (e.g., Guid, IncrementNumber) </summary>
    public SmartTagType Type { get; set; }

    /// <summary> For IncrementNumber/StartValue </summary>
    public int StartValue { get; set; } = 1;

    /// <summary> For RandomNumber/Length </summary>
    public int Min { get; set; } = 10;

    /// <summary> For RandomNumber/Length </summary>
    public int Max { get; set; } = 10;

    /// <summary> Indicates whether the tag is valid </summary>
    public bool IsValid { get; set; } = true;

    /// <summary> Error message if the tag is invalid </summary>
    public string? Error { get; set; }

    /// <summary> Error message with tag name </summary>
    public string? ErrorWithTagName => Tag.Replace("<", "&lt;").Replace(">", "&gt;") + " - " + Error;

    /// <summary> Generates a value based on the smart tag type </summary>
    public string GetTagValue(int currentIndex)
    {
        // IncrementNumber gives StartValue plus the document index, for example start 10 at index
        // 3 gives 13.
        switch (Type)
        {
            case SmartTagType.Guid:
                return Guid.NewGuid().ToString();
            case SmartTagType.IncrementNumber:
                return (StartValue + currentIndex).ToString();
            case SmartTagType.RandomNumber:
                // Random.Next excludes its upper bound, so [5,10] yields 5 to 9; with min equal to
                // max it always returns min.
                return new Random().Next(Min, Max).ToString();
            case SmartTagType.RandomText:
                return StringUtilities.GetRandomString(Min, Max);
        }

        // Reached for any type not listed above, including a tag that failed parsing and kept the
        // default Type.
        throw new ArgumentOutOfRangeException();
    }

    public SmartTag()
    {
    }
}

public static class SmartTagHelper
{
    public static List<SmartTag> GetSmartTags(string json)
    {
        // The first alternative captures name and settings in groups 1 and 2; the second catches a
        // tag without brackets in group 3. A name never holds '>', so a tag without brackets is not
        // merged with a bracketed tag later on the same line.
        var starTagPattern = @"<<([^>]*?)\[(.*?)\]>>|<<(.*?)>>";

        var regex = new Regex(starTagPattern);
        var matches = regex.Matches(json);

        var tags = new List<SmartTag>();
        foreach (Match match in matches)
        {
            var tag = string.Empty;
            var settings = string.Empty;

            if (match.Groups[3].Success)
            {
                tag = match.Groups[3].Value;
            }
            else
            {
                tag = match.Groups[1].Value;
                settings = match.Groups[2].Value;
            }

            // The tag is added before validation, so invalid tags stay in the list with IsValid
            // false and an Error for display.
            var smartTag = new SmartTag
            {
                Tag = match.Value
            };
            tags.Add(smartTag);

            // Names match the enum without regard to case, so guid and GUID both parse.
            if (!Enum.TryParse(tag, true, out SmartTagType type) || !Enum.IsDefined(type))
            {
                smartTag.IsValid = false;
                smartTag.Error = $"Invalid Tag Name: {tag}";
                continue;
            }
            
            smartTag.Type = type;

            switch (smartTag.Type)
            {
                case SmartTagType.Guid:
                    if (!string.IsNullOrEmpty(settings))
                    {
                        smartTag.IsValid = false;
                        smartTag.Error = $"Invalid Guid, No Settings Are Required: {settings}";
                    }
                    break;

                case SmartTagType.IncrementNumber:
                    // IncrementNumber needs an integer start value; a missing or empty setting
                    // fails here.
                    if (!int.TryParse(settings, out var startValue))
                    {
                        smartTag.IsValid = false;
                        smartTag.Error = $"Invalid Start Value: {settings}";
                        continue;
                    }
                    smartTag.StartValue = startValue;
                    break;

                case SmartTagType.RandomNumber:
                    if (string.IsNullOrEmpty(settings))
                    {
                        smartTag.IsValid = false;
                        smartTag.Error = $"Invalid Random Number Settings, must be [min_value,max_value]: {settings}";
                        continue;
                    }
                    // Settings must be exactly two comma-separated integers; a min equal to max is
                    // accepted.
                    var values = settings.Split(',');
                    if (values.Length != 2)
                    {
                        smartTag.IsValid = false;
                        smartTag.Error = $"Invalid Random Number Settings, must be [min_value,max_value]: {settings}";
                        continue;
                    }
                    if (!int.TryParse(values[0], out var min))
                    {
                        smartTag.IsValid = false;
                        smartTag.Error = $"Invalid Random Number Settings, min must be an integer: {settings}";
                        continue;
                    }
                    if (!int.TryParse(values[1], out var max))
                    {
                        smartTag.IsValid = false;
                        smartTag.Error = $"Invalid Random Number Settings, max must be an integer: {settings}";
                        continue;
                    }
                    if (min > max)
                    {
                        smartTag.IsValid = false;
                        smartTag.Error = $"Invalid Random Number Settings, min must be less than max: {settings}";
                        continue;
                    }
                    smartTag.Min = min;
                    smartTag.Max = max;
                    break;

                case SmartTagType.RandomText:
                    if (string.IsNullOrEmpty(settings))
                    {
                        smartTag.IsValid = false;
                        smartTag.Error = $"Invalid Random Text Settings, must be [min_length,max_length]: {settings}";
                        continue;
                    }
                    var textValues = settings.Split(',');
                    if (textValues.Length != 2)
                    {
                        smartTag.IsValid = false;
                        smartTag.Error = $"Invalid Random Text Settings, must be [min_length,max_length]: {settings}";
                        continue;
                    }
                    if (!int.TryParse(textValues[0], out var minLength))
                    {
                        smartTag.IsValid = false;
                        smartTag.Error = $"Invalid Random Text Settings, min must be an integer: {settings}";
                        continue;
                    }
                    if (!int.TryParse(textValues[1], out var maxLength))
                    {
                        smartTag.IsValid = false;
                        smartTag.Error = $"Invalid Random Text Settings, max must be an integer: {settings}";
                        continue;
                    }
                    if (minLength > maxLength)
                    {
                        smartTag.IsValid = false;
                        smartTag.Error = $"Invalid Random Text Settings, min must be less than max: {settings}";
                        continue;
                    }
                    smartTag.Min = minLength;
                    smartTag.Max = maxLength;
                    break;
            }
        }

        return tags;
    }

    /// <summary>
    /// Populates the JSON document with smart tags by replacing each tag with a generated value.
    /// </summary>
    public static string PopulateSmartTags(string json, List<SmartTag> tags, int index)
    {
        // Each tag gets one value per call, and string.Replace swaps every copy of that tag text.
        // Two identical Guid tags in a document therefore receive the same Guid.
        foreach (var tag in tags)
        {
            var value = tag.GetTagValue(index);
            json = json.Replace(tag.Tag, value);
        }

        return json;
    }
}
