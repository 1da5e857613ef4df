namespace Dormedex.Import.Csv;

/// <summary>
/// Pure key normalisation rules used by the importers.
/// </summary>
public static class VendorKeyRules
{
    /// <summary>
    /// Replaced before slashes are removed, because the prefix itself contains slashes and would no
    /// longer match afterwards. Null input yields an empty string.
    /// </summary>
    private const string TwentyThreeProfilePrefix = "https://you.23andme.com/profile/";

    /// <summary>
    /// Length-based split for MyHeritage chromosome matches: a 77-char combined key
    /// holds two 38-char halves around a single separator character.
    /// </summary>
    public static (string A, string B)? SplitMyHeritageKey(string? combined) =>
        combined?.Length == 77
            ? (combined[..38], combined[^38..])
            : null;

    /// <summary>
    /// Strips the 23andMe profile URL prefix (case-sensitive) and all slashes.
    /// </summary>
    public static string StripTwentyThreeUrl(string? value) =>
        (value ?? "")
            .Replace(TwentyThreeProfilePrefix, "")
            .Replace("/", "");
}
