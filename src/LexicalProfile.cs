using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Organizator.Services;

/// <summary>
/// The vocabulary footprint of an English text, measured against the CEFR-J word list, a
/// six-level inventory of word types. Read against the level the author announced, it shows
/// whether the text draws on words above that level or outside the list altogether.
///
/// Levels: A1, A2, B1, B2, C1, C2. A token the list does not carry is counted as off list. The
/// shares are fractions of the counted tokens, so texts of different length compare on the same
/// scale. Normalization: case folded, curly apostrophes straightened, contractions split into
/// their words. Numbers are not counted, and a capitalized word inside a sentence is taken as a
/// proper noun and skipped.
/// </summary>
public static class LexicalProfile
{
    public static readonly string[] Levels = ["A1", "A2", "B1", "B2", "C1", "C2"];

    private static readonly Lazy<Dictionary<string,int>> Words = new(Load);
    private static readonly Regex Token = new(@"[A-Za-z]+(?:['’][A-Za-z]+)*|\d+(?:[.,:]\d+)*|[.!?]",
        RegexOptions.CultureInvariant);

    public sealed record Profile(int Tokens, double[] Shares, double OffList, string Level95,
        IReadOnlyList<string> Above);

    /// <summary>Irregular inflections mapped to the form the list stores: went for go, people
    /// for person.</summary>
    private static readonly Dictionary<string,string> Irregular = BuildIrregular();

    public static Profile? Of(string text, string? target = null)
    {
        var perLevel = new int[Levels.Length];
        int off = 0, tokens = 0;
        var above = new List<string>();
        // A null or unrecognized target gives -1, which turns off the above-level sampling.
        int targetRank = Array.IndexOf(Levels, target ?? "");
        bool sentenceStart = true;
        foreach (Match m in Token.Matches(text ?? ""))
        {
            string tok = m.Value;
            if (tok is "." or "!" or "?") { sentenceStart = true; continue; }
            // Numbers are not counted.
            if (char.IsDigit(tok[0])) { sentenceStart = false; continue; }
            bool properNoun = char.IsUpper(tok[0]) && !sentenceStart && tok != "I" && !tok.StartsWith("I'") && !tok.StartsWith("I’");
            sentenceStart = false;
            if (properNoun) continue;
            // Split looks only for the straight apostrophe, so curly ones are straightened first.
            foreach (string piece in Split(tok.ToLowerInvariant().Replace('’', '\'')))
            {
                int rank = LevelOf(piece);
                // This is a capitalized word at a sentence start that the list does not carry. It
                // is taken as a name and counted neither as a token nor as off list.
                if (rank < 0 && char.IsUpper(tok[0])) continue; // unmatched proper name
                tokens++;
                // Off-list words join the same sample as above-level words, even without a target.
                // The sample keeps at most 12 distinct words, in order of first appearance.
                if (rank < 0) { off++; if (above.Count < 12 && !above.Contains(piece)) above.Add(piece); }
                else
                {
                    perLevel[rank]++;
                    if (targetRank >= 0 && rank > targetRank && above.Count < 12 && !above.Contains(piece))
                        above.Add(piece);
                }
            }
        }
        // Too few tokens to profile.
        if (tokens < 20) return null;
        // Shares are rounded to three decimals, so together with the off-list share they may not
        // sum to exactly 1.
        double[] shares = perLevel.Select(n => Math.Round((double)n / tokens, 3)).ToArray();
        // Off-list tokens count toward the total but never toward seen. So when more than 5 % of
        // tokens are off list, no level reaches 95 % and the result stays C2+. With 100 tokens and
        // 6 off list, seen tops out at 94, which is below 95.
        string level95 = "C2+"; int seen = 0;
        for (int i = 0; i < Levels.Length; i++)
        {
            seen += perLevel[i];
            if (seen >= 0.95 * tokens) { level95 = Levels[i]; break; }
        }
        return new Profile(tokens, shares, Math.Round((double)off / tokens, 3), level95, above);
    }

    public static JsonObject ToJson(Profile p) => new()
    {
        ["tokens"] = p.Tokens,
        ["level95"] = p.Level95,
        ["shares"] = new JsonObject(Levels.Select((l, i) => new KeyValuePair<string, JsonNode?>(l, p.Shares[i]))),
        ["offList"] = p.OffList,
        ["above"] = new JsonArray([.. p.Above.Select(w => (JsonNode?)w)])
    };

    /// <summary>The CEFR-J level of a word, trying its inflected forms in turn: -1 when the list
    /// does not carry it.</summary>
    public static int LevelOf(string word)
    {
        var dict = Words.Value;
        // The first form found wins, and the word itself is tried first. So a listed inflection
        // keeps its own level over its stem's level.
        foreach (string form in Forms(word))
            if (dict.TryGetValue(form, out int rank)) return rank;
        return -1;
    }

    /// <summary>Splits a contraction into its words: n't becomes not after its verb (won't → will
    /// not, can't → can not, shan't → shall not), 're and 'm become be, 'll will, 've have, 'd
    /// would; any other clitic is dropped.</summary>
    private static IEnumerable<string> Split(string word)
    {
        int i = word.IndexOf('\'');
        if (i < 0) { yield return word; yield break; }
        string stem = word[..i], after = word[(i + 1)..];
        // can't would strip to "ca" and won't to "wo", so these stems are mapped by name. Other
        // stems drop their final n: don't gives do and not.
        if (after == "t" && stem.EndsWith('n'))
        {
            yield return stem switch
            {
                "can" => "can",
                "won" => "will",
                "shan" => "shall",
                _ => stem[..^1]
            };
            yield return "not";
            yield break;
        }
        // Any other clitic, such as 's, leaves only its stem: it's gives it.
        if (stem.Length > 0) yield return stem;
        switch (after)
        {
            case "re" or "m": yield return "be"; break;
            case "ll": yield return "will"; break;
            case "ve": yield return "have"; break;
            case "d": yield return "would"; break;
        }
    }

    private static IEnumerable<string> Forms(string w)
    {
        yield return w;
        if (Irregular.TryGetValue(w, out string? bare)) yield return bare;
        // Words of three letters or fewer are matched only as they stand or through the irregular
        // table.
        if (w.Length <= 3) yield break;
        if (w.EndsWith("ies", StringComparison.Ordinal)) yield return w[..^3] + "y";
        if (w.EndsWith("ves", StringComparison.Ordinal)) { yield return w[..^3] + "f"; yield return w[..^3] + "fe"; }
        if (w.EndsWith("es", StringComparison.Ordinal)) yield return w[..^2];
        // The ss guard keeps words like class whole instead of yielding "clas".
        if (w.EndsWith('s') && !w.EndsWith("ss", StringComparison.Ordinal)) yield return w[..^1];
        if (w.EndsWith("ied", StringComparison.Ordinal)) yield return w[..^3] + "y";
        if (w.EndsWith("ed", StringComparison.Ordinal))
        {
            string stem = w[..^2];
            yield return stem; yield return stem + "e";
            // Doubled consonant: stopped gives stopp, then stop.
            if (stem.Length > 2 && stem[^1] == stem[^2]) yield return stem[..^1];
        }
        // The length guard keeps short words such as bring from being stripped to a two-letter
        // stem.
        if (w.EndsWith("ing", StringComparison.Ordinal) && w.Length > 5)
        {
            string stem = w[..^3];
            yield return stem; yield return stem + "e"; // having → have, making → make
            if (stem.Length > 2 && stem[^1] == stem[^2]) yield return stem[..^1]; // running → run
            if (stem.EndsWith('y')) yield return stem[..^1] + "ie"; // untying → untie
        }
        // A comparative or superlative strips to its stem.
        foreach (string ending in new[] { "est", "er" })
        {
            if (w.EndsWith(ending, StringComparison.Ordinal) && w.Length > ending.Length + 2)
            {
                string stem = w[..^ending.Length];
                yield return stem; yield return stem + "e";
                if (stem.EndsWith('i')) yield return stem[..^1] + "y"; // happiest, easier
                if (stem.Length > 2 && stem[^1] == stem[^2]) yield return stem[..^1]; // biggest
            }
        }
        // The length guard leaves short words such as early and only unstripped.
        if (w.EndsWith("ly", StringComparison.Ordinal) && w.Length > 5)
        {
            yield return w[..^2]; // clearly → clear
            if (w.EndsWith("ily", StringComparison.Ordinal)) yield return w[..^3] + "y"; // easily → easy
            if (w.EndsWith("ally", StringComparison.Ordinal)) yield return w[..^4]; // basically, tragically
        }
    }

    private static Dictionary<string,int> Load()
    {
        var d = new Dictionary<string,int>(StringComparer.Ordinal);
        using Stream? s = typeof(LexicalProfile).Assembly.GetManifestResourceStream("data/cefrj.tsv");
        // Without the resource the list is empty, so every word counts as off list.
        if (s == null) return d;
        using var r = new StreamReader(s, Encoding.UTF8);
        string? line;
        while ((line = r.ReadLine()) != null)
        {
            if (line.Length == 0 || line[0] == '#') continue;
            int tab = line.IndexOf('\t');
            // The word must be non-empty, and the text after the tab must name one of the six
            // levels exactly, or the line is skipped. A repeated word keeps its last level.
            int rank = tab > 0 ? Array.IndexOf(Levels, line[(tab + 1)..].Trim()) : -1;
            if (rank < 0) continue;
            // Lookups use lowercased forms with ordinal comparison, so only lowercase entries can
            // match.
            d[line[..tab]] = rank;
        }
        return d;
    }

    /// <summary>Irregular past tenses, participles, plurals and comparisons, each mapped to its
    /// bare form.</summary>
    private static Dictionary<string,string> BuildIrregular()
    {
        var d = new Dictionary<string,string>(StringComparer.Ordinal);
        foreach (string line in ("""
            am be|is be|are be|was be|were be|been be|being be|has have|had have|having have|does do|did do|done do|doing do|
            went go|gone go|goes go|going go|using use|saw see|seen see|took take|taken take|made make|came come|got get|gotten get|
            gave give|given give|knew know|known know|thought think|told tell|said say|says say|found find|left leave|
            felt feel|kept keep|brought bring|bought buy|began begin|begun begin|ran run|wrote write|written write|
            spoke speak|spoken speak|stood stand|understood understand|heard hear|met meet|paid pay|sent send|
            spent spend|built build|lost lose|held hold|led lead|read read|sat sit|won win|taught teach|caught catch|
            fell fall|fallen fall|chose choose|chosen choose|drove drive|driven drive|ate eat|eaten eat|drank drink|
            drunk drink|forgot forget|forgotten forget|broke break|broken break|grew grow|grown grow|threw throw|
            thrown throw|flew fly|flown fly|wore wear|worn wear|sold sell|slept sleep|meant mean|lent lend|
            rose rise|risen rise|shook shake|shaken shake|hid hide|hidden hide|bit bite|bitten bite|fed feed|
            fought fight|sought seek|dealt deal|swam swim|sang sing|sung sing|rang ring|rung ring|drew draw|
            drawn draw|froze freeze|frozen freeze|stole steal|stolen steal|woke wake|woken wake|hung hang|
            laid lay|lain lie|lay lie|lying lie|dying die|tying tie|became become|overcame overcome|undertook undertake|withdrew withdraw|
            men man|women woman|children child|people person|feet foot|teeth tooth|mice mouse|geese goose|
            lives life|wives wife|knives knife|leaves leaf|halves half|shelves shelf|analyses analysis|crises crisis|
            criteria criterion|phenomena phenomenon|better good|best good|worse bad|worst bad|further far|
            furthest far|farther far|less little|least little|more many|most many|
            """).Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] v = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Entries that are not exactly two words are skipped. A repeated key keeps its last
            // mapping, so lay maps to lie, not to itself.
            if (v.Length == 2) d[v[0]] = v[1];
        }
        return d;
    }

    /// <summary>How far the measured level of a text lies from the level its author announced,
    /// in levels: positive above the announcement, negative below, clamped to three either way.
    /// C2+ counts as one level above C2; 0 when either level is unknown.</summary>
    public static int Gap(string level95, string announced)
    {
        // C2+ ranks 6, one past C2.
        int measured = level95 == "C2+" ? Levels.Length : Array.IndexOf(Levels, level95);
        int against = Array.IndexOf(Levels, announced);
        // With C2+ (6) measured against A2 (1), the gap of 5 clamps to 3.
        return measured >= 0 && against >= 0 ? Math.Clamp(measured - against, -3, 3) : 0;
    }

    /// <summary>The profile as a readable line: the share of each level, the off-list share and
    /// the level that covers 95 % of the words.</summary>
    internal static string Describe(Profile p) =>
        string.Join(", ", Levels.Select((l, i) => $"{l} {(p.Shares[i] * 100).ToString("0", CultureInfo.InvariantCulture)} %")) +
        $", hors liste {(p.OffList * 100).ToString("0", CultureInfo.InvariantCulture)} % ; 95 % des mots au niveau {p.Level95}";
}
