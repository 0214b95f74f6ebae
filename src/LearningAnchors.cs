using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Organizator.Services;

// Échantillons CECRL : productions d'apprenants de VRAIS correcteurs (pas des
// modèles, pas de l'IA seule), servis au coaching comme ancres de niveau, pour la production
// (Speaking / Writing du Score rédigé) ET pour l'expression orale libre (Vocabulaire en
// contexte, barre → Coach oral — c'est le même genre d'exercice). `anchors.json` vit dans le
// dossier data (configurable), sous sa propre clé de verrou ; lu à la demande
// (date de modification).
public static class LearningAnchors
{
  public const string FileName = "anchors.json"; // v1 figée
  public static readonly string[] Levels = ["A1", "A2", "B1", "B2", "C1", "C2"];

  private static readonly object Gate = new(); // verrou propre à anchors.json
  private static string _path = "";
  private static DateTime _stamp;
  private static List<Sample> _samples = [];

  private static readonly JsonSerializerOptions Pretty = new()
  {
    WriteIndented = true,
    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver(),
  };

  /// <summary>Place le magasin sous le dossier de données et recharge.</summary>
  public static void Configure(string dataDir)
  {
    // Resetting the stamp makes the next All() reload from the new path.
    lock (Gate) { _path = Path.Combine(dataDir, FileName); _stamp = default; _samples = []; }
  }

  /// <summary>Chemin du magasin pour un dossier de données — l'import l'écrit avant d'appeler
  /// <see cref="Configure"/> (même principe que LearningResources.PathOf).</summary>
  public static string PathOf(string dataDir) => Path.Combine(dataDir, FileName);

  public static IReadOnlyList<Sample> All()
  {
    lock (Gate)
    {
      if (_path.Length == 0) return _samples;
      try
      {
        // A missing file gives the default stamp, which maps to an empty list. Otherwise the file
        // is reread only when its last-write time changes.
        var stamp = File.Exists(_path) ? File.GetLastWriteTimeUtc(_path) : default;
        if (stamp != _stamp)
        {
          _samples = stamp == default ? [] : Read(_path);
          _stamp = stamp;
        }
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
      return _samples;
    }
  }

  /// <summary>Ancres retenues pour un mode : du niveau le plus bas au plus haut, une réponse par
  /// niveau — le niveau d'un exercice d'entraînement *est* celui du projet. L'exclusion
  /// écarte l'échantillon source. Genre (kind) préféré dès que le niveau a des exemples
  /// du bon genre — sinon n'importe quelle production du niveau (vocabulaire hérite de
  /// read-gist).</summary>
  public static List<Sample> Pick(string kind, string mode, IReadOnlyList<Sample>? from = null,
    int maxLevels = 5, string exclude = "")
  {
    var pool = (from ?? All()).Where(s => s.Mode == mode && (exclude.Length == 0 || s.Id != exclude)).ToList();
    var ofKind = pool.Where(s => s.Kind == kind).ToList();
    var ofKindLevels = ofKind.Select(s => s.Level).Distinct().Count();
    // The preferred kind is used only when it covers at least two levels; otherwise every sample
    // of the mode is pooled, since Block needs two distinct levels to return anything.
    var basePool = ofKindLevels >= 2 ? ofKind : pool;
    // One sample per level, lowest level first: the right kind first, then the length closest to
    // 150 words (140 words scores 10, 170 scores 20), then the ordinal Id so ties always pick the
    // same one. Take keeps the lowest maxLevels levels.
    return basePool.GroupBy(s => s.Level).OrderBy(g => Array.IndexOf(Levels, g.Key))
      .Select(g => g
        .OrderByDescending(s => s.Kind == kind)
        .ThenBy(s => Math.Abs(WordCount(s.Text) - 150))
        .ThenBy(s => s.Id, StringComparer.Ordinal)
        .First())
      .Take(maxLevels).ToList();
  }

  /// <summary>Bloc « Exemples » prêt à injecter dans un prompt de coaching, ou "" sans échantillon
  /// de deux niveaux distincts au moins (une ancre seule n'est pas une calibration). `rubric` =
  /// "sw" rappelle la note de la tâche entraînée (0–3 ou « bande U/6 ») de chaque ancre du bon
  /// genre — attaché à CETTE production seulement, jamais projeté sur un brouillon.</summary>
  public static string Block(string kind, string mode, string rubric,
    IReadOnlyList<Sample>? from = null, string exclude = "")
  {
    var anchors = Pick(kind, mode, from, exclude: exclude);
    // A single anchor is not a calibration, so there is no block at all.
    if (anchors.Count < 2) return "";
    var sb = new StringBuilder();
    sb.Append("\nExemples notés par des correcteurs humains (étalons : des productions réelles d'apprenants, pas des modèles à imiter ; situe la réponse par rapport à eux) :\n");
    foreach (var a in anchors)
    {
      sb.Append("- Niveau ").Append(a.Level);
      // The score is shown only for right-kind anchors with a known scale. Unrated samples have
      // Scale 0.
      if (rubric == "sw" && a.Scale > 0 && a.Kind == kind)
        sb.Append(", note de la tâche ").Append(a.SwScore.ToString("0.#",
          System.Globalization.CultureInfo.InvariantCulture)).Append('/').Append(a.Scale);
      if (a.Prompt.Length > 0) sb.Append(" — consigne : ").Append(Clip(a.Prompt, 200));
      // Clip collapses all whitespace, so each anchor stays on one prompt line.
      sb.Append(" — réponse : « ").Append(Clip(a.Text, 900)).Append(" »\n");
    }
    return sb.ToString();
  }

  public static List<Sample> Read(string path)
  {
    var node = JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8)) as JsonObject;
    var samples = new List<Sample>();
    foreach (var item in node?["samples"] as JsonArray ?? [])
      if (item is JsonObject o && Parse(o) is { } s) samples.Add(s);
    return samples;
  }

  /// <summary>Un objet JSON → Sample, ou null tant qu'il manque ce qui fonde l'échantillon
  /// (texte, mode, niveau reconnu).</summary>
  public static Sample? Parse(JsonObject o)
  {
    var text = Str(o, "text", 6000).Trim();
    var mode = Str(o, "mode", 10).Trim().ToLowerInvariant();
    var level = NormalizeLevel(Str(o, "level", 10));
    if (text.Length == 0 || mode is not ("write" or "speak") || level.Length == 0) return null;
    var kind = Str(o, "kind", 30).Trim().ToLowerInvariant();
    var id = Str(o, "id", 80).Trim();
    return new Sample(
      id.Length > 0 ? id : "s" + Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
        Encoding.UTF8.GetBytes(text)))[..12].ToLowerInvariant(),
      mode, kind.Length > 0 ? kind : "free", level, Num(o, "swScore"), (int)Num(o, "scale"),
      Str(o, "prompt", 600).Trim(), text, Str(o, "source", 200).Trim());
  }

  public static string NormalizeLevel(string value)
  {
    var t = (value ?? "").Trim().ToUpperInvariant();
    // Only the first two characters count: "b2+" gives "B2", while "A" or "D1" give "", which
    // rejects the sample.
    return t.Length >= 2 && Levels.Contains(t[..2]) ? t[..2] : "";
  }

  public static void Write(string path, IEnumerable<Sample> samples)
  {
    var arr = new JsonArray();
    foreach (var s in samples)
    {
      var o = new JsonObject { ["id"] = s.Id, ["mode"] = s.Mode, ["kind"] = s.Kind, ["level"] = s.Level };
      // Unrated samples omit both fields, and Num reads them back as 0.
      if (s.Scale > 0) { o["swScore"] = s.SwScore; o["scale"] = s.Scale; }
      if (s.Prompt.Length > 0) o["prompt"] = s.Prompt;
      o["text"] = s.Text;
      o["source"] = s.Source;
      arr.Add(o);
    }
    // Writing to a temp file and then moving it means All() never sees a half-written store.
    var tmp = path + ".tmp";
    File.WriteAllText(tmp, new JsonObject { ["samples"] = arr }.ToJsonString(Pretty), new UTF8Encoding(false));
    File.Move(tmp, path, overwrite: true);
  }

  // --- Helpers

  private static string Clip(string text, int max)
  {
    var one = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    return one.Length <= max ? one : one[..max].TrimEnd() + "…";
  }

  private static int WordCount(string text) =>
    text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

  private static string Str(JsonObject o, string key, int max)
  {
    var s = o[key] is JsonValue v && v.TryGetValue<string>(out var t) ? t : "";
    return s.Length <= max ? s : s[..max];
  }

  private static double Num(JsonObject o, string key)
  {
    if (o[key] is not JsonValue v) return 0;
    // Accepts a JSON number or a numeric string; anything else reads as 0, meaning unrated.
    if (v.TryGetValue<double>(out var d)) return d;
    return v.TryGetValue<string>(out var s) && double.TryParse(s, System.Globalization.NumberStyles.Float,
      System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
  }

  /// <param name="Mode">"write" ou "speak".</param>
  /// <param name="Kind">Genre de production ("free", "summary", "essay", "letter", "email",
  /// "oral", "free-monologue").</param>
  /// <param name="Level">Niveau CECRL de l'échantillon (A1…C2) — c'est le niveau de l'ANCRE.</param>
  /// <param name="SwScore">Note de la tâche (0–3 télé / bande ×2 CCI) ; 0 = non noté.</param>
  /// <param name="Scale">Échelle de SwScore (3 ou 6) ; 0 = non noté.</param>
  public sealed record Sample(string Id, string Mode, string Kind, string Level,
    double SwScore, int Scale, string Prompt, string Text, string Source);
}
