namespace PriveRex.Models;

/// <summary>
/// The back end's answer to a query generation or repair request.
/// </summary>
public class QueryGenerateAiResponseModel
{
    public bool Success { get; set; }
    public string? GeneratedContent { get; set; }
    public string? Explanation { get; set; }
}
