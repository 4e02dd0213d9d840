namespace WelroVex.Studio.Domain.Host;

/// <summary>
/// One product the Host knows about: its catalog id, its name, and its position in the
/// lineup, which viewers can refer to by number.
/// </summary>
public sealed record HostProduct(Guid Id, string Name, int Position);
