using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Organizator.Services;

/// <summary>Le démarrage d'Organizator : les services du poste, et les demandes du tableau de bord
/// reçues en lignes JSON sur l'entrée standard ; réponses et événements partent sur la sortie.</summary>
public static class Program
{
    /// <summary>
    /// Web defaults give camelCase names on serialized results; the relaxed encoder leaves accented
    /// letters unescaped, so French text reads as is in each line.
    /// </summary>
    static readonly JsonSerializerOptions LineJson = new(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static Task Main(string[] args) => RunAsync(args, Console.In, Console.Out);

    /// <summary><c>Organizator [--data DIR] [--server URL]</c> : lit les demandes jusqu'à <c>quit</c> ou la fin de l'entrée.</summary>
    public static async Task RunAsync(string[] args, TextReader input, TextWriter output)
    {
        // Without --data, the folder "Organizator" under the user's local application data is
        // used.
        var data = Option(args, "--data") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Organizator");
        var server = Option(args, "--server") ?? "";
        // Created before the log and the anchors store use it. This does nothing if the folder
        // already exists.
        Directory.CreateDirectory(data);
        var log = new HostLog(Path.Combine(data, "organizator.log"));
        LearningAnchors.Configure(data);

        // Requests run concurrently, so every output line goes out whole, under one lock.
        void Write(JsonObject line)
        {
            lock (output) { output.WriteLine(line.ToJsonString(LineJson)); output.Flush(); }
        }

        var updater = new AppUpdater(data, log, () => server, true);
        updater.Progress += status => Write(new JsonObject { ["event"] = "update", ["status"] = status });
        updater.Start();
        var launcher = new AgentLauncher();
        var sessions = new LiveSessions(launcher, log);
        sessions.Progress += payload =>
        {
            var line = new JsonObject { ["event"] = "live" };
            // A JsonNode can have only one parent, so each value is cloned before it joins the new
            // line rather than moved out of the payload.
            foreach (var (key, value) in payload) line[key] = value?.DeepClone();
            Write(line);
        };
        log.Info($"Organizator {updater.Current} demarre (donnees : {data})");

        var running = new List<Task>();
        var relaunch = false;
        JsonObject? quit = null;
        // The loop ends at end of input (null) or at a quit request.
        while (await input.ReadLineAsync().ConfigureAwait(false) is { } text)
        {
            if (string.IsNullOrWhiteSpace(text)) continue;
            JsonObject? request = null;
            // Text that is not JSON throws JsonException. Valid JSON that is not an object, like
            // [1, 2], gives null from the cast. Both are answered below with a null id.
            try { request = JsonNode.Parse(text) as JsonObject; }
            catch (JsonException) { }
            if (request is null)
            {
                Write(new JsonObject { ["id"] = null, ["ok"] = false, ["error"] = "Demande illisible : chaque ligne doit être un objet JSON." });
                continue;
            }
            // Quit is handled here, not in a task, so no line after it is read.
            if (Str(request, "type") == "quit")
            {
                relaunch = LJ.Bool(request, "relaunch");
                quit = request;
                break;
            }
            // Requests run concurrently, so replies can come back in any order and are matched by
            // id.
            running.Add(Task.Run(async () =>
            {
                JsonObject reply;
                try
                {
                    var result = await DispatchAsync(request, sessions, updater, launcher, log).ConfigureAwait(false);
                    // The id is cloned because the request still owns its node.
                    reply = new JsonObject { ["id"] = request["id"]?.DeepClone(), ["ok"] = true, ["result"] = result };
                }
                catch (Exception e)
                {
                    // Any failure becomes an error reply carrying the exception message, and the
                    // loop keeps reading.
                    reply = new JsonObject { ["id"] = request["id"]?.DeepClone(), ["ok"] = false, ["error"] = e.Message };
                }
                Write(reply);
            }));
        }

        // Requests already under way still get their reply before the services stop.
        await Task.WhenAll(running).ConfigureAwait(false);
        // The quit reply is written only after every other reply.
        if (quit is not null) Write(new JsonObject { ["id"] = quit["id"]?.DeepClone(), ["ok"] = true, ["result"] = new JsonObject { ["quitting"] = true } });
        updater.RelaunchWanted = relaunch;
        updater.InstallOnExit();
        sessions.Dispose();
        updater.Dispose();
        log.Info("Organizator arrete");
    }

    static async Task<JsonNode?> DispatchAsync(JsonObject r, LiveSessions sessions, AppUpdater updater, AgentLauncher launcher, HostLog log)
    {
        // An unknown type throws, which RunAsync turns into the "Demande inconnue" error reply.
        switch (Str(r, "type"))
        {
            case "live.start":
                var started = await sessions.StartAsync(Launch(r, Str(r, "context")), Str(r, "prompt")).ConfigureAwait(false);
                return JsonSerializer.SerializeToNode(started, LineJson);
            case "live.open":
                // Reopening carries no context.
                sessions.Open(Str(r, "sessionId"), Launch(r, ""));
                return new JsonObject { ["opened"] = true };
            case "live.send": return sessions.Send(r);
            case "live.stop": return sessions.Stop(Str(r, "sessionId"));
            case "live.answer": return sessions.Answer(r);
            case "live.close": return sessions.Close(Str(r, "sessionId"));
            case "live.state": return sessions.State();
            case "update.check": return await updater.CheckAsync().ConfigureAwait(false);
            case "update.status": return updater.Status();
            // Missing or non-object params become an empty object.
            case "learn": return await LearnAsync(new LearnRequest(Str(r, "job"), r["params"] as JsonObject ?? [], Str(r, "context")), launcher, log).ConfigureAwait(false);
            default: throw new InvalidOperationException("Demande inconnue : " + Str(r, "type"));
        }
    }

    /// <summary>Les travaux des agents d'apprentissage : le prof, le cortex, la vérification d'un module TOEIC.</summary>
    static async Task<JsonObject> LearnAsync(LearnRequest request, AgentLauncher launcher, HostLog log)
    {
        switch (request.Job)
        {
            case "prof":
                return ProfGenre.Sanitize(await launcher.RunAsync(ProfGenre.Compose(request)).ConfigureAwait(false), request);
            case "cortex":
                return CortexGenre.Sanitize(await launcher.RunAsync(CortexGenre.Compose(request)).ConfigureAwait(false), request);
            case "toeic.check":
                // A check without params.content fails the request.
                var content = LJ.Obj(request.Params, "content") ?? throw new InvalidOperationException("Le module à vérifier manque (params.content).");
                request.Params.Remove("content");
                var second = ToeicCheck.Compose(content, false);
                // A reading runs only when the module has questions for it; otherwise its verdicts
                // are null.
                var solved = ToeicCheck.Any(content, false) ? await ReadingAsync(second).ConfigureAwait(false) : null;
                var blind = ToeicCheck.Any(content, true) ? await ReadingAsync(ToeicCheck.Compose(content, true)).ConfigureAwait(false) : null;
                // When the call names no model, the check is labelled "claude".
                ToeicCheck.Apply(content, solved, blind, second.Model.Length > 0 ? second.Model : "claude", log);
                ToeicCheck.Profile(content);
                // The module is changed in place and returned as the result.
                return content;
            default:
                throw new InvalidOperationException("Travail d'apprentissage inconnu : " + request.Job);
        }

        // A failed reading leaves its verdicts out; Apply reports the check as failed.
        async Task<JsonObject?> ReadingAsync(AgentCall call)
        {
            try { return await launcher.RunAsync(call).ConfigureAwait(false); }
            catch (Exception e)
            {
                log.Warn("Revizator toeic : lecture impossible (" + e.Message + ")");
                return null;
            }
        }
    }

    /// <summary>Le lancement d'une conversation tel que la demande le décrit ; modèle et effort vérifiés.</summary>
    static LiveLaunch Launch(JsonObject r, string context)
    {
        var provider = AgentProvider.Normalize(Str(r, "provider"));
        return new LiveLaunch(provider, Str(r, "cwd"), Str(r, "title"), context,
            AgentProvider.RequireModel(Str(r, "model")), AgentProvider.RequireEffort(provider, Str(r, "effort")));
    }

    static string? Option(string[] args, string name)
    {
        var i = Array.IndexOf(args, name);
        // A flag with no value after it yields null, so the default applies. Only the first
        // occurrence counts.
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    /// <summary>
    /// int.MaxValue puts no length cap on request strings.
    /// </summary>
    static string Str(JsonObject r, string key) => LJ.Str(r, key, int.MaxValue);
}
