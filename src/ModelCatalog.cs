using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Organizator.Services;

/// <summary>Une entrée du catalogue des modèles, rendue dans le sélecteur.</summary>
public sealed record ModelOption(string Id, string? Name = null, string? Usage = null, string? Price = null, bool Enabled = true);

/// <summary>Un groupe de modèles.</summary>
public sealed record ModelGroup(string Key, IReadOnlyList<ModelOption> Items);

/// <summary>
/// Le catalogue de modèles d'un agent.
/// </summary>
public sealed record ModelCatalogInfo(string? DefaultModel, string? DefaultEffort, long FetchedAt, IReadOnlyList<ModelGroup> Groups)
{
    /// <summary>Le message envoyé à la WebView, assemblé ici une fois.</summary>
    public JsonObject ToJson()
    {
        var groups = new JsonArray();
        foreach (var g in Groups)
        {
            var items = new JsonArray();
            foreach (var m in g.Items)
            {
                // Name, usage and price are left out when null or empty. Enabled is written only
                // when false, so the WebView must read a missing flag as enabled.
                var o = new JsonObject { ["id"] = m.Id };
                if (!string.IsNullOrEmpty(m.Name)) o["name"] = m.Name;
                if (!string.IsNullOrEmpty(m.Usage)) o["usage"] = m.Usage;
                if (!string.IsNullOrEmpty(m.Price)) o["price"] = m.Price;
                if (!m.Enabled) o["enabled"] = false;
                items.Add(o);
            }
            groups.Add(new JsonObject { ["key"] = g.Key, ["items"] = items });
        }
        return new JsonObject
        {
            ["defaultModel"] = DefaultModel,
            ["defaultEffort"] = DefaultEffort,
            ["fetchedAt"] = FetchedAt,
            ["groups"] = groups
        };
    }
}
