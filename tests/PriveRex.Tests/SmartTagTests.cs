/*
 * Checks that SmartTagHelper parses each <<tag[settings]>> in a template into tag objects and
 * fills them per document index. Malformed tags are still returned, carrying IsValid false and a
 * specific error message.
 */
using PriveRex.Utilities;

namespace PriveRex.Tests;

public class SmartTagTests
{
    [Fact]
    public void Template_tags_are_parsed_and_filled_per_document()
    {
        var template = "{\"id\":\"<<GUID>>\",\"n\":<<incrementnumber[10]>>,\"r\":<<randomnumber[5,6]>>,\"t\":\"<<randomtext[3,4]>>\"}";

        var tags = SmartTagHelper.GetSmartTags(template);
        // The template is filled for document index 2. incrementnumber[10] therefore gives 10 + 2
        // = 12, and because the ranges [5,6] and [3,4] always yield 5 and length 3, their upper
        // bounds are excluded.
        var second = Newtonsoft.Json.Linq.JObject.Parse(SmartTagHelper.PopulateSmartTags(template, tags, 2));

        Assert.All(tags, x => Assert.True(x.IsValid));
        Assert.True(Guid.TryParse((string?)second["id"], out _));
        Assert.Equal(12, (int)second["n"]!);
        Assert.Equal(5, (int)second["r"]!);
        Assert.Equal(3, ((string)second["t"]!).Length);
    }

    [Theory]
    [InlineData("<<nosuchtag>>", "Invalid Tag Name: nosuchtag")]
    [InlineData("<<guid[1]>>", "Invalid Guid, No Settings Are Required: 1")]
    [InlineData("<<incrementnumber[x]>>", "Invalid Start Value: x")]
    [InlineData("<<randomnumber>>", "Invalid Random Number Settings, must be [min_value,max_value]: ")]
    [InlineData("<<randomnumber[1,2,3]>>", "Invalid Random Number Settings, must be [min_value,max_value]: 1,2,3")]
    [InlineData("<<randomnumber[9,2]>>", "Invalid Random Number Settings, min must be less than max: 9,2")]
    [InlineData("<<randomtext[a,2]>>", "Invalid Random Text Settings, min must be an integer: a,2")]
    [InlineData("<<randomtext[4,2]>>", "Invalid Random Text Settings, min must be less than max: 4,2")]
    public void Malformed_tags_are_kept_and_marked_invalid(string template, string error)
    {
        // The bad tag sits inside a JSON string value. Exactly one tag must still be found for it.
        var tag = Assert.Single(SmartTagHelper.GetSmartTags("{\"a\": \"" + template + "\"}"));

        Assert.False(tag.IsValid);
        Assert.Equal(error, tag.Error);
    }
}
