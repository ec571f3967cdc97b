/*
 * Static lookup tables for Telex-style Vietnamese typing: letter pairs mapped to modified letters,
 * single keys mapped to tone types, and a set of vowel letters.
 */
using System;
using System.Collections.Generic;

namespace ZunKey.Core
{
    /// <summary>
    /// The pair table matches case-insensitively, so "AW" finds "ă" but still yields lowercase; the
    /// tone table lists both cases because its char keys compare exactly.
    /// </summary>
    public static class TelexRule
    {
        // Vowel Tones (ee, aa, oo, aw, ow, uw, dd)
        public static readonly Dictionary<string, string> VowelMap = new(StringComparer.OrdinalIgnoreCase)
        {
            { "aw", "ă" },
            { "aa", "â" },
            { "ee", "ê" },
            { "oo", "ô" },
            { "ow", "ơ" },
            { "uw", "ư" },
            { "dd", "đ" }
        };

        // Escape / Revert (ww, aa, ee, oo, dd)
        public static readonly Dictionary<char, char> EscapeKey = new()
        {
            { 'w', 'w' },
            { 'a', 'a' },
            { 'e', 'e' },
            { 'o', 'o' },
            { 'd', 'd' }
        };

        // Tone Marks (s, f, r, x, j, z)
        public static readonly Dictionary<char, ToneType> ToneKey = new()
        {
            { 's', ToneType.Sac },
            { 'S', ToneType.Sac },
            { 'f', ToneType.Huyen },
            { 'F', ToneType.Huyen },
            { 'r', ToneType.Hoi },
            { 'R', ToneType.Hoi },
            { 'x', ToneType.Nga },
            { 'X', ToneType.Nga },
            { 'j', ToneType.Nang },
            { 'J', ToneType.Nang },
            { 'z', ToneType.Flat },
            { 'Z', ToneType.Flat }
        };

        /// <summary>
        /// Only lowercase vowels are members, so an uppercase letter fails Contains unless it is
        /// lowercased first.
        /// </summary>
        public static readonly HashSet<char> Vowels = ['a', 'ă', 'â', 'e', 'ê', 'i', 'o', 'ô', 'ơ', 'u', 'ư', 'y'];
    }
}
