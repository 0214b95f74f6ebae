using System.Text.RegularExpressions;

namespace Organizator.Services;

/// <summary>Les agents qu'Organizator héberge : Claude Code et GitHub Copilot.</summary>
public static class AgentProvider
{
    static readonly Regex ModelId = new(@"^[A-Za-z0-9][A-Za-z0-9._:\[\]-]{0,79}$", RegexOptions.CultureInvariant);

    /// <summary>« copilot » pour GitHub Copilot, « claude » pour tout le reste.</summary>
    public static string Normalize(string? provider)
        => string.Equals(provider?.Trim(), "copilot", StringComparison.OrdinalIgnoreCase) ? "copilot" : "claude";

    public static string Label(string provider) => provider == "copilot" ? "GitHub Copilot" : "Claude Code";

    /// <summary>"" pour le modèle par défaut de l'agent ; sinon un identifiant de modèle.</summary>
    public static string RequireModel(string? model)
    {
        var value = (model ?? "").Trim();
        if (value.Length == 0 || ModelId.IsMatch(value)) return value;
        throw new InvalidOperationException("Modèle invalide : " + value);
    }

    /// <summary>"" pour l'effort par défaut ; sinon un des niveaux que la CLI de l'agent accepte.</summary>
    public static string RequireEffort(string provider, string? effort)
    {
        var value = (effort ?? "").Trim().ToLowerInvariant();
        string[] known = provider == "copilot" ? ["low", "medium", "high", "xhigh"] : ["low", "medium", "high", "max"];
        if (value.Length == 0 || known.Contains(value)) return value;
        throw new InvalidOperationException($"Effort inconnu pour {Label(provider)} : {value}");
    }
}
