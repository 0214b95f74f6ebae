using System.Text.RegularExpressions;

namespace Organizator.Services;

/// <summary>Les niveaux du CECRL (A1 à C2, un « + » facultatif) dans les consignes.</summary>
internal static class Levels
{
    static readonly Regex Cefr = new(@"\b([ABC][12])(\+?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Le niveau trouvé dans la valeur, ou <paramref name="fallback"/>.</summary>
    public static string Normalize(string value, string fallback)
    {
        var m = Cefr.Match(value ?? "");
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() + m.Groups[2].Value : fallback;
    }

    /// <summary>La ligne de consigne qui nomme le niveau.</summary>
    public static string Line(string level, string label) => $"{label} : {level} (CECRL).";
}
