/*
 * Holds the VNI key tables, where a digit typed after a letter either changes that letter or
 * selects a tone.
 */
namespace ZunKey.Core;

public static class VniRule
{
    /// <summary>
    /// Keys are a letter plus a digit and match case-insensitively; the values are lowercase.
    /// </summary>
    public static readonly Dictionary<string, string> VowelMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["a6"] = "â",
        ["e6"] = "ê",
        ["o6"] = "ô",
        ["a8"] = "ă",
        ["o7"] = "ơ",
        ["u7"] = "ư",
        ["d9"] = "đ",
    };

    /// <summary>
    /// Digits 1 to 5 select the five tones and 0 maps to Flat.
    /// </summary>
    public static readonly Dictionary<char, ToneType> ToneKey = new()
    {
        ['1'] = ToneType.Sac,
        ['2'] = ToneType.Huyen,
        ['3'] = ToneType.Hoi,
        ['4'] = ToneType.Nga,
        ['5'] = ToneType.Nang,
        ['0'] = ToneType.Flat,
    };

    /// <summary>
    /// The same digits as ToneKey's keys, kept as a set for membership tests.
    /// </summary>
    public static readonly HashSet<char> ToneDigits = new() { '0', '1', '2', '3', '4', '5' };
    /// <summary>
    /// The second characters of VowelMap keys: 6 follows a, e and o, 8 follows a, 7 follows o and
    /// u, and 9 follows d.
    /// </summary>
    public static readonly HashSet<char> VowelDigits = new() { '6', '7', '8', '9' };
}
