/*
 * Immutable value record pairing one question string with one answer string.
 */
namespace WelroVex.Studio.Domain.Library;

public sealed record ValraLinFaq(string Question, string Answer)
{
}
