namespace PelriTo.Server.Services;

/// <summary>
/// Carves a search question or an indexed line into the words SelvaVel keeps records under.
/// </summary>
internal static class SelvaVelWords
{
    /// <summary>Shortest word that is kept.</summary>
    internal const int MinWordLength = 2;

    /// <summary>Longest word that is kept whole.</summary>
    internal const int MaxWordLength = 30;

    /// <summary>Words too common to search for.</summary>
    private static readonly HashSet<string> NoiseWords = new(StringComparer.Ordinal)
    {
        "about", "after", "also", "all", "an", "and", "any",
        "another", "are", "as", "at", "be", "been", "before", "between",
        "by", "but", "both", "do", "does", "each", "else", "for",
        "from", "has", "had", "have", "he", "her", "here", "him",
        "his", "himself", "how", "if", "is", "in", "into", "it",
        "its", "just", "make", "many", "more", "most", "much", "must",
        "me", "my", "might", "never", "no", "now", "our", "out",
        "of", "or", "other", "over", "on", "only", "still", "since",
        "said", "same", "such", "see", "should", "so", "some", "than",
        "that", "the", "them", "then", "they", "their", "there", "these",
        "this", "those", "through", "to", "too", "under", "up", "use",
        "way", "was", "want", "we", "were", "what", "when", "where",
        "which", "while", "who", "with", "would", "you", "your",
    };

    /// <summary>ASCII letters, digits and _ ` ' . @.</summary>
    internal static bool IsWordChar(char ch) =>
        char.IsAsciiLetter(ch) || ch is '_' or '`' or '\'' or '.' or '@' || ch is >= '0' and <= '9';

    /// <summary>Stop check on an ALREADY-cleaned, lowercased word.</summary>
    internal static bool IsNoiseWord(string lowerWord) => NoiseWords.Contains(lowerWord);

    /// <summary>
    /// Lowercase and cut anything longer than 30 characters down to 29 + '#'.
    /// </summary>
    internal static string NormalizeWord(string word)
    {
        string normalized = word.ToLowerInvariant();
        // '#' is never a word character, so a cut word cannot equal a real token. A 35-character
        // word becomes its first 29 characters plus '#', 30 in all. A 30-character word is kept
        // unchanged.
        return normalized.Length <= MaxWordLength ? normalized : normalized[..(MaxWordLength - 1)] + '#';
    }

    /// <summary>
    /// Tokens, token cleanup, then the stop check. <paramref name="ignored"/>
    /// collects a human reason for each dropped word, for the diagnostic line only.
    /// </summary>
    internal static List<string> QueryWords(string text, List<string>? ignored = null)
    {
        List<string> words = [];
        foreach (string token in Tokens(text))
        {
            AddTokenWords(token, withParts: false, words);
        }

        // This runs after tokenizing, so parts and whole words are filtered alike. Returned words
        // keep their case and length. Only the noise check lowercases.
        words.RemoveAll(word =>
        {
            string? reason = word.Length < MinWordLength ? "1 char"
                : IsNoiseWord(word.ToLowerInvariant()) ? "noise word" : null;
            if (reason is not null && ignored is not null)
            {
                string label = word.ToLowerInvariant() + " (" + reason + ")";
                // Each reason is listed once, however often the word recurs.
                if (!ignored.Contains(label))
                {
                    ignored.Add(label);
                }
            }

            return reason is not null;
        });
        return words;
    }

    /// <summary>
    /// Words of one indexed line: no noise check. Words come back normalized and ready to write.
    /// </summary>
    internal static void LineWords(string line, List<string> into)
    {
        into.Clear();
        foreach (string token in Tokens(line))
        {
            AddTokenWords(token, withParts: true, into);
        }

        // Index lines keep noise words. Only queries drop them.
        into.RemoveAll(word => word.Length < MinWordLength);
        for (int i = 0; i < into.Count; i++)
        {
            into[i] = NormalizeWord(into[i]);
        }
    }

    /// <summary>The runs of word characters in the text.</summary>
    private static IEnumerable<string> Tokens(string text)
    {
        int start = -1;
        // The loop runs one past the end so that a token reaching the end of the text is still
        // yielded.
        for (int i = 0; i <= text.Length; i++)
        {
            bool inToken = i < text.Length && IsWordChar(text[i]);
            if (inToken)
            {
                if (start < 0)
                {
                    start = i;
                }

                continue;
            }

            if (start >= 0)
            {
                yield return text[start..i];
                start = -1;
            }
        }
    }

    /// <summary>Adds the words of one token.</summary>
    private static void AddTokenWords(string token, bool withParts, List<string> into)
    {
        // A leading dot is dropped: ".net" becomes "net".
        string word = token.TrimStart('.');
        if (word.Length < MinWordLength)
        {
            AddShort(word, into);
            return;
        }

        bool hadTick = word.Contains('\'');
        if (!word.Contains('.'))
        {
            // Apostrophe parts are added only in index mode. In index mode "don't" yields "don"
            // and "don't". The one-letter "t" is dropped. A query keeps only "don't".
            AddWord(word, noParts: !(withParts && SplitsOnTick(hadTick, word)), into);
            return;
        }

        // For example, "log.txt." becomes "log.txt".
        word = Clean(word).Trim('.');
        if (word.Length < MinWordLength)
        {
            AddShort(word, into);
            return;
        }

        if (word.Contains('.'))
        {
            // Dotted words: the parts are added in index mode or after a double dot; the whole
            // word is kept unless it holds a double dot.
            bool doubleDot = word.Contains("..", StringComparison.Ordinal);
            // In index mode "ab.cd@ef" yields ab, cd, ef and the whole word. A query keeps only
            // "ab.cd@ef". The query "ab..cd" yields ab and cd.
            if (withParts || doubleDot)
            {
                foreach (string part in word.Split(['.', '@'], StringSplitOptions.RemoveEmptyEntries))
                {
                    AddWord(part, !(withParts && SplitsOnTick(part.Contains('\''), part)), into);
                }
            }

            if (!doubleDot)
            {
                AddWord(word, noParts: true, into);
            }
        }
        else
        {
            // The dots were only at the edges and are gone after Clean and Trim. The apostrophe
            // test uses the token as it was before cleaning.
            AddWord(word, noParts: !(withParts && hadTick && HasInnerTick(word)), into);
        }
    }

    /// <summary>
    /// True when a word that had an apostrophe still has one inside it; a word longer than
    /// the maximum length is cleaned first.
    /// </summary>
    private static bool SplitsOnTick(bool hadRealTick, string word) =>
        hadRealTick && HasInnerTick(word.Length > MaxWordLength ? Clean(word) : word);

    /// <summary>True when an apostrophe remains once the outer ones are trimmed.</summary>
    private static bool HasInnerTick(string word) => word.Trim('\'').Contains('\'');

    private static void AddWord(string word, bool noParts, List<string> into)
    {
        if (word.Length < MinWordLength)
        {
            AddShort(word, into);
            return;
        }

        string cleaned = Clean(word);
        // Clean can leave a single character: "'a" becomes "a".
        if (cleaned.Length < MinWordLength)
        {
            AddShort(cleaned, into);
            return;
        }

        if (!noParts)
        {
            // Backticks have already become apostrophes, so both split the word.
            foreach (string part in cleaned.Split('\'', StringSplitOptions.RemoveEmptyEntries))
            {
                if (part.Length >= MinWordLength)
                {
                    string cleanedPart = Clean(part);
                    if (cleanedPart is not null && cleanedPart.Length >= MinWordLength)
                    {
                        into.Add(cleanedPart);
                    }
                }
            }
        }

        // The whole word always follows its parts.
        into.Add(cleaned);
    }

    /// <summary>
    /// A short word is kept when it starts with an ASCII letter or digit.
    /// </summary>
    private static void AddShort(string word, List<string> into)
    {
        // Both callers remove words shorter than MinWordLength. A short word is added here only so
        // that QueryWords can report it as "1 char".
        if (word.Length > 0 && char.IsAsciiLetterOrDigit(word[0]))
        {
            into.Add(word);
        }
    }

    /// <summary>Strips a leading ' or ` and a trailing ' . @ _ ` while at least two characters remain.</summary>
    private static string Clean(string word)
    {
        int start = 0;
        int end = word.Length;
        while (end - start >= MinWordLength && (word[start] is '\'' or '`'))
        {
            start++;
        }

        // "'hello'." becomes "hello". Each strip needs two characters left before it, so at least
        // one always remains.
        while (end - start >= MinWordLength && word[end - 1] is '\'' or '.' or '@' or '_' or '`')
        {
            end--;
        }

        string stripped = start == 0 && end == word.Length ? word : word[start..end];
        // This runs after the edges are trimmed, so only inner backticks are left to become
        // apostrophes. A word with a backtick then matches the same word written with an
        // apostrophe.
        return stripped.Replace('`', '\'');
    }
}
