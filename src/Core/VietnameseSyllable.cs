/*
 * Decides whether a string is one well-formed Vietnamese syllable. IsValid takes the tone mark out
 * of the decomposed text and recomposes the remaining letters. It then splits them into onset,
 * vowel nucleus and coda, and checks the onset against Onsets and the nucleus and coda pair
 * against the table CreateRimes builds once. Last come the spelling rules that tie onset letters
 * to the following vowel, and the rule that limits stop endings to two tones.
 */
namespace ZunKey.Core;

public static class VietnameseSyllable
{
    /// <summary>
    /// Allowed initial consonant clusters; the empty entry lets vowel-initial syllables through.
    /// Bare "q" is listed, but IsValid rejects it separately.
    /// </summary>
    private static readonly HashSet<string> Onsets = new(StringComparer.Ordinal)
    {
        "", "b", "c", "ch", "d", "đ", "g", "gh", "gi", "h", "k", "kh", "l", "m", "n", "ng", "ngh",
        "nh", "p", "ph", "q", "qu", "r", "s", "t", "th", "tr", "v", "x",
    };

    private static readonly Dictionary<string, HashSet<string>> Rimes = CreateRimes();

    /// <summary>
    /// Maps each nucleus to the codas it may take. In each Add call the nuclei are space-separated
    /// and the codas '|'-separated. An empty piece, as from a leading '|', is the empty coda and
    /// lets the syllable end on the vowel, so "y" with "" allows only the open form.
    /// </summary>
    private static Dictionary<string, HashSet<string>> CreateRimes()
    {
        Dictionary<string, HashSet<string>> result = new(StringComparer.Ordinal);

        void Add(string nuclei, string codas)
        {
            foreach (string nucleus in nuclei.Split(' '))
                result[nucleus] = new HashSet<string>(codas.Split('|'), StringComparer.Ordinal);
        }

        Add("a", "|c|ch|m|n|ng|nh|p|t");
        Add("ă â", "c|m|n|ng|p|t");
        Add("e", "|c|m|n|ng|p|t");
        Add("ê i", "|ch|m|n|nh|p|t");
        Add("o ô u", "|c|m|n|ng|p|t");
        Add("ơ", "|m|n|p|t");
        Add("ư", "|c|m|n|ng|t");
        Add("y", "");
        Add("ai ao au ay âu ây eo êu ia iu oi ôi ơi ui ưi ưu ưa", "");
        Add("iê yê uô ươ", "c|m|n|ng|p|t");
        Add("iêu yêu uôi ươi ươu", "");
        Add("oa", "|c|ch|m|n|ng|nh|p|t");
        Add("oă", "c|m|n|ng|t");
        Add("oe", "|n|t");
        Add("oai oao oay oeo", "");
        Add("uâ", "n|ng|t");
        Add("uê", "|ch|nh");
        Add("uy", "|ch|n|nh|t");
        Add("uơ ua uai uao uau uay uây uêu uya uyu", "");
        Add("uyê", "n|t");
        Add("uyêu", "");
        Add("oo", "c|ng");
        return result;
    }

    public static bool IsValid(string text)
    {
        if (text.Length == 0) return false;
        System.Text.StringBuilder baseText = new();
        int tone = 0;
        int toneCount = 0;
        // Lowercasing and FormD split each tone mark into its own combining character, while
        // circumflex, breve and horn stay in baseText and are recomposed below.
        foreach (char ch in text.ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD))
        {
            // The five tone marks (acute, grave, hook above, tilde, dot below) are numbered 1 to
            // 5; 0 means an ordinary character.
            int marked = ch switch
            {
                '\u0301' => 1,
                '\u0300' => 2,
                '\u0309' => 3,
                '\u0303' => 4,
                '\u0323' => 5,
                _ => 0,
            };
            if (marked != 0) { tone = marked; toneCount++; }
            else baseText.Append(ch);
        }
        // Two tone marks on one syllable make it invalid.
        if (toneCount > 1) return false;
        // Example: "trường" loses its grave mark (tone 2) and recomposes as "trương", which splits
        // below into tr + ươ + ng.
        string syllable = baseText.ToString().Normalize(System.Text.NormalizationForm.FormC);
        // A lone vowel or "đ" is accepted without further checks.
        if (syllable.Length == 1 && (IsVowel(syllable[0]) || syllable == "đ")) return true;
        int nucleusStart = 0;
        while (nucleusStart < syllable.Length && !IsVowel(syllable[nucleusStart])) nucleusStart++;
        if (nucleusStart == syllable.Length) return false;
        // For "qu" and "gi" before another vowel, the u or i joins the onset, so "qua" splits as
        // qu + a; "gi" before ê is not moved, so "giêng" splits as g + iê + ng.
        if (syllable.StartsWith("qu") && syllable.Length > 2 && IsVowel(syllable[2])) nucleusStart = 2;
        else if (syllable.StartsWith("gi") && syllable.Length > 2 && IsVowel(syllable[2]) && syllable[2] != 'ê') nucleusStart = 2;
        int nucleusEnd = nucleusStart;
        while (nucleusEnd < syllable.Length && IsVowel(syllable[nucleusEnd])) nucleusEnd++;
        string onset = syllable[..nucleusStart];
        string nucleus = syllable[nucleusStart..nucleusEnd];
        string coda = syllable[nucleusEnd..];
        // The "y" rime allows only an open ending, so qu + y with coda nh, t or ch needs this
        // exception.
        bool specialQuOy = onset == "qu" && nucleus == "y" && coda is "nh" or "t" or "ch";
        if (!Onsets.Contains(onset) || onset == "q" || !Rimes.TryGetValue(nucleus, out HashSet<string>? codas) || (!codas.Contains(coda) && !specialQuOy)) return false;
        char vowel = nucleus[0];
        bool frontVowel = "eêi".Contains(vowel);
        // Spelling rules keyed on the nucleus's first letter: gh and ngh only before e, ê, i; c
        // and ng never before them; g not before e or ê; k only before e, ê, i, y.
        if ((onset == "gh" || onset == "ngh") && !frontVowel) return false;
        if ((onset == "c" || onset == "ng") && frontVowel) return false;
        if (onset == "g" && "eê".Contains(vowel)) return false;
        if (onset == "k" && !"eêiy".Contains(vowel)) return false;
        // Stop codas c, ch, p and t take only sắc (1) or nặng (5): "mát" passes, while "mat" and
        // "màt" fail.
        if ((coda == "c" || coda == "ch" || coda == "p" || coda == "t") && tone != 1 && tone != 5) return false;
        return true;
    }

    /// <summary>
    /// Checks base vowel letters only; IsValid calls it on lowercase recomposed text, so ă, â, ê,
    /// ô, ơ and ư arrive as single characters.
    /// </summary>
    private static bool IsVowel(char ch) => "aăâeêioôơuưy".Contains(ch);
}
