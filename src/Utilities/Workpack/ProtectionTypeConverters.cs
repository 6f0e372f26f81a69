using System.Text.RegularExpressions;

namespace LorraTix.Utilities.Workpack;

public static class ProtectionTypeConverters
{
    /// <summary>
    /// One entry per code: the pattern (lower case) that a marking fragment must match to yield
    /// the code. Order matters, because earlier patterns win: "dip" before "d", "ec" before "e",
    /// "op" before "o". Level letters (a/b/c), pressurisation kinds (x/y/z) and a trailing dust
    /// "d" are swallowed by the pattern of the code they belong to.
    /// </summary>
    private static readonly (string Code, string Pattern)[] Rules =
    [
        ("op", "op(?:is|pr|sh)?"),
        ("DIP", "dip[ab]?"),
        ("nL", "nl"),
        ("nR", "nr"),
        ("nA", "n[ac]?c?|ec"), // Ex ec replaced Ex nA/nC, so both map to nA.
        ("d", "d[abc]?"),
        ("e", "e[ab]?"),
        ("i", "i[abc]?d?"),
        ("m", "m[abc]?d?"),
        ("o", "o[abc]?"),
        ("p", "p[xyz]?[abc]?d?"),
        ("q", "q"),
        ("s", "s[abc]?"),
        ("t", "t[abc]?d?"),
    ];

    /// <summary>
    /// A whole token must be a run of rule patterns, so "de" gives d and e while words such as
    /// "gibberish" match nothing and are ignored.
    /// </summary>
    private static readonly Regex TokenGrammar = new(
        "^(?:" + string.Join("|", Rules.Select((rule, k) => $"(?<c{k}>{rule.Pattern})")) + ")+$");

    /// <summary>
    /// Parts of a marking that are not protection types but would otherwise parse as one: the
    /// "Ex" prefix, IP ratings (IP66), gas groups (IIC) and temperature classes (T4, T135°C).
    /// An equipment protection level right after a group or class goes too, so the "Db" in
    /// "Ex tb IIIC T85°C Db" is not read as flameproof db.
    /// </summary>
    private static readonly Regex Noise = new(
        @"\bex\b|\bip\s*\d+|(?:\bii+[abc]?\b|\bt\d+(?:\s*°?\s*c\b)?)(?:\s+[gdm][abc]\b)?");

    private static readonly Regex NonLetters = new("[^a-z]+");

    // "op is" -> "opis", and a lone level letter written apart joins its code: "n l" -> "nl".
    private static readonly Regex SplitOp = new(@"\bop\s+(is|pr|sh)\b");
    private static readonly Regex SplitLevel = new(@"\b([a-z])\s+([abclr])\b");

    private static readonly Regex NonIncendive = new(@"non[\s-]*incendive");

    /// <summary>
    /// Every code CreateFromString can return. A new list is returned on each call, so callers
    /// may keep or change it.
    /// </summary>
    public static List<string> GetProtectionTypes() =>
        ["d", "e", "i", "m", "n", "nA", "nL", "nR", "o", "op", "p", "q", "s", "t", "DIP"];

    /// <summary>
    /// Reads protection-type codes out of free-text Ex marking, e.g. "Ex db eb [ia] IIC T4" gives
    /// d, e and i. Codes come back in order of appearance without duplicates. Null, empty or
    /// unreadable text gives an empty list.
    /// </summary>
    public static List<string> CreateFromString(string? marking)
    {
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(marking))
            return result;

        var text = marking.ToLowerInvariant();

        // Simple apparatus is treated as intrinsically safe, whatever else the text says.
        if (text.Contains("simple"))
            return ["i"];
        if (NonIncendive.IsMatch(text))
            return ["n", "i"];

        text = Noise.Replace(text, " ");
        text = NonLetters.Replace(text, " ");
        text = SplitOp.Replace(text, "op$1");
        text = SplitLevel.Replace(text, "$1$2");

        foreach (var token in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var match = TokenGrammar.Match(token);
            if (!match.Success)
                continue;

            var codes = Rules
                .SelectMany((rule, k) => match.Groups[$"c{k}"].Captures.Select(c => (c.Index, rule.Code)))
                .OrderBy(c => c.Index)
                .Select(c => c.Code);

            foreach (var code in codes)
            {
                AddOnce(result, code);
                // Energy-limited nL equipment is inspected as intrinsically safe.
                if (code == "nL")
                    AddOnce(result, "i");
            }
        }

        return result;
    }

    private static void AddOnce(List<string> list, string code)
    {
        if (!list.Contains(code))
            list.Add(code);
    }
}
