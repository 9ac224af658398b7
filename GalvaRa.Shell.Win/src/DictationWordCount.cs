/*
 * Counts words as runs of non-separator characters in one pass, adding one at each run's first
 * character.
 */
namespace GalvaRa.Shell.Win;

internal static class DictationWordCount
{
    public static int Count(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        var words = 0;
        var inWord = false;
        foreach (var character in text)
        {
            // Only these six ASCII characters separate words, so "a  b\n" counts 2.
            var space = character is ' ' or '\t' or '\r' or '\n' or '\f' or '\v';
            if (!space && !inWord) words++;
            inWord = !space;
        }
        return words;
    }
}
