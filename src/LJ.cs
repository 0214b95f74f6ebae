using System.Text.Json;
using System.Text.Json.Nodes;

namespace Organizator.Services;

/// <summary>Lecture tolérante des fiches JSON : une valeur absente, nulle ou d'un autre type se lit
/// vide (ou comme la valeur de repli), jamais comme une exception ; les chaînes sont coupées.</summary>
internal static class LJ
{
    /// <summary>La chaîne sous la clé ; un nombre donne son texte.</summary>
    public static string Str(JsonNode? node, string key, int max)
        => node is JsonObject o ? Clip(Text(o[key]), max) : "";

    public static int Int(JsonObject? o, string key, int fallback = 0)
        => o?[key] is JsonValue v && v.TryGetValue<int>(out var n) ? n : fallback;

    public static bool Bool(JsonObject? o, string key)
        => o?[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    public static JsonObject? Obj(JsonObject? o, string key) => o?[key] as JsonObject;

    public static JsonArray? Arr(JsonObject? o, string key) => o?[key] as JsonArray;

    public static IEnumerable<JsonObject> Objects(JsonObject? o, string key)
        => Arr(o, key)?.OfType<JsonObject>() ?? [];

    public static List<string> Strings(JsonObject? o, string key, int maxCount, int maxLength)
        => StringsOf(Arr(o, key), maxCount, maxLength);

    /// <summary>Chaque élément garde sa place (une cellule vide reste vide), au plus
    /// <paramref name="maxCount"/>.</summary>
    public static List<string> StringsOf(JsonArray? a, int maxCount, int maxLength)
        => a is null ? [] : [.. a.Take(maxCount).Select(n => Clip(Text(n), maxLength))];

    public static string Pick(string value, IEnumerable<string> allowed, string fallback)
        => allowed.Contains(value, StringComparer.Ordinal) ? value : fallback;

    public static JsonArray Array(IEnumerable<string> values) => [.. values.Select(s => (JsonNode?)s)];

    public static string Clip(string s, int max) => s.Length <= max ? s : s[..max];

    static string Text(JsonNode? n) => n is JsonValue v
        ? v.GetValueKind() switch
        {
            JsonValueKind.String => v.GetValue<string>(),
            JsonValueKind.Number => v.ToJsonString(),
            _ => "",
        }
        : "";
}
