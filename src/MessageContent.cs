using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Organizator.Services;

/// <summary>
/// Le contenu d'un message utilisateur, texte d'abord, images à la suite. Quand il n'y en a pas
/// on reste sur une chaîne, pour qu'un message ordinaire ne change jamais de forme.
///
/// Les images passent par l'API des messages, pas dans le texte : un bloc image est vu par l'agent.
/// </summary>
public static class MessageContent
{
    /// <summary>Taille brute maximale d'une image envoyée dans le message ; l'encodage en base 64
    /// la gonfle d'un tiers.</summary>
    public const long MaxImageBytes = 3_750_000;

    public const int MaxImages = 20;

    /// <summary>L'objet content d'un message utilisateur.</summary>
    public static JsonNode Build(string text, IReadOnlyList<string> images, HostLog? log = null)
    {
        var blocks = new JsonArray();
        foreach (var path in images ?? Array.Empty<string>())
        {
            // The cap counts only images that produced a block, so skipped files free a slot.
            // Paths beyond the twentieth accepted image are dropped without a log.
            if (blocks.Count >= MaxImages) break;
            var block = ImageBlock(path, log);
            if (block != null) blocks.Add(block);
        }
        if (blocks.Count == 0) return JsonValue.Create(text)!;

        // The text block goes in after the loop so the cap above counts images only.
        blocks.Insert(0, new JsonObject { ["type"] = "text", ["text"] = text });
        return blocks;
    }

    /// <summary>Combien d'images un objet content envoie.</summary>
    public static int ImageCount(JsonNode? content)
    {
        return content is JsonArray a ? a.Count(b => (string?)b?["type"] == "image") : 0;
    }

    private static JsonObject? ImageBlock(string path, HostLog? log)
    {
        try
        {
            var file = new FileInfo(path);
            // A missing or empty file is skipped without any log line.
            if (!file.Exists || file.Length == 0) return null;
            if (file.Length > MaxImageBytes)
            {
                // 3,750,000 bytes become 5,000,000 base64 characters.
                log?.Info($"Image jointe trop lourde pour partir dans le message ({file.Length} octets) : l'agent a son chemin ({file.Name}).");
                return null;
            }
            var bytes = File.ReadAllBytes(file.FullName);
            var media = MediaType(bytes);
            if (media == null)
            {
                log?.Info($"Image jointe d'un format que l'API ne lit pas : l'agent a son chemin ({file.Name}).");
                return null;
            }
            return new JsonObject
            {
                ["type"] = "image",
                ["source"] = new JsonObject
                {
                    ["type"] = "base64",
                    ["media_type"] = media,
                    ["data"] = Convert.ToBase64String(bytes)
                }
            };
        }
        catch (Exception ex)
        {
            // Any read failure skips this image only; the message still goes out with the rest.
            log?.Warn($"Image jointe illisible ({Path.GetFileName(path)}) : {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The format comes from the leading bytes, not the file extension. Any other format returns
    /// null and the image is not sent inline.
    /// </summary>
    internal static string? MediaType(byte[] bytes)
    {
        if (StartsWith(bytes, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A)) return "image/png";
        if (StartsWith(bytes, 0xFF, 0xD8, 0xFF)) return "image/jpeg";
        if (StartsWith(bytes, 0x47, 0x49, 0x46, 0x38)) return "image/gif";
        // The length check guards bytes 8 to 11, since StartsWith only checks four bytes.
        if (bytes.Length >= 12 && StartsWith(bytes, 0x52, 0x49, 0x46, 0x46)
            && bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50)
            return "image/webp";
        return null;
    }

    /// <summary>
    /// A file shorter than the signature returns false instead of indexing past its end.
    /// </summary>
    internal static bool StartsWith(byte[] data, params byte[] head)
        => data.Length >= head.Length && head.Select((b, i) => data[i] == b).All(x => x);
}
