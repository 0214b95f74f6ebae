using System.Text.RegularExpressions;

namespace Organizator.Services;

/// <summary>Le texte tel qu'une voix le lit : sans la mise en forme ni les symboles qu'elle
/// prononcerait.</summary>
internal static class Speech
{
    static readonly Regex Link = new(@"\[([^\]]*)\]\([^)]*\)", RegexOptions.CultureInvariant);
    static readonly Regex Bullet = new(@"^\s*(?:[-•+]|\d+[.)])\s+", RegexOptions.Multiline | RegexOptions.CultureInvariant);
    static readonly Regex Markup = new(@"[*_#`~|<>{}\[\]\\^=]|\p{So}|\p{Cs}", RegexOptions.CultureInvariant);
    static readonly Regex Blank = new(@"\s+", RegexOptions.CultureInvariant);

    /// <summary><paramref name="lang"/> : la langue du segment ; le nettoyage est le même pour les deux.</summary>
    public static string Clean(string text, string? lang = null, int max = 800)
    {
        var said = Markup.Replace(Bullet.Replace(Link.Replace(text ?? "", "$1"), ""), " ");
        return LJ.Clip(Blank.Replace(said, " ").Trim(), max).Trim();
    }
}
