/*
 * Holds the VIQR key tables: two-character sequences that produce modified letters, and
 * punctuation keys that select tones.
 */
namespace ZunKey.Core;

public static class ViqrRule
{
    /// <summary>
    /// Keys match case-insensitively, so "A^" also finds "â"; the values are always lowercase.
    /// </summary>
    public static readonly Dictionary<string, string> VowelMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["a^"] = "â",
        ["e^"] = "ê",
        ["o^"] = "ô",
        ["a("] = "ă",
        ["o+"] = "ơ",
        ["u+"] = "ư",
        ["dd"] = "đ",
    };

    /// <summary>
    /// '0' maps to Flat alongside the five tone keys.
    /// </summary>
    public static readonly Dictionary<char, ToneType> ToneKey = new()
    {
        ['\''] = ToneType.Sac,
        ['`'] = ToneType.Huyen,
        ['?'] = ToneType.Hoi,
        ['~'] = ToneType.Nga,
        ['.'] = ToneType.Nang,
        ['0'] = ToneType.Flat,
    };

    /// <summary>
    /// The second characters of the vowel keys; "dd" is not covered by this set.
    /// </summary>
    public static readonly HashSet<char> VowelModifiers = new() { '^', '(', '+' };
}
