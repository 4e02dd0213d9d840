namespace WelroVex.Studio.Domain.Library;

/// <summary>
/// An avatar carried in a pack, holding its OWN set of clips.
/// </summary>
public sealed record ValraLinAvatar
{
    /// <summary>The avatar's key — its identity across packs.</summary>
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public string? Gender { get; init; }          // "F" | "M"
    public string? Age { get; init; }
    public string? Industry { get; init; }
    public string Mode { get; init; } = "video";       // "video" | "photo"
    /// <summary>"portrait" | "landscape".</summary>
    public string Aspect { get; init; } = "portrait";
    /// <summary>The avatar's bound show voice; null means no bound voice.</summary>
    public string? Voice { get; init; }
    /// <summary>Poster reference; null when there is none.</summary>
    public string? Poster { get; init; }
    /// <summary>
    /// Defaults to an empty list, so an avatar built without clips never holds a null list. Record
    /// equality compares this list by reference, so two avatars with equal clip contents in
    /// separate lists are not equal.
    /// </summary>
    public IReadOnlyList<ValraLinClip> Clips { get; init; } = Array.Empty<ValraLinClip>();
}

/// <summary>
/// Kinds uses ordinal comparison, so membership is case-sensitive: "Intro" is not a member.
/// </summary>
public sealed record ValraLinClip
{
    /// <summary>
    /// Closed player-facing clip role vocabulary.
    /// </summary>
    public static readonly IReadOnlySet<string> Kinds = new HashSet<string>(StringComparer.Ordinal)
    {
        "intro", "product", "faq", "cta", "filler", "idle", "outro", "other",
        "transition", "reply_open", "switch_open", "reply_promo", "reply_ai", "reply_general", "welcome"
    };

    /// <summary>
    /// File part of the clip within its avatar's subtree.
    /// </summary>
    public string File { get; init; } = "";
    public string? Title { get; init; }
    /// <summary>
    /// The default "other" is a member of Kinds. This record does not check assigned values against
    /// Kinds.
    /// </summary>
    public string Kind { get; init; } = "other";
    public string? Product { get; init; }
    /// <summary>What the presenter says in the clip (may be empty).</summary>
    public string? Transcript { get; init; }
    /// <summary>The reply topics a clip carries.</summary>
    public IReadOnlyList<string> Topics { get; init; } = Array.Empty<string>();
    public string? Note { get; init; }
    /// <summary>
    /// Defaults to false when the field is absent.
    /// </summary>
    public bool Silent { get; init; }
}

/// <summary>
/// A bundled live-campaign script.
/// </summary>
public sealed record ValraLinScript
{
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public string Mode { get; init; } = "video";
    /// <summary>The avatar's key this script drives.</summary>
    public string Avatar { get; init; } = "";
    public string? Voice { get; init; }
    /// <summary>null when the script never set it.</summary>
    public string? ReplyMode { get; init; }
    /// <summary>null when unset.</summary>
    public string? PlayOrder { get; init; }
    /// <summary>Script speech language; null when unset.</summary>
    public string? Language { get; init; }
    /// <summary>The product line's own language; null when unset.</summary>
    public string? ProductLanguage { get; init; }
    /// <summary>null when unset.</summary>
    public bool? VoiceReply { get; init; }
    /// <summary>AI settings pass-through.</summary>
    public RemoteLiveScriptAiSettings? Ai { get; init; }
    public IReadOnlyList<string> Products { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Each price label is kept as text, as given. The record does not tie these pairs to the
    /// Products list.
    /// </summary>
    public IReadOnlyList<ValraLinProductPrice> ProductPrices { get; init; } = Array.Empty<ValraLinProductPrice>();
}

/// <summary>One product/price pair.</summary>
public sealed record ValraLinProductPrice(string Product, string PriceLabel);

/// <summary>One background media entry — a non-speaking layer played behind a
/// presenter.</summary>
public sealed record ValraLinMedia
{
    public string Key { get; init; } = "";
    public string File { get; init; } = "";
    /// <summary>
    /// The default "decor_image" is not drawn from the clip Kinds set.
    /// </summary>
    public string Kind { get; init; } = "decor_image";
    public string? Name { get; init; }
}
