/*
 * Immutable record pairing a time string with one activity text.
 */
using WelroVex.Studio.Services;

namespace WelroVex.Studio.ViewModels;

public sealed record HostActivityItemVm(string Time, string Text);
