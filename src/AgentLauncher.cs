using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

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

    /// <summary>Un appel d'agent en mode programmatique (<c>claude -p</c>) : la consigne sur l'entrée
    /// standard, la fiche JSON validée par le schéma en retour.</summary>
    public async Task<JsonObject> RunAsync(AgentCall call)
    {
        var command = CommandFor("claude") ?? throw new InvalidOperationException("Claude Code est introuvable sur ce poste.");
        var info = new ProcessStartInfo(command.FileName)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            StandardInputEncoding = new UTF8Encoding(false),
        };
        foreach (var argument in command.Arguments.Concat(["-p", "--output-format", "json", "--system-prompt", call.System, "--json-schema", call.Schema]))
            info.ArgumentList.Add(argument);
        if (call.Model.Length > 0) { info.ArgumentList.Add("--model"); info.ArgumentList.Add(call.Model); }

        using var process = Process.Start(info) ?? throw new InvalidOperationException("Lancement de Claude Code impossible.");
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.StandardInput.WriteAsync(call.User).ConfigureAwait(false);
        process.StandardInput.Close();
        await process.WaitForExitAsync().ConfigureAwait(false);

        JsonObject? result = null;
        try { result = JsonNode.Parse(await output.ConfigureAwait(false)) as JsonObject; }
        catch (JsonException) { }
        if (result is null || LJ.Bool(result, "is_error") || process.ExitCode != 0)
        {
            var said = LJ.Str(result, "result", int.MaxValue);
            var text = said.Trim().Length > 0 ? said : await error.ConfigureAwait(false);
            throw new InvalidOperationException(VoiceChat.Explain(text, process.ExitCode));
        }
        return result["structured_output"] as JsonObject ?? throw new InvalidOperationException("L'agent n'a pas rendu de fiche.");
    }

    /// <summary>La première ligne d'un texte (un titre sur plusieurs lignes, par exemple).</summary>
    public static string FirstLine(string? text)
        => (text ?? "").Split('\n')[0].TrimEnd('\r');
}
