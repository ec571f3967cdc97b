/*
 * Init-only description of a text edit: how many characters to erase, what to insert, whether to
 * swallow the key.
 */
namespace ZunKey.Core
{
    public class CompositionResult
    {
        /// <summary>
        /// Shared no-change result; its counts stay zero and its text empty.
        /// </summary>
        public static readonly CompositionResult PassThrough = new CompositionResult { ShouldReplace = false };

        public bool ShouldReplace { get; init; }
        public int BackspaceCount { get; init; }
        public string ReplacementText { get; init; } = string.Empty;
        public bool SuppressOriginalKey { get; init; }
    }
}
