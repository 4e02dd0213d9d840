namespace WelroVex.Studio.ViewModels;

/// <summary>
/// One star in a star-rating row: <see cref="Value"/> is the star's number and
/// <see cref="IsOn"/> tells whether it renders filled.
/// </summary>
public sealed record RunStarVm(int Value, bool IsOn);
