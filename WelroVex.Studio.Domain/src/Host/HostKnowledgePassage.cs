namespace WelroVex.Studio.Domain.Host;

/// <summary>
/// One grounding passage from the knowledge base. ProductId is the product it is scoped to,
/// or null for a passage that is not tied to one product.
/// </summary>
public sealed record HostKnowledgePassage(Guid? ProductId, string Text);
