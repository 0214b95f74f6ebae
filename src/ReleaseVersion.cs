using System.Reflection;
using System.Text.RegularExpressions;

namespace Organizator.Services;

/// <summary>Les numéros de version publiés : « 1.2.3 », comparés partie par partie.</summary>
public static class ReleaseVersion
{
    static readonly Regex Dotted = new(@"^\d{1,9}(?:\.\d{1,9})+$", RegexOptions.CultureInvariant);

    /// <summary>La version en cours d'exécution, en trois parties, sans suffixe de build.</summary>
    public static string Current(Assembly? assembly)
        => (assembly ?? typeof(ReleaseVersion).Assembly).GetName().Version?.ToString(3) ?? "0.0.0";

    public static bool IsValid(string version) => Dotted.IsMatch(version ?? "");

    /// <summary>Négatif, nul ou positif ; une partie absente compte pour 0.</summary>
    public static int Compare(string a, string b)
    {
        var left = a.Split('.').Select(int.Parse).ToArray();
        var right = b.Split('.').Select(int.Parse).ToArray();
        for (var i = 0; i < Math.Max(left.Length, right.Length); i++)
        {
            var order = (i < left.Length ? left[i] : 0).CompareTo(i < right.Length ? right[i] : 0);
            if (order != 0) return order;
        }
        return 0;
    }
}
