using System.IO;

namespace Organizator.Services;

/// <summary>Trouve et lance les CLI des agents (Claude Code, GitHub Copilot) installées sur le poste.</summary>
public sealed class AgentLauncher
{
    /// <summary>La commande de la CLI de l'agent trouvée dans le PATH, ou null quand elle est absente.</summary>
    public CommandLine? CommandFor(string provider)
    {
        var name = provider == "copilot" ? "copilot" : "claude";
        var endings = OperatingSystem.IsWindows() ? new[] { ".exe", ".cmd", ".bat", "" } : [""];
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            foreach (var ending in endings)
            {
                var file = Path.Combine(dir.Trim('"'), name + ending);
                if (File.Exists(file)) return new CommandLine(file, []);
            }
        return null;
    }

    /// <summary>La première ligne d'un texte (un titre sur plusieurs lignes, par exemple).</summary>
    public static string FirstLine(string? text)
        => (text ?? "").Split('\n')[0].TrimEnd('\r');
}
