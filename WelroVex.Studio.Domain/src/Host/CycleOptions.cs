namespace WelroVex.Studio.Domain.Host;

/// <summary>
/// Live studio state that shapes the clip cycle: the paused products and whether products are
/// shuffled.
/// </summary>
public sealed record CycleOptions(IReadOnlySet<Guid> Paused = null, bool ShuffleProducts = false)
{
    /// <summary>No products paused and no shuffling.</summary>
    public static readonly CycleOptions Default = new(ShuffleProducts: false);

    /// <summary>
    /// A null Paused set means no product is paused.
    /// </summary>
    public bool IsPaused(Guid product) => Paused?.Contains(product) == true;
}
