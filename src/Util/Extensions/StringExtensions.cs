namespace Galroza.Util.Extensions
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string text) => string.IsNullOrEmpty(text);

        /// <summary>
        /// Null counts as length 0 here and in the next two checks. So null is ShorterThan(1) and
        /// IsLength(0).
        /// </summary>
        public static bool LongerThan(this string text, int length) => (text?.Length ?? 0) > length;

        public static bool ShorterThan(this string text, int length) => (text?.Length ?? 0) < length;

        public static bool IsLength(this string text, int length) => (text?.Length ?? 0) == length;

        /// <summary>
        ///     The text without its last character ("" stays "").
        /// </summary>
        public static string DropLastLetter(this string text) => string.IsNullOrEmpty(text) ? "" : text.Substring(0, text.Length - 1);

        /// <summary>
        ///     The text with the first letter of its first word in upper case and the rest of that word in lower case,
        ///     e.g. "jOHN smith" becomes "John smith".
        /// </summary>
        public static string TitleCaseFirstWord(this string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                // Null and "" come back unchanged, and null stays null.
                return text;
            }

            var start = 0;
            while (start < text.Length && char.IsWhiteSpace(text[start]))
            {
                start++;
            }

            // All whitespace means there is no word to change.
            if (start == text.Length)
            {
                return text;
            }

            var end = start;
            while (end < text.Length && !char.IsWhiteSpace(text[end]))
            {
                end++;
            }

            var word = text.Substring(start, end - start);
            // Invariant casing keeps the result the same in every culture; a one-letter word is
            // just upper-cased.
            var titleCased = char.ToUpperInvariant(word[0]) + word.Substring(1).ToLowerInvariant();
            // Leading whitespace and everything after the first word are kept as they were.
            return text.Substring(0, start) + titleCased + text.Substring(end);
        }

        /// <summary>
        ///     Writes <paramref name="contents" /> to the file and flushes it through to the disk before returning,
        ///     so a crash or power loss right after doesn't leave a half-written file.
        /// </summary>
        public static void WriteAllTextFlushed(this string fileName, string contents)
        {
            // Create truncates an existing file and WriteThrough bypasses the OS write cache.
            // FileShare.None keeps other openers out while writing.
            using var stream = new System.IO.FileStream(fileName, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 4096, System.IO.FileOptions.WriteThrough);
            using var writer = new System.IO.StreamWriter(stream);
            writer.Write(contents);
            // The writer is flushed first so its buffered text reaches the stream. Then
            // Flush(true) pushes the stream through to the disk.
            writer.Flush();
            stream.Flush(true);
        }
    }
}
