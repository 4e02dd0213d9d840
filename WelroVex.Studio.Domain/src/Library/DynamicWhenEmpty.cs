namespace WelroVex.Studio.Domain.Library;

/// <summary>What transitions should do when the library has no candidates. Stored as a string.</summary>
public static class DynamicWhenEmpty
{
    /// <summary>
    /// These exact lowercase strings are what gets stored, so changing a value affects previously
    /// saved settings.
    /// </summary>
    public const string Hide = "hide";
    public const string Fallback = "fallback";
}
