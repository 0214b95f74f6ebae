using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Organizator.Services;

/// <summary>
/// Tells whether what was heard is just a spoken reply read back, and splits a reply into per-language segments.
/// </summary>
internal static class SpokenReply
{
    /// <summary>Is what was heard just the reply read back?</summary>
    public static bool Matches(string reply, IEnumerable<string> spoken)
    {
        List<string> words = Words(reply);
        List<string> heard = [.. spoken.SelectMany(Words)];
        // Nothing heard, or a reply with no words, never counts as a match.
        if (heard.Count == 0 || words.Count == 0)
            return false;
        // With a ten-word reply, at least seven words must be heard, and at least 85% of them must
        // be reply words.
        HashSet<string> replyWords = new(words, StringComparer.Ordinal);
        // Roughly the reply back, with nothing else in it: almost every heard word is one of the reply's.
        return (double) heard.Count(replyWords.Contains) / heard.Count >= 0.85 && heard.Count >= words.Count * .7;
    }

    /// <summary>One language at a time, at most ten segments, each text clipped.</summary>
    public static JsonArray Segments(string reply, string? lang)
    {
        string said = Regex.Replace(reply.Replace("\r", ""), @"^\s*[-•]\s+", "", RegexOptions.Multiline)
            .Replace("*", "").Replace("`", "");
        List<(string Lang, string Text)> parts = [];
        foreach (string sentence in Sentence.Split(said))
        {
            string part = Speech.Clean(sentence, null, 800);
            if (part.Length is 0)
                continue;
            // A caller's "en" forces English; otherwise a tie in marker counts goes to French.
            string l = lang is "en" ? "en" : EnglishMark.Matches(part).Count > FrenchMark.Matches(part).Count ? "en" : "fr";
            // Neighbouring sentences in the same language merge, so the ten-segment cap counts
            // language switches, not sentences.
            if (parts.Count > 0 && parts[^1].Lang == l)
                parts[^1] = (l, parts[^1].Text + " " + part);
            else
                parts.Add((l, part));
        }
        JsonArray segments = [];
        foreach (var (l, text) in parts.Take(10))
            segments.Add(new JsonObject { ["lang"] = l, ["text"] = LJ.Clip(text, 1200) });
        return segments;
    }

    /// <summary>
    /// Case is dropped and curly apostrophes become straight ones, so "L’heure" and "l'heure" count
    /// as the same word.
    /// </summary>
    static List<string> Words(string text) => [.. Word.Matches(text ?? "").Select(m => m.Value.ToLowerInvariant().Replace('’', '\''))];
    static readonly Regex Word = new(@"\p{L}+(?:['’]\p{L}+)*", RegexOptions.CultureInvariant);
    static readonly Regex Sentence = new(@"(?<=[.!?…:;])\s+|\n+", RegexOptions.CultureInvariant);
    static readonly Regex FrenchMark = new(@"[àâçéèêëîïôûùœ]|\b(?:le|la|les|des|du|une?|est|et|que|qui|pour|avec|dans|vous|tu|je|il|on|ce|cette|ça|pas|mais|ou|où|si|au|aux|sur|par|plus|très|quand|comme|c['’]est|qu['’]|l['’]|d['’])\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex EnglishMark = new(@"\b(?:the|is|are|you|i|to|of|and|it|that|with|for|when|have|has|was|were|this|what|your|my|do|does|did|can|will|would)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

}
