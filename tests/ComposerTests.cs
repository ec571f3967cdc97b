/*
 * Runs VietnameseComposer on key strings and rebuilds what the screen would show from each result,
 * then checks the text for every input method, the tone placement styles, undo by repeated keys,
 * the restore and free marking options, and VietnameseSyllable.IsValid.
 */
using ZunKey.Core;

namespace ZunKey.Tests;

/// <summary>
/// Drives the composer the way the Mac app's event tap does: space commits the word, '\b' is the
/// backspace key, and every result is applied to a screen string.
/// </summary>
public class ComposerTests
{
    /// <summary>
    /// restore defaults to true here, so tests that expect converted invalid words must pass false.
    /// </summary>
    internal static string Type(InputMethod method, string keys, bool modern = false, bool restore = true, bool freeMarking = true)
    {
        var composer = new VietnameseComposer();
        composer.SetConfig(method, modern, freeMarking, restore);
        string screen = "";
        foreach (char key in keys)
        {
            var result = key == ' ' ? composer.Commit() : key == '\b' ? composer.Backspace() : composer.Feed(key);
            // A replacement drops BackspaceCount characters from the end before adding its text.
            if (result.ShouldReplace) screen = screen[..^result.BackspaceCount] + result.ReplacementText;
            // An unreplaced key is typed as is, and an unreplaced backspace deletes one character.
            // A space is always added, even after the commit replaced the word.
            if (!result.ShouldReplace || key == ' ') screen = key == '\b' ? screen[..^1] : screen + key;
        }
        return screen;
    }

    [Theory]
    [InlineData(InputMethod.Telex, "tieengs vieetj", "tiếng việt")]
    [InlineData(InputMethod.VNI, "Vie6t5 d9u7o7ng2", "Việt đường")]
    [InlineData(InputMethod.VIQR, "Vie^.t", "Việt")]
    [InlineData(InputMethod.VIQR, "Vie\\^t", "Vie^t")]
    public void TypesEachMethod(InputMethod method, string keys, string expected) => Assert.Equal(expected, Type(method, keys));

    [Theory]
    [InlineData(true, "text ", "text ")]
    [InlineData(false, "text ", "tẽt ")]
    public void RestoresInvalidWordsOnlyWhenOn(bool restore, string keys, string expected) => Assert.Equal(expected, Type(InputMethod.Telex, keys, restore: restore));

    /// <summary>
    /// Modern placement moves the tone only in open "oa" and "uy"; "toàn", "quá" and "đường" are
    /// the same either way.
    /// </summary>
    [Theory]
    [InlineData(false, "hoaf", "hòa")]
    [InlineData(true, "hoaf", "hoà")]
    [InlineData(false, "thuyr", "thủy")]
    [InlineData(true, "thuyr", "thuỷ")]
    [InlineData(true, "toanf", "toàn")]
    [InlineData(true, "quas", "quá")]
    [InlineData(true, "dduwowngf", "đường")]
    public void PlacesTonesClassicOrModern(bool modern, string keys, string expected) => Assert.Equal(expected, Type(InputMethod.Telex, keys, modern));

    [Fact]
    public void BackspaceReplacesTheTone() => Assert.Equal("hò", Type(InputMethod.Telex, "hoanf\b\b"));

    /// <summary>
    /// A repeated modifier undoes the mark and is then typed literally: "aa" is "â", "aaa" is "aa",
    /// and "dddd" goes đ, dd, ddd.
    /// </summary>
    [Theory]
    [InlineData("aaa", "aa")]
    [InlineData("dddd", "ddd")]
    [InlineData("ww", "w")]
    [InlineData("tass", "tas")]
    [InlineData("tuowww", "tuow")]
    public void RepeatKeysUndoThenTypeLiterally(string keys, string expected) => Assert.Equal(expected, Type(InputMethod.Telex, keys));

    [Theory]
    [InlineData("[", "ư")]
    [InlineData("[[", "[")]
    [InlineData("[[[", "[[")]
    public void TelexBracketsGiveHornedLetters(string keys, string expected) => Assert.Equal(expected, Type(InputMethod.Telex, keys));

    /// <summary>
    /// A tone key after a final consonant stays literal here ("toans", "toan1"), while "tois" still
    /// marks. The "dd" and "d9" strokes still apply.
    /// </summary>
    [Theory]
    [InlineData(InputMethod.Telex, "toans", "toans")]
    [InlineData(InputMethod.Telex, "tois", "tói")]
    [InlineData(InputMethod.Telex, "ddi", "đi")]
    [InlineData(InputMethod.VNI, "toan1", "toan1")]
    [InlineData(InputMethod.VNI, "d9i", "đi")]
    public void WithoutFreeMarkingModifiersFollowOnlyVowels(InputMethod method, string keys, string expected) => Assert.Equal(expected, Type(method, keys, freeMarking: false));

    /// <summary>
    /// The cases cover spelling rules (k before e but not a, ngh and g before e) and tone with
    /// final t. An empty string is not a syllable.
    /// </summary>
    [Theory]
    [InlineData("tiếng", true)]
    [InlineData("qua", true)]
    [InlineData("giêng", true)]
    [InlineData("quýt", true)]
    [InlineData("nghe", true)]
    [InlineData("ngha", false)]
    [InlineData("ge", false)]
    [InlineData("ke", true)]
    [InlineData("ka", false)]
    [InlineData("ce", false)]
    [InlineData("tát", true)]
    [InlineData("tàt", false)]
    [InlineData("bây", true)]
    [InlineData("ăi", false)]
    [InlineData("qa", false)]
    [InlineData("fa", false)]
    [InlineData("", false)]
    public void ChecksSyllables(string text, bool valid) => Assert.Equal(valid, VietnameseSyllable.IsValid(text));
}
