using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WelroVex.Studio.Services;

/// <summary>TVC creative attached to a workspace product.</summary>
public sealed record ApiProductTvc(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("name")] string Name = ""
)
{
    /// <summary>
    /// Ordinal, case-sensitive match, so any other Kind value, including "Video" or null from the
    /// payload, reads as not a video.
    /// </summary>
    public bool IsVideo => Kind == "video";
}

/// <summary>One page of workspace products with the overall total.</summary>
public sealed record ApiWorkspaceProductPage(
    [property: JsonPropertyName("items")] IReadOnlyList<ApiWorkspaceProduct> Items,
    [property: JsonPropertyName("total")] int Total
);
