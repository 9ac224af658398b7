/*
 * Reduces text to an allowed character set. HasForbiddenLetter and TamLatinDisi classify letters
 * using the Allowed ranges. Clean rebuilds the text one whitespace-separated token at a time,
 * dropping whole tokens that contain a forbidden letter and removing other disallowed characters
 * one by one.
 */
using System.Buffers;
using System.Linq;
using System.Text;

namespace GalvaRa.Core;

public static class LatinYazi
{
    public sealed record Result(string Text, int DroppedWords, int RemovedSigns);

    public const string SuppressRegex = @"[\s\S]*[\xCE\xCF\xD0-\xDF\xE0\xE1\xE3-\xED\xEE\xEF\xF0-\xF4][\s\S]*";

    /// <summary>
    /// Accepted code points are 32-126, tab, LF, CR, 160-591 and several ranges from 8208 to 8959.
    /// For example, 'é' (233) passes and 'Ж' (1046) does not.
    /// </summary>
    private static bool Allowed(int c)
    {
        return c is >= 32 and <= 126 ||
               c is 9 or 10 or 13 ||
               c is >= 160 and <= 591 ||
               c is >= 8208 and <= 8231 ||
               c is >= 8240 and <= 8286 ||
               c is >= 8304 and <= 8351 ||
               c is >= 8352 and <= 8399 ||
               c is >= 8448 and <= 8959;
    }

    private static bool LatinLetter(Rune r) => r.Value <= 591 && Allowed(r.Value) && Rune.IsLetter(r);

    public static bool HasForbiddenLetter(string text)
        => text.EnumerateRunes().Any(r => Rune.IsLetter(r) && !Allowed(r.Value));

    /// <summary>
    /// This returns true only when the text has at least one letter and none of its letters is
    /// allowed; text with no letters gives false.
    /// </summary>
    public static bool TamLatinDisi(string text)
    {
        bool seenLetter = false;

        foreach (Rune rune in text.EnumerateRunes())
        {
            if (!Rune.IsLetter(rune))
            {
                continue;
            }

            if (Allowed(rune.Value))
            {
                return false;
            }

            seenLetter = true;
        }

        return seenLetter;
    }

    public static Result Clean(string text, bool dropForbiddenWords = true)
    {
        StringBuilder sb = new(text.Length);
        int dropped = 0;
        int removed = 0;
        bool changed = false;
        int i = 0;

        while (i < text.Length)
        {
            if (char.IsWhiteSpace(text[i]))
            {
                if (Allowed(text[i]))
                {
                    sb.Append(text[i]);
                }
                else
                {
                    removed++;
                    changed = true;
                }

                i++;
                continue;
            }

            int start = i;
            while (i < text.Length && !char.IsWhiteSpace(text[i]))
            {
                i++;
            }

            string token = text[start..i];
            if (dropForbiddenWords && HasForbiddenLetter(token))
            {
                dropped++;
                changed = true;
                continue;
            }

            // Combining marks 0x300-0x36F fall outside Allowed, so they are kept only after a kept
            // letter whose value is at most 591. A mark does not reset the flag, so several marks
            // can stack on one base. Any removed character clears the flag, and the flag starts
            // false again for each token.
            bool expectingBase = false;
            foreach (Rune rune in token.EnumerateRunes())
            {
                int v = rune.Value;
                bool combining = v is >= 0x300 and <= 0x36F;
                if (Allowed(v) || (combining && expectingBase))
                {
                    sb.Append(rune.ToString());
                    if (!combining)
                    {
                        expectingBase = LatinLetter(rune);
                    }
                }
                else
                {
                    removed++;
                    changed = true;
                    expectingBase = false;
                }
            }
        }

        // Unchanged input is returned as is, without collapsing spaces or trimming.
        if (!changed)
        {
            return new Result(text, 0, 0);
        }

        string clean = sb.ToString();
        // Only double ASCII spaces are collapsed; for example, the spaces left around a dropped
        // word become one. Other whitespace stays.
        while (clean.Contains("  ", StringComparison.Ordinal))
        {
            clean = clean.Replace("  ", " ", StringComparison.Ordinal);
        }

        return new Result(clean.Trim(), dropped, removed);
    }
}
