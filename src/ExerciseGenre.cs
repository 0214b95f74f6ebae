using System.Text;

namespace Organizator.Services;

/// <summary>Ce que les genres d'exercices partagent : ici, le schéma de la fiche en une ligne.</summary>
internal static class ExerciseGenre
{
    /// <summary>Le schéma JSON sans les blancs entre ses jetons ; les chaînes restent intactes.</summary>
    public static string Compact(string json)
    {
        var sb = new StringBuilder(json.Length);
        bool inString = false, escaped = false;
        foreach (var c in json)
        {
            if (inString)
            {
                if (escaped) escaped = false;
                else if (c == '\\') escaped = true;
                else if (c == '"') inString = false;
            }
            else if (char.IsWhiteSpace(c)) continue;
            else if (c == '"') inString = true;
            sb.Append(c);
        }
        return sb.ToString();
    }
}
