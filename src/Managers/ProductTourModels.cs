/*
 * Data shapes for a product tour: a keyed, named list of pages. Each page either shows information
 * or points at a target element, and can carry an image, pointer placement and offsets, and a page
 * to navigate to when it opens.
 */
namespace PriveRex.Managers;

public class ProductTourPageDefinition
{
    public required ProductTourPageType PageType { get; set; }
    public required string Title { get; set; }
    public required string Body { get; set; }
    public string? CustomBodyContentKey { get; set; }
    public string? ImageSrc { get; set; }
    public string? TargetId { get; set; }
    /// <summary>
    /// Pages show a continue action unless this is set to false.
    /// </summary>
    public bool ShowContinue { get; set; } = true;
    public string? PointerPosition { get; set; }
    public double? PointerHorizontalOffsetPercentFromRight { get; set; }
    public double? CardHorizontalOffsetPixels { get; set; }
    public double? PointerVerticalOffsetPixels { get; set; }
    public string? NavigateOnOpen { get; set; }
}

public class ProductTourDefinition
{
    public required string Key { get; set; }
    public required string Name { get; set; }
    public required IReadOnlyList<ProductTourPageDefinition> Pages { get; set; }
}

/// <summary>
/// A tour page shown on its own, or one pointing at the element that TargetId names.
/// </summary>
public enum ProductTourPageType
{
    Information,
    Pointer
}
