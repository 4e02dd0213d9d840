/*
 * Immutable record pairing a long size with a Sha256 string, compared by value.
 */
namespace WelroVex.Studio.Domain.Library;

public sealed record ValraLinFile(long Size, string Sha256)
{
}
