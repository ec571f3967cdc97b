/*
 * Turns the keystrokes of one word into Vietnamese text under Telex, VNI or VIQR rules, keeping
 * both the raw keys and the composed result. Feed runs each key through shared guards first: the
 * length cap, the VIQR escape, the Telex bracket shortcuts and run counting. It then hands the key
 * to a per-method handler, which rewrites the tone-stripped word and puts the word's tone back at
 * the vowel FindTonePosition picks. Each change comes back as a CompositionResult that tells the
 * caller how many characters to erase and what to type, or to let the key through. All state
 * describes the current word, which ends with Commit or Reset, and Commit may first swap the shown
 * text back to the raw keys when auto-restore is on.
 */
namespace ZunKey.Core;

using System;
using System.Collections.Generic;
using System.Text;

public class VietnameseComposer
{
    /// <summary>
    /// Every key accepted for the current word, in typed case; HandleBackspace overwrites it with
    /// the composed text, so after a backspace it no longer holds keystrokes.
    /// </summary>
    private readonly StringBuilder _rawBuffer = new();
    /// <summary>
    /// Text the caller is assumed to be showing; every BackspaceCount is taken from its length, so
    /// it must match the screen for a replacement to erase the right characters.
    /// </summary>
    private readonly StringBuilder _composedBuffer = new();
    private InputMethod _method = InputMethod.Telex;
    private bool _modernToneRules;
    private bool _enableFreeMarking = true;
    /// <summary>
    /// Lowercased key of the current run of identical keys, and the run length including the key
    /// being handled; e.g. a, s, s leaves 's' with count 2, and the handlers use the count to
    /// decide when a repeated key undoes a mark.
    /// </summary>
    private char _lastChar = '\0';
    private int _lastCharCount;
    /// <summary>
    /// Set by a VIQR backslash so the next key is stored literally instead of being composed.
    /// </summary>
    private bool _viqrEscape;
    /// <summary>
    /// Once set, Feed passes every key through without storing it until Reset; it is set when a
    /// word outgrows the buffer limits.
    /// </summary>
    private bool _literalWord;
    private bool _autoRestore;
    /// <summary>
    /// Marks the word as deliberately escaped or edited, which stops Commit and the length cap from
    /// restoring the raw keys.
    /// </summary>
    private bool _skipRestore;
    /// <summary>
    /// True right after a w with no vowel before it became ư, so an immediate second w can turn it
    /// back into w.
    /// </summary>
    private bool _quickW;

    public string Raw => _rawBuffer.ToString();
    public string Composed => _composedBuffer.ToString();
    public bool HasPendingEscape => _viqrEscape;

    /// <summary>
    /// Clears the current word, so changing settings mid-word discards it without emitting
    /// anything.
    /// </summary>
    public void SetConfig(InputMethod method, bool modernTone, bool freeMarking, bool autoRestore = false)
    {
        _method = method;
        _modernToneRules = modernTone;
        _enableFreeMarking = freeMarking;
        _autoRestore = autoRestore;
        Reset();
    }

    public void Reset()
    {
        _rawBuffer.Clear();
        _composedBuffer.Clear();
        _lastChar = '\0';
        _lastCharCount = 0;
        _viqrEscape = false;
        _literalWord = false;
        _skipRestore = false;
        _quickW = false;
    }

    /// <summary>
    /// Drops the last composed character and copies what is left into the raw buffer, since the
    /// removed keystrokes can no longer be mapped back; returns 0 or 1. It also disables
    /// auto-restore for the rest of the word and clears the run counter, so a repeated key after a
    /// backspace starts a new run.
    /// </summary>
    public int HandleBackspace()
    {
        if (_composedBuffer.Length == 0)
        {
            return 0;
        }

        _composedBuffer.Remove(_composedBuffer.Length - 1, 1);
        _rawBuffer.Clear();
        _rawBuffer.Append(_composedBuffer);
        _lastChar = '\0';
        _lastCharCount = 0;
        _viqrEscape = false;
        _skipRestore = true;
        _quickW = false;
        return 1;
    }

    /// <summary>
    /// The checks run in a fixed order: the literal-word, length and VIQR escape guards win over
    /// every method rule, and Telex bracket keys are handled before the run counter is updated.
    /// </summary>
    public CompositionResult Feed(char ch)
    {
        if (_literalWord)
        {
            return CompositionResult.PassThrough;
        }

        // Caps the word at 64 composed or 256 raw characters. Past that the word is given up: if
        // auto-restore applies, the screen is rewritten to the raw keys plus this one, and in
        // every case the buffers are emptied and later keys pass through until Reset.
        if (_composedBuffer.Length >= 64 || _rawBuffer.Length >= 256)
        {
            var committed = _autoRestore && !_skipRestore && Raw != Composed
                ? ReplaceComposition(Raw + ch)
                : CompositionResult.PassThrough;
            _literalWord = true;
            _skipRestore = true;
            _rawBuffer.Clear();
            _composedBuffer.Clear();
            return committed;
        }

        // The key after a backslash goes into both buffers as typed and marks the word as not to
        // be restored.
        if (_method == InputMethod.VIQR && _viqrEscape)
        {
            _viqrEscape = false;
            _skipRestore = true;
            _rawBuffer.Append(ch);
            _composedBuffer.Append(ch);
            return CompositionResult.PassThrough;
        }

        // The backslash itself is swallowed and not stored; ShouldReplace with no backspaces and
        // no text only suppresses the key.
        if (_method == InputMethod.VIQR && ch == '\\')
        {
            _viqrEscape = true;
            return new CompositionResult { ShouldReplace = true, SuppressOriginalKey = true };
        }

        // Off mode still records keys, so Composed keeps mirroring what was typed.
        if (_method == InputMethod.Off)
        {
            _rawBuffer.Append(ch);
            _composedBuffer.Append(ch);
            return CompositionResult.PassThrough;
        }

        // Brackets type ư and ơ, and braces type Ư and Ơ. Pressing the same bracket again right
        // after its letter swaps the letter for the literal bracket, and a further press just adds
        // a bracket: '[' gives ư, '[[' gives [, '[[[' gives [[. A first press after other keys
        // retypes the whole word with the letter appended.
        if (_method == InputMethod.Telex && ch is '[' or ']' or '{' or '}')
        {
            var replacement = ch switch { '[' => 'ư', ']' => 'ơ', '{' => 'Ư', _ => 'Ơ' };
            bool sameKey = _rawBuffer.Length > 0 && _rawBuffer[_rawBuffer.Length - 1] == ch;
            _rawBuffer.Append(ch);
            if (sameKey && _composedBuffer.Length > 0 && _composedBuffer[_composedBuffer.Length - 1] == replacement)
            {
                return EscapeComposition(Composed[..(Composed.Length - 1)] + ch);
            }
            if (sameKey)
            {
                _composedBuffer.Append(ch);
                return CompositionResult.PassThrough;
            }
            return ReplaceComposition(Composed + replacement);
        }

        char lower = char.ToLowerInvariant(ch);

        // Any key other than w ends the window in which a second w can undo a quick ư.
        if (lower != 'w')
        {
            _quickW = false;
        }

        // Case is ignored, so 'S' followed by 's' counts as a run of two.
        if (lower == _lastChar)
        {
            _lastCharCount++;
        }
        else
        {
            _lastChar = lower;
            _lastCharCount = 1;
        }

        return _method switch
        {
            InputMethod.Telex => FeedTelex(ch),
            InputMethod.VNI => FeedVni(ch),
            InputMethod.VIQR => FeedViqr(ch),
            _ => CompositionResult.PassThrough,
        };
    }

    /// <summary>
    /// pressCount is the run length from Feed, including this key. Limits are checked first, then
    /// tone keys, then the quick-w shortcuts, then letter modifiers, and last a plain append with
    /// tone repositioning.
    /// </summary>
    private CompositionResult FeedTelex(char ch)
    {
        char key = char.ToLowerInvariant(ch);
        int pressCount = _lastCharCount;

        bool isRepeatKey = key is 'a' or 'd' or 'e' or 'o' or 'u';
        bool isToneKey = TelexRule.ToneKey.ContainsKey(key);
        bool isWKey = key == 'w';
        // The fourth consecutive a, d, e, o or u is typed literally, because the third press
        // already undid the shape: a, aa gives â, aaa gives aa, aaaa gives aaa.
        if (isRepeatKey && pressCount >= 4)
        {
            _rawBuffer.Append(ch);
            _composedBuffer.Append(ch);
            return CompositionResult.PassThrough;
        }
        // A third consecutive tone key or w is typed literally, since the second press already
        // removed the mark; w is exempt while the word ends in ươ, where it still reaches the
        // ươ-to-uo undo.
        if ((isToneKey && pressCount >= 3) || (isWKey && pressCount >= 3 && !RemoveAllTones(Composed).EndsWith("ươ", StringComparison.OrdinalIgnoreCase)))
        {
            _rawBuffer.Append(ch);
            _composedBuffer.Append(ch);
            return CompositionResult.PassThrough;
        }
        // Without free marking, marks apply only right after a vowel. After a consonant the key is
        // typed literally, except a d after d or đ, which still toggles đ, and a w in a word with
        // no vowel yet, which can still become ư.
        if (!_enableFreeMarking && _composedBuffer.Length > 0)
        {
            var lastChar = char.ToLowerInvariant(_composedBuffer[_composedBuffer.Length - 1]);
            bool isDKey = key == 'd' && lastChar is 'd' or 'đ';
            if (!IsVowelChar(lastChar) && !isDKey)
            {
                if (!isWKey || HasVowel(Composed))
                {
                    _composedBuffer.Append(ch);
                    _rawBuffer.Append(ch);
                    return CompositionResult.PassThrough;
                }
            }
        }

        // Tone keys act only when HasToneTarget accepts the word; otherwise they fall through and
        // are treated as letters.
        if (TelexRule.ToneKey.TryGetValue(ch, out var tone))
        {
            string current = _composedBuffer.ToString();
            if (HasToneTarget(current))
            {
                // The tone is recomputed on the tone-stripped word, so a new tone replaces the old
                // one and lands where FindTonePosition puts it.
                string toned = ApplyTone(RemoveAllTones(current), tone);
                if (toned != current)
                {
                    int removed = _composedBuffer.Length;
                    _rawBuffer.Append(ch);
                    _composedBuffer.Clear();
                    _composedBuffer.Append(toned);
                    return new CompositionResult { ShouldReplace = true, BackspaceCount = removed, ReplacementText = toned, SuppressOriginalKey = true };
                }

                // Pressing the same tone key twice in a row removes the tone and types the key: a,
                // s, s gives á, then as.
                if (pressCount == 2 && tone != ToneType.Flat && GetSyllableTone(current) == tone)
                {
                    _skipRestore = true;
                    string pure = RemoveAllTones(current);
                    int removed = _composedBuffer.Length;
                    _rawBuffer.Append(ch);
                    _composedBuffer.Clear();
                    string replacement = pure + ch;
                    _composedBuffer.Append(replacement);
                    return new CompositionResult { ShouldReplace = true, BackspaceCount = removed, ReplacementText = replacement, SuppressOriginalKey = true };
                }

                // A repeated tone that is not a double press is swallowed: the word is rewritten
                // unchanged and the key suppressed, though it stays in the raw buffer.
                if (tone != ToneType.Flat)
                {
                    _rawBuffer.Append(ch);
                    return ReplaceComposition(current);
                }
            }
        }

        // On a second w right after a quick ư, the ư is replaced by the last raw key, which is
        // that first w, so w, w gives ư, then w; the current w adds nothing to the text.
        if (isWKey && pressCount == 2 && _quickW)
        {
            string recovered = Composed[..(Composed.Length - 1)] + _rawBuffer[_rawBuffer.Length - 1];
            _rawBuffer.Append(ch);
            _skipRestore = true;
            _quickW = false;
            return ReplaceComposition(recovered);
        }

        _rawBuffer.Append(ch);

        // A w in a word with no vowel yet becomes ư, or Ư for an uppercase w, e.g. t, w gives tư.
        // A lone q is excluded, so qw goes on to the modifier and append steps.
        if (isWKey && !HasVowel(Composed) && !Composed.Equals("q", StringComparison.OrdinalIgnoreCase))
        {
            _quickW = true;
            return ReplaceComposition(Composed + (char.IsUpper(ch) ? 'Ư' : 'ư'));
        }

        // Letter modifiers are tried next, and anything they do not claim is appended by
        // RebalanceTone.
        var result = TryApplyLateModifier(ch);
        if (result != null)
        {
            return result;
        }

        return RebalanceTone(ch);
    }
    /// <summary>
    /// Scans the tone-stripped word from right to left, applies the first modifier rule that
    /// matches, then puts the word's original tone back. Applying a modifier to a letter that
    /// already has that shape reverts it and appends the key itself. Returns null when nothing
    /// matched, leaving the key to RebalanceTone. Example: duoc plus w matches the u-o pair and
    /// gives dươc.
    /// </summary>
    private CompositionResult? TryApplyLateModifier(char modifierCh)
    {
        string original = _composedBuffer.ToString();
        var tone = GetSyllableTone(original);
        string word = RemoveAllTones(original);
        bool changed = false;
        char mod = char.ToLowerInvariant(modifierCh);

        for (int idx = word.Length - 1; idx >= 0; idx--)
        {
            char ch = char.ToLowerInvariant(word[idx]);
            // Pairs are checked before the single letter at idx, so a u followed by o, a or u is
            // horned as a unit.
            if (mod == 'w')
            {
                if (idx > 0)
                {
                    char prev = char.ToLowerInvariant(word[idx - 1]);
                    bool quGlide = IsQuGlide(word, idx - 1);
                    if (prev == 'u' && ch is 'o' or 'ô')
                    {
                        // A u-o pair at the very end, or after q, only gets the horn on o: thuo
                        // plus w gives thuơ, and RebalanceTone completes ươ once a coda such as n
                        // follows.
                        string replacement = quGlide || idx == word.Length - 1 ? "uơ" : "ươ";
                        word = ReplaceKeepingCase(word, idx - 1, 2, replacement);
                        changed = true;
                        break;
                    }
                    if (prev == 'u' && ch == 'ơ' && !quGlide)
                    {
                        word = ReplaceKeepingCase(word, idx - 1, 2, "ươ");
                        changed = true;
                        break;
                    }
                    if (prev == 'ư' && ch == 'o')
                    {
                        word = ReplaceKeepingCase(word, idx - 1, 2, "ươ");
                        changed = true;
                        break;
                    }
                    // ươ plus w reverts to uo and types the w.
                    if (prev == 'ư' && ch == 'ơ')
                    {
                        word = ReplaceKeepingCase(word, idx - 1, 2, "uo") + modifierCh;
                        changed = true;
                        break;
                    }
                    // In qu the u is a glide, so qua plus w marks the a as quă instead of making
                    // ưa.
                    if (prev == 'u' && ch == 'a' && !IsQuGlide(word, idx - 1))
                    {
                        word = ReplaceKeepingCase(word, idx - 1, 2, "ưa");
                        changed = true;
                        break;
                    }
                    if (prev == 'u' && ch == 'u' && !IsQuGlide(word, idx - 1))
                    {
                        word = ReplaceKeepingCase(word, idx - 1, 2, "ưu");
                        changed = true;
                        break;
                    }
                }
                // Single letters: w turns a into ă, o into ơ and u into ư, and w on ă, â, ơ, ô or
                // ư reverts it to the plain letter plus w.
                if (ch == 'a')
                {
                    word = ReplaceKeepingCase(word, idx, 1, "ă");
                    changed = true;
                    break;
                }
                if (ch == 'ă')
                {
                    word = ReplaceKeepingCase(word, idx, 1, "a") + modifierCh;
                    changed = true;
                    break;
                }
                if (ch == 'â')
                {
                    word = ReplaceKeepingCase(word, idx, 1, "a") + modifierCh;
                    changed = true;
                    break;
                }
                if (ch == 'o')
                {
                    word = ReplaceKeepingCase(word, idx, 1, "ơ");
                    changed = true;
                    break;
                }
                if (ch == 'ơ')
                {
                    word = ReplaceKeepingCase(word, idx, 1, "o") + modifierCh;
                    changed = true;
                    break;
                }
                if (ch == 'ô')
                {
                    word = ReplaceKeepingCase(word, idx, 1, "o") + modifierCh;
                    changed = true;
                    break;
                }
                if (ch == 'u' && !IsQuGlide(word, idx))
                {
                    word = ReplaceKeepingCase(word, idx, 1, "ư");
                    changed = true;
                    break;
                }
                if (ch == 'ư')
                {
                    word = ReplaceKeepingCase(word, idx, 1, "u") + modifierCh;
                    changed = true;
                    break;
                }
            }
            else if (mod == 'a')
            {
                if (ch is 'a' or 'ă')
                {
                    word = ReplaceKeepingCase(word, idx, 1, "â");
                    changed = true;
                    break;
                }
                if (ch == 'â')
                {
                    word = ReplaceKeepingCase(word, idx, 1, "a") + modifierCh;
                    changed = true;
                    break;
                }
            }
            else if (mod == 'e')
            {
                if (ch == 'e')
                {
                    word = ReplaceKeepingCase(word, idx, 1, "ê");
                    changed = true;
                    break;
                }
                if (ch == 'ê')
                {
                    word = ReplaceKeepingCase(word, idx, 1, "e") + modifierCh;
                    changed = true;
                    break;
                }
            }
            else if (mod == 'o')
            {
                if (ch is 'o' or 'ơ')
                {
                    word = ReplaceKeepingCase(word, idx, 1, "ô");
                    changed = true;
                    break;
                }
                if (ch == 'ô')
                {
                    word = ReplaceKeepingCase(word, idx, 1, "o") + modifierCh;
                    changed = true;
                    break;
                }
            }
            else if (mod == 'd' && ch is 'd' or 'đ')
            {
                word = ch == 'd' ? ReplaceKeepingCase(word, idx, 1, "đ") : ReplaceKeepingCase(word, idx, 1, "d") + modifierCh;
                changed = true;
                break;
            }
        }

        // A longer word means a mark was undone and its key typed literally, so auto-restore is
        // turned off for this word.
        if (changed)
        {
            if (word.Length > original.Length)
            {
                _skipRestore = true;
            }
            // The tone is placed again because the changed letters can move it; e.g. a vowel that
            // gains a shape takes the tone from its neighbour.
            string toned = ApplyTone(word, tone);
            int removed = _composedBuffer.Length;
            _composedBuffer.Clear();
            _composedBuffer.Append(toned);
            return new CompositionResult { ShouldReplace = true, BackspaceCount = removed, ReplacementText = toned, SuppressOriginalKey = true };
        }
        return null;
    }

    /// <summary>
    /// True only for the u of a word starting with q, i.e. index 1 after a leading q; callers pass
    /// the index of the u they are about to change.
    /// </summary>
    private static bool IsQuGlide(string word, int index) =>
        index == 1 && char.ToLowerInvariant(word[0]) == 'q';

    /// <summary>
    /// Appends a key that made no mark and redoes the whole word. A half-horned u-o pair becomes ươ
    /// when i, c, m, n, p, t or u follows, except after q, and the tone moves to the right vowel
    /// for the new letters. If nothing changes the key passes through as typed; otherwise the whole
    /// word is replaced. With old tone rules, hòa plus n gives hoàn.
    /// </summary>
    private CompositionResult RebalanceTone(char ch)
    {
        string candidate = Composed + ch;
        string plain = RemoveAllTones(candidate);
        for (int i = 0; i + 2 < plain.Length; i++)
        {
            string pair = plain.Substring(i, 2).ToLowerInvariant();
            char next = char.ToLowerInvariant(plain[i + 2]);
            if (!IsQuGlide(plain, i) && (pair == "uơ" || pair == "ưo") && "icmnptu".Contains(next))
            {
                plain = ReplaceKeepingCase(plain, i, 2, "ươ");
            }
        }
        string rebalanced = ApplyTone(plain, GetSyllableTone(candidate));
        if (rebalanced != candidate)
        {
            return ReplaceComposition(rebalanced);
        }
        _composedBuffer.Append(ch);
        return CompositionResult.PassThrough;
    }

    /// <summary>
    /// VNI and VIQR share one handler and differ only in their tables and the key checks inside
    /// FeedMapped.
    /// </summary>
    private CompositionResult FeedVni(char ch)
        => FeedMapped(ch, VniRule.VowelMap, VniRule.ToneKey);

    private CompositionResult FeedViqr(char ch)
        => FeedMapped(ch, ViqrRule.VowelMap, ViqrRule.ToneKey);

    /// <summary>
    /// Each shape-table key is two characters, the base letter and then the trigger key, and each
    /// value starts with the shaped letter; the loop below relies on that layout to apply or undo a
    /// shape. Unlike Telex, the raw key is recorded before any branch.
    /// </summary>
    private CompositionResult FeedMapped(char ch, Dictionary<string, string> shapes, Dictionary<char, ToneType> tones)
    {
        string current = _composedBuffer.ToString();
        string plain = RemoveAllTones(current);
        char key = char.ToLowerInvariant(ch);
        _rawBuffer.Append(ch);

        bool isDToken = (_method == InputMethod.VNI && ch == '9') || (_method == InputMethod.VIQR && key == 'd');
        // Without free marking, a key after a consonant is only appended, except the d key right
        // after d or đ.
        if (!_enableFreeMarking && current.Length > 0 && !IsVowelChar(current[current.Length - 1]))
        {
            if (!isDToken || !"dđDĐ".Contains(current[current.Length - 1]))
            {
                return RebalanceTone(ch);
            }
        }

        if (tones.TryGetValue(ch, out var tone) && HasToneTarget(current))
        {
            string toned = ApplyTone(plain, tone);
            if (toned != current)
            {
                return ReplaceComposition(toned);
            }
            // A second consecutive press of a tone key whose tone is already on the word removes
            // the tone and types the key.
            if (_lastCharCount == 2 && tone != ToneType.Flat)
            {
                return EscapeComposition(plain + ch);
            }
            // Any other repeat of the same tone is swallowed.
            if (tone != ToneType.Flat)
            {
                return ReplaceComposition(current);
            }
        }

        bool hornKey = (_method == InputMethod.VNI && ch == '7') || (_method == InputMethod.VIQR && ch == '+');
        // For the VIQR d key the key is itself a letter counted in the run, so the undo fires on
        // the third consecutive press instead of the second.
        int threshold = _method == InputMethod.VIQR && key == 'd' ? 3 : 2;

        for (int idx = plain.Length - 1; idx >= 0; idx--)
        {
            char letter = char.ToLowerInvariant(plain[idx]);
            // The horn key treats u-o pairs as Telex does. uo or uô gets uơ at the end of the word
            // or after q and ươ otherwise, and a half horn is completed. A second press on ươ is
            // swallowed, and a third restores uo and types the key.
            if (hornKey && idx > 0)
            {
                var pair = plain.Substring(idx - 1, 2).ToLowerInvariant();
                bool quGlide = IsQuGlide(plain, idx - 1);
                if (pair is "uo" or "uô")
                {
                    return ReplaceComposition(ApplyTone(ReplaceKeepingCase(plain, idx - 1, 2, quGlide || idx == plain.Length - 1 ? "uơ" : "ươ"), GetSyllableTone(current)));
                }
                if (!quGlide && pair is "uơ" or "ưo")
                {
                    return ReplaceComposition(ApplyTone(ReplaceKeepingCase(plain, idx - 1, 2, "ươ"), GetSyllableTone(current)));
                }
                if (!quGlide && pair == "ươ" && _lastCharCount == 2)
                {
                    return ReplaceComposition(current);
                }
                if (!quGlide && pair == "ươ" && _lastCharCount == 3)
                {
                    string unhorned = ReplaceKeepingCase(plain, idx - 1, 2, "uo");
                    return EscapeComposition(ApplyTone(unhorned, GetSyllableTone(current)) + ch);
                }
            }
            // When more than one mapping uses this key, the first one in enumeration order that
            // matches this letter wins.
            foreach (var mapping in shapes)
            {
                if (char.ToLowerInvariant(mapping.Key[1]) != key)
                {
                    continue;
                }
                // A letter that already has this shape reverts to its base letter plus the key,
                // but only when the run count equals the threshold; otherwise the search moves on.
                if (letter == mapping.Value[0] && _lastCharCount == threshold)
                {
                    string unmapped = ReplaceKeepingCase(plain, idx, 1, mapping.Key[0].ToString());
                    return EscapeComposition(ApplyTone(unmapped, GetSyllableTone(current)) + ch);
                }
                // The u in qu is never reshaped.
                if (letter == mapping.Key[0] && (letter != 'u' || !IsQuGlide(plain, idx)))
                {
                    return ReplaceComposition(ApplyTone(ReplaceKeepingCase(plain, idx, 1, mapping.Value), GetSyllableTone(current)));
                }
            }
            // Without free marking only the last letter is tried.
            if (!_enableFreeMarking)
            {
                break;
            }
        }

        return RebalanceTone(ch);
    }

    /// <summary>
    /// Sets the composed text and tells the caller to erase the whole word shown so far and type
    /// text in its place, suppressing the key. The raw buffer is left alone, so callers append to
    /// it themselves.
    /// </summary>
    private CompositionResult ReplaceComposition(string text)
    {
        int removed = _composedBuffer.Length;
        _composedBuffer.Clear();
        _composedBuffer.Append(text);
        return new CompositionResult { ShouldReplace = true, BackspaceCount = removed, ReplacementText = text, SuppressOriginalKey = true };
    }

    /// <summary>
    /// Used when a key undoes a mark and is typed literally; such words are never auto-restored.
    /// </summary>
    private CompositionResult EscapeComposition(string text)
    {
        _skipRestore = true;
        return ReplaceComposition(text);
    }

    /// <summary>
    /// Ends the word. With auto-restore, a word whose composed text differs from its keys and fails
    /// VietnameseSyllable.IsValid is replaced by the raw keys; words marked by escapes, undone
    /// marks, backspaces or the length cap stay as shown. The result is built before Reset, so its
    /// BackspaceCount is the composed length.
    /// </summary>
    public CompositionResult Commit()
    {
        var result = _autoRestore && !_skipRestore && !_literalWord && Raw != Composed && !VietnameseSyllable.IsValid(Composed)
            ? ReplaceComposition(Raw)
            : CompositionResult.PassThrough;
        Reset();
        return result;
    }

    /// <summary>
    /// The text minus its last character gets its tone recomputed, so with old rules hoàn becomes
    /// hòa, not hoà. If the tone stays put the real backspace is let through; otherwise it is
    /// suppressed and the whole word rewritten. A pending VIQR escape is cancelled instead of
    /// deleting anything.
    /// </summary>
    public CompositionResult Backspace()
    {
        if (_viqrEscape)
        {
            _viqrEscape = false;
            return new CompositionResult { ShouldReplace = true, SuppressOriginalKey = true };
        }
        if (_composedBuffer.Length == 0)
        {
            return CompositionResult.PassThrough;
        }

        string beforeRemoval = Composed[..(Composed.Length - 1)];
        string rebalancedText = ApplyTone(RemoveAllTones(beforeRemoval), GetSyllableTone(beforeRemoval));
        int removedLength = _composedBuffer.Length;
        // Reused for its bookkeeping: raw copy, restore off, counters cleared. Its composed result
        // is then overwritten with the rebalanced text.
        HandleBackspace();
        _composedBuffer.Clear();
        _composedBuffer.Append(rebalancedText);
        return beforeRemoval == rebalancedText
            ? CompositionResult.PassThrough
            : new CompositionResult { ShouldReplace = true, SuppressOriginalKey = true, BackspaceCount = removedLength, ReplacementText = rebalancedText };
    }

    private static bool HasVowel(string text)
    {
        foreach (char ch in text)
        {
            if (IsVowelChar(ch))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when the word has a vowel and whatever follows its last vowel is empty or one of c, m,
    /// n, p, t, ng, ch, nh: bang qualifies, while tax (tail x) and a word with no vowel do not.
    /// </summary>
    private static bool HasToneTarget(string text)
    {
        int end = text.Length - 1;
        while (end >= 0 && !IsVowelChar(text[end]))
        {
            end--;
        }
        if (end < 0)
        {
            return false;
        }
        string tail = text[(end + 1)..].ToLowerInvariant();
        return tail is "" or "c" or "m" or "n" or "p" or "t" or "ng" or "ch" or "nh";
    }

    /// <summary>
    /// Swaps length characters at index for replacement, copying upper case from each replaced
    /// position. Replacement characters past the replaced span take the case of the last replaced
    /// character. It only ever raises case, so replacements are passed in lower case: UO with ươ
    /// gives ƯƠ, and Uo gives Ươ.
    /// </summary>
    private static string ReplaceKeepingCase(string original, int index, int length, string replacement)
    {
        string originalPart = original.Substring(index, length);
        char[] c = replacement.ToCharArray();
        for (int i = 0; i < length && i < c.Length; i++)
        {
            if (char.IsUpper(originalPart[i]))
            {
                c[i] = char.ToUpperInvariant(c[i]);
            }
        }
        for (int i = length; i < c.Length; i++)
        {
            if (char.IsUpper(originalPart[originalPart.Length - 1]))
            {
                c[i] = char.ToUpperInvariant(c[i]);
            }
        }
        return original[..index] + new string(c) + original[(index + length)..];
    }

    /// <summary>
    /// Looks the letter up in one string per tone, each holding the same twelve vowels in the same
    /// order; anything not found, including unmarked vowels and consonants, is Flat.
    /// </summary>
    private static ToneType GetToneType(char c)
    {
        c = char.ToLowerInvariant(c);
        const string S = "áắấéếíóốớúứý";
        const string H = "àằầèềìòồờùừỳ";
        const string R = "ảẳẩẻểỉỏổởủửỷ";
        const string X = "ãẵẫẽễĩõỗỡũữỹ";
        const string J = "ạặậẹệịọộợụựỵ";
        if (S.Contains(c)) return ToneType.Sac;
        if (H.Contains(c)) return ToneType.Huyen;
        if (R.Contains(c)) return ToneType.Hoi;
        if (X.Contains(c)) return ToneType.Nga;
        if (J.Contains(c)) return ToneType.Nang;
        return ToneType.Flat;
    }

    /// <summary>
    /// Each toned string lines up position by position with BASE, so the index found gives the
    /// unmarked vowel: ấ sits at index 2 of SHARP, giving â. Shape marks are kept and upper case is
    /// restored.
    /// </summary>
    private static char RemoveTone(char c)
    {
        char lower = char.ToLowerInvariant(c);
        const string SHARP = "áắấéếíóốớúứý";
        const string FALLING = "àằầèềìòồờùừỳ";
        const string HOOK = "ảẳẩẻểỉỏổởủửỷ";
        const string TILDE = "ãẵẫẽễĩõỗỡũữỹ";
        const string DOT = "ạặậẹệịọộợụựỵ";
        const string BASE = "aăâeêioôơuưy";
        int i = SHARP.IndexOf(lower);
        if (i >= 0) return char.IsUpper(c) ? char.ToUpperInvariant(BASE[i]) : BASE[i];
        i = FALLING.IndexOf(lower);
        if (i >= 0) return char.IsUpper(c) ? char.ToUpperInvariant(BASE[i]) : BASE[i];
        i = HOOK.IndexOf(lower);
        if (i >= 0) return char.IsUpper(c) ? char.ToUpperInvariant(BASE[i]) : BASE[i];
        i = TILDE.IndexOf(lower);
        if (i >= 0) return char.IsUpper(c) ? char.ToUpperInvariant(BASE[i]) : BASE[i];
        i = DOT.IndexOf(lower);
        if (i >= 0) return char.IsUpper(c) ? char.ToUpperInvariant(BASE[i]) : BASE[i];
        return c;
    }

    /// <summary>
    /// Returns the tone of the first marked vowel, scanning left to right, or Flat when no vowel is
    /// marked.
    /// </summary>
    private static ToneType GetSyllableTone(string word)
    {
        foreach (char ch in word)
        {
            var tone = GetToneType(ch);
            if (tone != ToneType.Flat)
            {
                return tone;
            }
        }
        return ToneType.Flat;
    }

    private static string RemoveAllTones(string word)
    {
        var sb = new StringBuilder(word.Length);
        foreach (char c in word)
        {
            sb.Append(RemoveTone(c));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Covers the twelve plain vowels and all their toned forms in either case; đ and other
    /// consonants are not vowels.
    /// </summary>
    private static bool IsVowelChar(char c)
    {
        char lower = char.ToLowerInvariant(c);
        return "aăâeêioôơuưy".IndexOf(lower) >= 0
            || "àảãáạằẳẵắặầẩẫấậèẻẽéẹềểễếệìỉĩíịòỏõóọồổỗốộờởỡớợùủũúụừửữứựỳỷỹýỵ".IndexOf(lower) >= 0;
    }

    /// <summary>
    /// Puts the tone on the vowel FindTonePosition picks, replacing any tone already on that vowel.
    /// Marks on other vowels are not removed, so callers pass tone-stripped text. A word with no
    /// vowel comes back unchanged.
    /// </summary>
    private string ApplyTone(string syllable, ToneType tone)
    {
        int toneIndex = FindTonePosition(syllable);
        if (toneIndex < 0)
        {
            return syllable;
        }
        char toned = GetTonedChar(syllable[toneIndex], tone);
        if (toned == '\0')
        {
            return syllable;
        }
        return syllable.Substring(0, toneIndex) + toned + syllable.Substring(toneIndex + 1);
    }

    /// <summary>
    /// Picks the tone vowel in this order: a lone vowel, a shaped vowel, the middle of three
    /// vowels, the last vowel when a consonant follows, the old or modern rule for open oa, oe and
    /// uy, and otherwise the first vowel. E.g. mua gives u, oai gives a, hoan gives a, and hoa
    /// gives o under old rules or a under modern rules.
    /// </summary>
    private int FindTonePosition(string s)
    {
        string w = RemoveAllTones(s);
        int firstVowel = -1;
        int lastVowel = -1;
        for (int i = 0; i < w.Length; i++)
        {
            if (IsVowelChar(w[i]))
            {
                // Only the last run of contiguous vowels is taken as the nucleus.
                if (firstVowel == -1 || i == lastVowel + 1)
                {
                    if (firstVowel == -1)
                    {
                        firstVowel = i;
                    }
                    lastVowel = i;
                }
                else
                {
                    firstVowel = i;
                    lastVowel = i;
                }
            }
        }

        if (firstVowel < 0)
        {
            return -1;
        }

        if (firstVowel == lastVowel)
        {
            return firstVowel;
        }

        // After qu or gi the u or i is a glide, so the nucleus starts one later: gia puts the tone
        // on a, quy on y, while gi alone already returned i above.
        if (firstVowel < lastVowel
            && firstVowel == 1
            && ((char.ToLowerInvariant(w[0]) == 'q' && char.ToLowerInvariant(w[1]) == 'u')
                || (char.ToLowerInvariant(w[0]) == 'g' && char.ToLowerInvariant(w[1]) == 'i')))
        {
            firstVowel++;
        }

        int specialVowel = -1;
        // The scan keeps the last shaped vowel but stops at ơ or ê, so ươ carries the tone on ơ
        // and uô on ô.
        for (int i = firstVowel; i <= lastVowel; i++)
        {
            if (IsSpecialVowel(w[i]))
            {
                specialVowel = i;
                if (char.ToLowerInvariant(w[i]) is 'ơ' or 'ê')
                {
                    break;
                }
            }
        }
        if (specialVowel != -1)
        {
            return specialVowel;
        }

        if (lastVowel - firstVowel >= 2)
        {
            return firstVowel + 1;
        }

        if (lastVowel < w.Length - 1)
        {
            return lastVowel;
        }

        char first = char.ToLowerInvariant(w[firstVowel]);
        char last = char.ToLowerInvariant(w[lastVowel]);
        char beforeFirst = firstVowel > 0 ? char.ToLowerInvariant(w[firstVowel - 1]) : '\0';
        if ((first == 'i' && beforeFirst == 'g') || (first == 'u' && beforeFirst == 'q'))
        {
            return lastVowel;
        }

        // Only open oa, oe and uy reach here, since a following consonant was handled above: old
        // rules mark the first vowel (hòa), modern rules the last (hoà).
        if (first == 'o' && last is 'a' or 'e')
        {
            return _modernToneRules ? lastVowel : firstVowel;
        }
        if (first == 'u' && last == 'y')
        {
            return _modernToneRules ? lastVowel : firstVowel;
        }

        return firstVowel;
    }

    private static bool IsSpecialVowel(char c) => "ăâêôơưĂÂÊÔƠƯ".IndexOf(c) >= 0;

    /// <summary>
    /// Maps any tone form of a vowel to the requested tone while keeping its shape and case, e.g. Ấ
    /// with Nang gives Ậ. '\0' means the character is not a vowel or the tone value is
    /// unrecognised, and ApplyTone then leaves the word alone.
    /// </summary>
    private static char GetTonedChar(char vowel, ToneType tone)
    {
        char v = char.ToLowerInvariant(vowel);
        bool upper = char.IsUpper(vowel);
        char result = v switch
        {
            'a' or 'à' or 'á' or 'ã' or 'ạ' or 'ả' => tone switch { ToneType.Flat => 'a', ToneType.Sac => 'á', ToneType.Huyen => 'à', ToneType.Hoi => 'ả', ToneType.Nga => 'ã', ToneType.Nang => 'ạ', _ => '\0' },
            'ă' or 'ắ' or 'ằ' or 'ẳ' or 'ẵ' or 'ặ' => tone switch { ToneType.Flat => 'ă', ToneType.Sac => 'ắ', ToneType.Huyen => 'ằ', ToneType.Hoi => 'ẳ', ToneType.Nga => 'ẵ', ToneType.Nang => 'ặ', _ => '\0' },
            'â' or 'ấ' or 'ầ' or 'ẩ' or 'ẫ' or 'ậ' => tone switch { ToneType.Flat => 'â', ToneType.Sac => 'ấ', ToneType.Huyen => 'ầ', ToneType.Hoi => 'ẩ', ToneType.Nga => 'ẫ', ToneType.Nang => 'ậ', _ => '\0' },
            'e' or 'è' or 'é' or 'ẹ' or 'ẻ' or 'ẽ' => tone switch { ToneType.Flat => 'e', ToneType.Sac => 'é', ToneType.Huyen => 'è', ToneType.Hoi => 'ẻ', ToneType.Nga => 'ẽ', ToneType.Nang => 'ẹ', _ => '\0' },
            'ê' or 'ế' or 'ề' or 'ể' or 'ễ' or 'ệ' => tone switch { ToneType.Flat => 'ê', ToneType.Sac => 'ế', ToneType.Huyen => 'ề', ToneType.Hoi => 'ể', ToneType.Nga => 'ễ', ToneType.Nang => 'ệ', _ => '\0' },
            'i' or 'ì' or 'í' or 'ĩ' or 'ỉ' or 'ị' => tone switch { ToneType.Flat => 'i', ToneType.Sac => 'í', ToneType.Huyen => 'ì', ToneType.Hoi => 'ỉ', ToneType.Nga => 'ĩ', ToneType.Nang => 'ị', _ => '\0' },
            'o' or 'ò' or 'ó' or 'õ' or 'ọ' or 'ỏ' => tone switch { ToneType.Flat => 'o', ToneType.Sac => 'ó', ToneType.Huyen => 'ò', ToneType.Hoi => 'ỏ', ToneType.Nga => 'õ', ToneType.Nang => 'ọ', _ => '\0' },
            'ô' or 'ố' or 'ồ' or 'ổ' or 'ỗ' or 'ộ' => tone switch { ToneType.Flat => 'ô', ToneType.Sac => 'ố', ToneType.Huyen => 'ồ', ToneType.Hoi => 'ổ', ToneType.Nga => 'ỗ', ToneType.Nang => 'ộ', _ => '\0' },
            'ơ' or 'ớ' or 'ờ' or 'ở' or 'ỡ' or 'ợ' => tone switch { ToneType.Flat => 'ơ', ToneType.Sac => 'ớ', ToneType.Huyen => 'ờ', ToneType.Hoi => 'ở', ToneType.Nga => 'ỡ', ToneType.Nang => 'ợ', _ => '\0' },
            'u' or 'ù' or 'ú' or 'ũ' or 'ụ' or 'ủ' => tone switch { ToneType.Flat => 'u', ToneType.Sac => 'ú', ToneType.Huyen => 'ù', ToneType.Hoi => 'ủ', ToneType.Nga => 'ũ', ToneType.Nang => 'ụ', _ => '\0' },
            'ư' or 'ứ' or 'ừ' or 'ử' or 'ữ' or 'ự' => tone switch { ToneType.Flat => 'ư', ToneType.Sac => 'ứ', ToneType.Huyen => 'ừ', ToneType.Hoi => 'ử', ToneType.Nga => 'ữ', ToneType.Nang => 'ự', _ => '\0' },
            'y' or 'ý' or 'ỳ' or 'ỵ' or 'ỷ' or 'ỹ' => tone switch { ToneType.Flat => 'y', ToneType.Sac => 'ý', ToneType.Huyen => 'ỳ', ToneType.Hoi => 'ỷ', ToneType.Nga => 'ỹ', ToneType.Nang => 'ỵ', _ => '\0' },
            _ => '\0',
        };
        if (result == '\0')
        {
            return '\0';
        }
        return upper ? char.ToUpperInvariant(result) : result;
    }
}
