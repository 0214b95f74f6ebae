namespace Organizator.Services;

/// <summary>Les messages d'erreur des agents, dits à l'utilisateur.</summary>
public static class VoiceChat
{
    /// <summary>La dernière ligne parlante de la sortie d'erreur d'une CLI, ou à défaut son code de sortie.</summary>
    public static string Explain(string text, int code)
    {
        var line = (text ?? "").Split('\n', StringSplitOptions.TrimEntries)
            .LastOrDefault(l => l.Any(char.IsLetter)) ?? "";
        if (line.Length > 300) line = line[..300] + "…";
        return line.Length > 0 ? "L'agent a échoué : " + line
            : "L'agent s'est arrêté sans explication (code " + code + ").";
    }
}
