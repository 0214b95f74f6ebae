/*
 * Runs agent conversations as child processes driven over stdin and stdout, and keeps them in a
 * case-insensitive dictionary keyed by session id and guarded by _gate. The public operations
 * (StartAsync, Open, Send, Stop, Answer, Close) find or create a LiveSession and delegate to it.
 * Each subclass spawns its CLI and parses JSON lines from its stdout into a per-turn record of
 * texts, tool steps and an open question, reporting changes through Progress as objects tagged
 * with sessionId and phase. ClaudeLive writes stream-json user messages and answers control
 * requests, including an in-process MCP server with one tool; CopilotLive speaks JSON-RPC (ACP),
 * matching response ids to waiting TaskCompletionSources. Each session's state is guarded by
 * locking the session object, and a Generation counter makes output from a replaced or killed
 * process inert.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Organizator.Services;

/// <summary>
/// Les conversations hébergées par le poste : des agents en mode programmatique qu'Organizator
/// lance et contrôle lui-même, à l'image d'une session ouverte dans le terminal (<c>pty.rs</c>).
/// <para>Claude Code parle son protocole de contrôle (<c>--input-format stream-json</c>) : l'application
/// envoie les messages de l'utilisateur sur l'entrée standard du processus et lit, ligne par ligne
/// sur sa sortie, les événements de la réponse — le texte qui s'écrit, les outils utilisés, les
/// coûts — ainsi que les demandes de permission, relayées à l'utilisateur par le canal de contrôle
/// (<c>--permission-prompt-tool stdio</c>). Les questions de l'agent (<c>AskUserQuestion</c>, le plan à
/// approuver) arrivent par la même voie : le processus attend, l'utilisateur répond, il reprend,
/// comme dans le terminal.</para>
/// <para>Copilot n'a pas ce protocole : il parle ACP (session/prompt ↔ session/update), ce qui mappe
/// presque terme pour terme sur les mêmes événements locaux.</para>
/// </summary>
public sealed class LiveSessions : IDisposable
{
    /// <summary>
    /// Minimum spacing between unforced cumulative "text" events. Example: deltas at 0, 50, 100 and
    /// 130 ms give an event at 0 ms (the first flush compares against a default time) and one at
    /// 130 ms carrying all four deltas; the 50 and 100 ms deltas stay dirty until then.
    /// </summary>
    static readonly TimeSpan TextEvery = TimeSpan.FromMilliseconds(120);

    /// <summary>Délai laissé à l'agent pour rendre la main après une interruption, avant que
    /// l'application clôture le tour côté interface : une CLI encore occupée à écrire son fichier (<c>edit</c>,
    /// <c>bash</c>) peut mettre plusieurs secondes à lire l'annulation.</summary>
    static readonly TimeSpan InterruptGrace = TimeSpan.FromSeconds(3);

    /// <summary>Délai accordé à la CLI Copilot pour s'initialiser et ouvrir sa session.</summary>
    static readonly TimeSpan CopilotStart = TimeSpan.FromSeconds(60);

    static readonly JsonSerializerOptions LineJson = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Upper bound, in characters, checked on the trimmed text in Send.
    /// </summary>
    const int MaxText = 100_000;
    /// <summary>
    /// Steps holds at most this many entries; adding a 41st drops the oldest.
    /// </summary>
    const int MaxSteps = 40;
    /// <summary>
    /// Stderr keeps only the last 4000 characters, trimmed from the front, for exit diagnostics and
    /// error messages.
    /// </summary>
    const int MaxStderr = 4000;

    readonly AgentLauncher _launcher;
    readonly HostLog _log;
    /// <summary>
    /// Guards _sessions and _disposed; session state itself is guarded by each session's own lock,
    /// never by this one.
    /// </summary>
    readonly object _gate = new();
    /// <summary>
    /// Case-insensitive because ids reach Find only trimmed, not normalised, so an upper-case GUID
    /// still finds the lower-case key produced by RequireId or Guid.ToString("D").
    /// </summary>
    readonly Dictionary<string, LiveSession> _sessions = new(StringComparer.OrdinalIgnoreCase);
    bool _disposed;

    public LiveSessions(AgentLauncher launcher, HostLog log)
    {
        _launcher = launcher;
        _log = log;
        // Kills the child processes when the host process exits; a later explicit Dispose is
        // harmless because Dispose returns early once _disposed is set.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Dispose();
    }

    /// <summary>Avancement d'une session hébergée, relayé au poste de travail
    /// (<c>PostTerminalProgress</c>, comme les événements d'un terminal).</summary>
    public event Action<JsonObject>? Progress;

    // ───────────────────────────── opérations ─────────────────────────────

    public async Task<StartedSession> StartAsync(LiveLaunch launch, string prompt)
    {
        // The working directory is resolved to a full, existing path before it is stored in the
        // launch record, so the child process and later file resolution (ShowDocument) use the
        // same absolute path.
        var directory = RequireDirectory(launch.Cwd);
        launch = launch with { Cwd = directory };
        // Checked up front so a provider with no command fails this call with a message, instead
        // of failing later in a background launch.
        if (_launcher.CommandFor(launch.Provider) is null)
            throw new InvalidOperationException(AgentProvider.Label(launch.Provider) + " est introuvable sur ce poste.");
        // A copilot session starts with an empty id because its real id comes from the CLI's
        // session/new answer inside StartAsync. Any other provider is treated as the claude one
        // and gets a fresh GUID, passed to the CLI with --session-id.
        LiveSession session = launch.Provider == "copilot"
            ? new CopilotLive(this, "", launch, false)
            : new ClaudeLive(this, Guid.NewGuid().ToString("D"), launch, false);
        // Registration happens only after the start completes. A host disposed meanwhile stops the
        // new session's process and makes the next line throw, and the new session is not registered.
        var id = await session.StartAsync(prompt).ConfigureAwait(false);
        lock (_gate)
        {
            if (_disposed) session.Kill("fermeture d'Organizator", quiet: true);
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Keyed by the id StartAsync returned, which for copilot is the id the CLI assigned; a
            // session registered under the same id is replaced.
            _sessions[id] = session;
        }
        _log.Info($"Session {launch.Provider} hebergee demarree : {id} dans {directory}{Describe(launch, prompt)}");
        // The start time is taken after StartAsync returns, in Unix milliseconds.
        return new StartedSession(id, directory, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), null);
    }

    /// <summary>
    /// Registers a conversation known from disk without starting any process; existing=true makes
    /// the first launch resume it. If the id is already registered, only its launch settings are
    /// replaced, and Update ignores them while a process runs.
    /// </summary>
    public void Open(string sessionId, LiveLaunch launch)
    {
        var id = RequireId(sessionId);
        var directory = RequireDirectory(launch.Cwd);
        launch = launch with { Cwd = directory };
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_sessions.TryGetValue(id, out var existing))
            {
                existing.Update(launch);
                return;
            }
            _sessions[id] = launch.Provider == "copilot"
                ? new CopilotLive(this, id, launch, true)
                : new ClaudeLive(this, id, launch, true);
        }
    }

    /// <summary>
    /// Validates the message, gathers the image strings, then hands both to the session, which
    /// SessionFor creates from the payload when the id is not yet registered.
    /// </summary>
    public JsonObject Send(JsonObject payload)
    {
        var text = (Str(payload, "text") ?? "").Trim();
        if (text.Length == 0) throw new InvalidOperationException("Rien à envoyer : le message est vide.");
        if (text.Length > MaxText) throw new InvalidOperationException("Message trop long.");
        var images = new List<string>();
        // Entries that are not strings, or are empty strings, are skipped silently; a missing or
        // non-array "images" leaves the list empty.
        if (payload["images"] is JsonArray list)
            foreach (var node in list)
                if (node is JsonValue v && v.TryGetValue<string>(out var uri) && uri.Length > 0) images.Add(uri);
        SessionFor(payload).Send(text, images);
        return new JsonObject { ["sent"] = true };
    }

    /// <summary>
    /// stopped is false both for an unknown session and when Interrupt declines because no process
    /// or no turn is in progress.
    /// </summary>
    public JsonObject Stop(string sessionId)
        => new() { ["stopped"] = Find(sessionId)?.Interrupt() ?? false };

    public JsonObject Answer(JsonObject payload)
    {
        // An unknown session throws, whereas a known session with an unknown or already answered
        // request returns answered=false.
        var session = Find(Str(payload, "sessionId")) ?? throw new InvalidOperationException("Cette session n'est plus ouverte.");
        return new JsonObject { ["answered"] = session.Answer(payload) };
    }

    /// <summary>
    /// Kills the process non-quietly so the UI receives a cancelled "done" when a turn was pending,
    /// then a state event. The session stays in _sessions, so a later Send relaunches it; closed is
    /// false when no process existed.
    /// </summary>
    public JsonObject Close(string sessionId)
    {
        var session = Find(sessionId);
        if (session is null) return new JsonObject { ["closed"] = false };
        var stopped = session.Kill("fermee depuis la fenetre Conversations", quiet: false);
        return new JsonObject { ["closed"] = stopped };
    }

    public JsonObject State()
    {
        List<LiveSession> all;
        // Copies the sessions under _gate and snapshots them outside it, so each Snapshot takes
        // only its session's lock and _gate is never held at the same time.
        lock (_gate) all = [.. _sessions.Values];
        return new JsonObject { ["sessions"] = new JsonArray([.. all.Select(s => (JsonNode?)s.Snapshot())]) };
    }

    public bool IsRunning(string sessionId) => Find(sessionId)?.Running ?? false;
    /// <summary>
    /// Busy is read under _gate only, without the session's lock, so the count is a momentary
    /// reading.
    /// </summary>
    public int BusyCount() { lock (_gate) return _sessions.Values.Count(s => s.Busy); }

    public LiveLaunch? LaunchOf(string sessionId) => Find(sessionId)?.Launch;

    public void Dispose()
    {
        List<LiveSession> all;
        lock (_gate)
        {
            // Only the first call proceeds. Sessions are taken out of the dictionary under the
            // lock and killed outside it, quietly, so shutdown sends no done or state events.
            if (_disposed) return;
            _disposed = true;
            all = [.. _sessions.Values];
            _sessions.Clear();
        }
        foreach (var session in all) session.Kill("fermeture d'Organizator", quiet: true);
    }

    LiveSession SessionFor(JsonObject payload)
    {
        // The id must be a GUID; it is normalised so lookups and registration use the same key.
        // Provider, working directory, title, model and effort come from the payload, with
        // provider normalised and model and effort checked by AgentProvider.
        var id = RequireId(Str(payload, "sessionId"));
        var existing = Find(id);
        if (existing is not null) return existing;
        // Conversation non encore rattachée au disque : elle le sera au premier message (LogStore).
        Open(id, new LiveLaunch(AgentProvider.Normalize(Str(payload, "provider")), Str(payload, "cwd") ?? "", Str(payload, "title") ?? "",
            "", AgentProvider.RequireModel(Str(payload, "model")),
            AgentProvider.RequireEffort(AgentProvider.Normalize(Str(payload, "provider")), Str(payload, "effort"))));
        // Open registers the new session, or only updates one registered by another thread
        // meanwhile, so this lookup returns whichever instance is in the dictionary.
        return Find(id) ?? throw new InvalidOperationException("Session introuvable.");
    }

    LiveSession? Find(string sessionId)
    {
        // Blank ids give null; other ids are trimmed but not parsed, so a non-GUID id simply finds
        // nothing.
        if (string.IsNullOrWhiteSpace(sessionId)) return null;
        lock (_gate) return _sessions.TryGetValue(sessionId.Trim(), out var s) ? s : null;
    }

    /// <summary>
    /// Exceptions from Progress handlers are logged and swallowed, since this runs on reader
    /// threads while a session lock is held and a failing subscriber would otherwise end the
    /// reading loop.
    /// </summary>
    void Emit(JsonObject payload)
    {
        try
        {
            Progress?.Invoke(payload);
        }
        catch (Exception e)
        {
            _log.Warn("Avancement d'une session hebergee non transmis : " + e.Message);
        }
    }

    // ───────────────────────────── session en cours ─────────────────────────────

    /// <summary>Une conversation hébergée pendant sa vie d'exécution : un processus du poste
    /// mené en mode programmatique, le relevé de ce qu'il fait, et la question en attente
    /// quand l'agent cherche sa route.</summary>
    abstract class LiveSession(LiveSessions owner, string id, LiveLaunch launch, bool existing)
    {
        /// <summary>
        /// Subclasses may replace the id: CopilotLive swaps its empty initial id for the one
        /// returned by session/new.
        /// </summary>
        public string Id { get; protected set; } = id;
        public LiveLaunch Launch { get; private set; } = launch;
        protected LiveSessions Owner { get; } = owner;
        /// <summary>
        /// Chooses resume over creation at the next launch. It starts true for sessions opened from
        /// disk and becomes true after a user message is written, a result arrives, or Copilot's
        /// session/new succeeds.
        /// </summary>
        protected bool HasHistory { get; set; } = existing;

        protected Process? Process { get; set; }
        protected StreamWriter? Input { get; set; }
        /// <summary>Incrémenté à chaque (re)lancement : les sorties d'un processus
        /// abandonné pendant un redémarrage ne feront pas échouer le suivant.</summary>
        protected int Generation { get; set; }
        /// <summary>
        /// True from the moment a start is requested until Spawn stores the process or the launch
        /// fails; Running counts it so the UI sees a launching session as running.
        /// </summary>
        protected bool Launching { get; set; }
        /// <summary>
        /// Number of user turns still awaiting their end; Busy is Pending &gt; 0 and the turn
        /// record resets only when it is zero.
        /// </summary>
        protected int Pending { get; set; }
        /// <summary>
        /// Replaced by a fresh builder at each Spawn, so an exit report only shows the stderr of
        /// that process.
        /// </summary>
        protected StringBuilder Stderr { get; set; } = new();

        // ——— le relevé des messages en cours de rédaction
        protected string Phase { get; set; } = "";
        /// <summary>
        /// Unix milliseconds of the current turn's start, exposed as startedAt by Snapshot.
        /// </summary>
        protected long TurnStarted { get; set; }
        /// <summary>
        /// Message keys in first-seen order; Texts holds the accumulated text for each key, and
        /// Snapshot lists them in this order.
        /// </summary>
        protected List<string> Order { get; } = [];
        protected Dictionary<string, StringBuilder> Texts { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Tool steps of the current turn, updated in place by id and capped at MaxSteps.
        /// </summary>
        protected List<JsonObject> Steps { get; } = [];
        /// <summary>
        /// The question or plan awaiting the user; its presence blocks ClaudeLive.Send until it is
        /// answered or cleared.
        /// </summary>
        protected JsonObject? Question { get; set; }
        /// <summary>
        /// Key of the message whose text changed since the last "text" event; _lastText is when
        /// that event was sent.
        /// </summary>
        string? _dirty;
        DateTime _lastText;

        public void Update(LiveLaunch launch)
        {
            // Settings change only while no process exists; a running process keeps the model,
            // effort and context it was started with.
            lock (this) if (Process is null) Launch = launch;
        }

        /// <summary>Arrête la session et son processus. <paramref name="quiet"/> tait les événements
        /// <c>done</c> et <c>state</c> — cas des arrêts décidés par Organizator lui-même (fermeture,
        /// lancement raté).</summary>
        public bool Kill(string why, bool quiet = false)
        {
            // Under the lock it detaches the process, clears input and launch state, drops the
            // pending turns and the question. The child is killed outside the lock, where Discard
            // may block while the tree is terminated.
            Process? process;
            lock (this)
            {
                process = Process;
                // Bumping Generation makes the old process's Feed return false and its base Exited
                // return early, since both compare against the generation captured in Spawn.
                Generation++;
                Process = null;
                Input = null;
                // Clearing Launching makes a ClaudeLive launch still queued return without
                // spawning, since StartProcess checks the flag under the lock.
                Launching = false;
                var wasBusy = Pending > 0;
                Pending = 0;
                Question = null;
                if (!quiet)
                {
                    // A cancelled "done" goes out only when a turn was pending; the state event
                    // goes out in every non-quiet case.
                    if (wasBusy) Emit("done", new JsonObject { ["cancelled"] = true });
                    EmitState();
                }
            }
            // False when only a launch was pending or nothing ran; in those cases nothing is
            // logged.
            if (process is null) return false;
            Owner._log.Info($"Session {Launch.Provider} hebergee {Id} : processus arrete ({why}).");
            Discard(process);
            return true;
        }

        /// <summary>
        /// Builds the whole view under the session lock; steps and the question are deep-cloned, so
        /// the returned object shares no nodes with the live record.
        /// </summary>
        public JsonObject Snapshot()
        {
            lock (this) return new JsonObject
            {
                ["sessionId"] = Id,
                ["provider"] = Launch.Provider,
                ["running"] = Running,
                ["busy"] = Busy,
                ["startedAt"] = TurnStarted,
                ["phase"] = Phase,
                ["texts"] = new JsonArray([.. Order.Select(k =>
                    (JsonNode?)new JsonObject { ["msg"] = k, ["text"] = Texts[k].ToString() })]),
                ["steps"] = new JsonArray([.. Steps.Select(s => (JsonNode?)s.DeepClone())]),
                ["question"] = Question?.DeepClone(),
            };
        }

        public abstract Task<string> StartAsync(string prompt);
        public abstract void Send(string text, IReadOnlyList<string> images);
        public abstract bool Interrupt();
        public abstract bool Answer(JsonObject payload);

        /// <summary>
        /// Read without the lock; they are momentary readings used for events and counts.
        /// </summary>
        public bool Running => Process is not null || Launching;
        public bool Busy => Pending > 0;

        // ——— relevé des événements (§ pty.rs)

        protected void BeginTurn(string text)
        {
            // The record resets only when no turn is pending. Example: two sends before any result
            // give Pending 2 and a single record holding the text and steps of both answers.
            if (Pending == 0)
            {
                TurnStarted = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                Order.Clear(); Texts.Clear(); Steps.Clear();
                Phase = "thinking";
            }
            Pending++;
            // Each user message is echoed as a "user" event before the state, so the UI shows it
            // before any reply text.
            Emit("user", new JsonObject { ["text"] = text });
            EmitState();
        }

        /// <summary>Démarre le relevé d'un tour que <c>send</c> ne précède pas,
        /// quand l'agent reprend la parole de lui-même.</summary>
        protected void BeginImplicitTurn()
        {
            // Does nothing while a turn is pending; otherwise opens a turn with Pending 1 and
            // emits "turn" instead of "user", so output the agent produces without a send still
            // has a turn that a result can end.
            if (Pending > 0) return;
            TurnStarted = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Order.Clear(); Texts.Clear(); Steps.Clear();
            Phase = "thinking";
            Pending = 1;
            Emit("turn", null);
            EmitState();
        }

        /// <summary>
        /// Held text is flushed first so the final "text" event precedes "done". Pending drops by
        /// one with a floor of zero, and phase and question clear only when the last pending turn
        /// ends: with Pending 2, the first result leaves 1 and keeps the phase.
        /// </summary>
        protected void EndTurn(JsonObject done)
        {
            FlushText(force: true);
            Pending = Math.Max(0, Pending - 1);
            if (Pending == 0) { Phase = ""; Question = null; }
            Emit("done", done);
            EmitState();
        }

        /// <summary>
        /// A key seen for the first time is appended to Order, so texts keep the order in which
        /// their messages began.
        /// </summary>
        protected void AppendText(string msg, string delta)
        {
            if (!Texts.TryGetValue(msg, out var sb)) { Texts[msg] = sb = new(); Order.Add(msg); }
            sb.Append(delta);
            Phase = "text";
            _dirty = msg;
            FlushText(force: false);
        }

        /// <summary>Le texte fait l'objet d'événements cumulés, au plus une fois par <c>TextEvery</c>
        /// plutôt qu'à chaque jeton ; un texte inchangé ne repart pas.</summary>
        protected void FlushText(bool force)
        {
            // Nothing is sent when no text changed since the last event; force bypasses the
            // TextEvery spacing. The event carries the whole accumulated text of the message, not
            // just the delta.
            var msg = _dirty;
            if (msg is null) return;
            var now = DateTime.UtcNow;
            if (!force && now - _lastText < TextEvery) return;
            _dirty = null;
            _lastText = now;
            Emit("text", new JsonObject { ["msg"] = msg, ["text"] = Texts[msg].ToString() });
        }

        /// <summary>
        /// Text is flushed first so the UI receives the text written before a tool ahead of the
        /// tool event. Steps are upserted by id, and an update with empty name or detail keeps the
        /// previous values.
        /// </summary>
        protected void Step(string id, string name, string detail, string status)
        {
            FlushText(force: true);
            var step = Steps.FirstOrDefault(s => (string?)s["id"] == id);
            if (step is null)
            {
                step = new JsonObject { ["id"] = id, ["name"] = name, ["detail"] = detail, ["status"] = status };
                Steps.Add(step);
                // Dropping the oldest keeps the record bounded; a dropped step is not recreated by
                // ClaudeLive tool results, which first check that the id is still present.
                if (Steps.Count > MaxSteps) Steps.RemoveAt(0);
            }
            else
            {
                step["status"] = status;
                if (name.Length > 0) step["name"] = name;
                if (detail.Length > 0) step["detail"] = detail;
            }
            // Only a running step switches the phase to "tool"; done or error steps keep the
            // current phase.
            Phase = status == "running" ? "tool" : Phase;
            // A clone is emitted because Emit moves the properties out of the object it receives,
            // which would empty the stored step.
            Emit("tool", (JsonObject)step.DeepClone());
        }

        /// <summary>
        /// Each event carries sessionId and phase. The properties of extra are removed before being
        /// added, because a JsonNode may belong to only one parent; callers therefore pass fresh or
        /// cloned objects.
        /// </summary>
        protected void Emit(string phase, JsonObject? extra = null)
        {
            var obj = new JsonObject { ["sessionId"] = Id, ["phase"] = phase };
            if (extra is not null)
                foreach (var (k, v) in extra.ToList()) { extra.Remove(k); obj[k] = v; }
            Owner.Emit(obj);
        }

        /// <summary>
        /// The state event repeats running, busy and provider so the UI can redraw without a
        /// snapshot.
        /// </summary>
        protected void EmitState() => Emit("state", new JsonObject
        {
            ["running"] = Running,
            ["busy"] = Busy,
            ["provider"] = Launch.Provider,
        });

        /// <summary>Le processus a échoué pendant un tour : on le rapporte comme tel
        /// et le tour en cours prend fin.</summary>
        protected void Fail(string error)
        {
            // Unlike EndTurn, Pending goes straight to zero whatever the number of queued turns,
            // and "error" is sent instead of "done".
            FlushText(force: true);
            Pending = 0;
            Phase = "";
            Question = null;
            Emit("error", new JsonObject { ["error"] = error });
            EmitState();
        }

        /// <summary>
        /// Throws IOException when no process input exists; callers catch it. Each message is one
        /// JSON line, flushed at once so the CLI reads it without waiting for a buffer to fill.
        /// </summary>
        protected void Write(JsonObject message)
        {
            var input = Input ?? throw new IOException("processus absent");
            input.Write(message.ToJsonString(LineJson) + "\n");
            input.Flush();
        }

        /// <summary>Commande de l'agent choisi par l'application : exécutable + arguments communs.</summary>
        protected ProcessStartInfo StartInfo(CommandLine command)
        {
            // All three streams are redirected; stdin uses UTF-8 without a byte order mark so the
            // first line the CLI reads does not begin with one.
            var info = new ProcessStartInfo
            {
                FileName = command.FileName,
                WorkingDirectory = Launch.Cwd,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                StandardInputEncoding = new UTF8Encoding(false),
            };
            // ArgumentList passes each entry as its own argument, so values containing spaces or
            // quotes, like the context or the inline MCP JSON, reach the CLI intact.
            foreach (var argument in command.Arguments) info.ArgumentList.Add(argument);
            return info;
        }

        /// <summary>Lance le processus et pompe ses deux sorties dans un thread de fond :
        /// l'entrée standard reste ouverte au profit des messages envoyés ensuite.
        /// Chaque sortie d'<c>onLine</c> appartient à un lancement : si le processus a été
        /// abandonné entre-temps, elle n'a plus le droit d'écrire dans le relevé du suivant.</summary>
        protected int Spawn(ProcessStartInfo info, Func<string, int, bool> onLine)
        {
            // The process starts first; its generation, process and input are then stored together
            // under the lock, and the same generation is captured by both reader tasks and
            // returned.
            var process = new Process { StartInfo = info };
            process.Start();
            int generation;
            lock (this)
            {
                generation = ++Generation;
                Process = process;
                Input = process.StandardInput;
                Stderr = new();
                Launching = false;
            }
            // The stderr reader appends only while its generation is current; `continue` skips the
            // append but keeps draining, so the child is not blocked by a full pipe. Read errors
            // end the loop silently.
            _ = Task.Run(async () =>
            {
                try
                {
                    var buffer = new char[1024];
                    int read;
                    while ((read = await process.StandardError.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                        lock (this)
                        {
                            if (Generation != generation) continue;
                            Stderr.Append(buffer, 0, read);
                            if (Stderr.Length > MaxStderr) Stderr.Remove(0, Stderr.Length - MaxStderr);
                        }
                }
                catch (Exception) { }
            });
            // Each stdout line goes to onLine with this process's generation. When onLine returns
            // false (a newer generation exists) the task returns at once without calling Exited;
            // otherwise, once stdout ends, it waits for the exit and calls Exited.
            _ = Task.Run(async () =>
            {
                try
                {
                    while (await process.StandardOutput.ReadLineAsync().ConfigureAwait(false) is { } line)
                        if (!onLine(line, generation)) return;
                }
                catch (Exception e) { Owner._log.Warn($"Session hebergee {Id} : lecture interrompue ({e.Message})."); }
                try
                {
                    // Waiting for the exit after stdout closes makes the exit code available to
                    // Exited.
                    await process.WaitForExitAsync().ConfigureAwait(false);
                }
                catch (Exception) { }
                Exited(process, generation);
            });
            return generation;
        }

        /// <summary>
        /// Ignored once the generation has moved on, because Kill or a relaunch already took over.
        /// Otherwise the process is detached, the generation bumped, and a pending turn ends with
        /// an error built by VoiceChat.Explain from stderr and the exit code; with no pending turn
        /// only the state goes out.
        /// </summary>
        protected virtual void Exited(Process process, int generation)
        {
            lock (this)
            {
                if (Generation != generation) return;
                var code = SafeExitCode(process);
                var stderr = Stderr.ToString().Trim();
                Process = null;
                Input = null;
                Generation++;
                Owner._log.Warn($"Session {Launch.Provider} hebergee {Id} : processus arrete (code {code}) {LastLine(stderr)}");
                if (Pending > 0) Fail(VoiceChat.Explain(stderr, code));
                else EmitState();
            }
            process.Dispose();
        }

        protected void Discard(Process process)
        {
            // The whole process tree is killed if still running; a failure is logged, and the
            // process object is disposed in every case.
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch (Exception e) { Owner._log.Warn($"Session hebergee {Id} : arret du processus impossible ({e.Message})."); }
            finally { process.Dispose(); }
        }

        /// <summary>
        /// -1 when the process has not exited or reading its state throws.
        /// </summary>
        static int SafeExitCode(Process process)
        {
            try { return process.HasExited ? process.ExitCode : -1; }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Returns the last non-empty trimmed line, cut to 300 characters plus an ellipsis; null or
        /// empty text gives "".
        /// </summary>
        protected static string LastLine(string text)
        {
            var last = (text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "";
            return last.Length > 300 ? last[..300] + "…" : last;
        }
    }

    // ───────────────────────────── Claude Code ─────────────────────────────

    /// <summary>Pilotage par le protocole de contrôle (<c>stream-json</c>), à l'image de
    /// <c>ClaudeSession</c> côté terminal : un processus par session, mené du début à la fin.
    /// <para>Le premier message de l'utilisateur démarre le processus ; une fois celui-ci lancé,
    /// les messages voyagent sur l'entrée standard, un par ligne. Les demandes de permission
    /// et les questions de l'agent (<c>AskUserQuestion</c>, <c>ExitPlanMode</c>) arrivent par le canal
    /// de contrôle (<c>can_use_tool</c>) ; l'outil MCP interne <c>show_document</c> y passe aussi.</para></summary>
    sealed class ClaudeLive : LiveSession
    {
        /// <summary>
        /// Must match server_name in incoming mcp_message requests; it is also the server key in
        /// McpConfig.
        /// </summary>
        const string McpServer = "organizator";
        const string ShowTool = "show_document";

        /// <summary>Schéma annoncé à la CLI pour <c>show_document</c>.</summary>
        static JsonObject ShowToolDefinition() => new()
        {
            ["name"] = ShowTool,
            ["description"] =
                "Montre un fichier à l'utilisateur dans le panneau de droite de la fenêtre Conversations d'Organizator, à côté de cette conversation : " +
                "Markdown, PDF, image, page HTML, CSV, texte. Il peut l'y lire, le télécharger ou le supprimer. " +
                "Sers-t'en pour lui présenter un livrable (rapport, plan, note, schéma, capture) plutôt que d'en recopier le contenu dans ta réponse. " +
                "Un fichier déjà écrit sur le disque, un à la fois.",
            ["inputSchema"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["path"] = new JsonObject { ["type"] = "string", ["description"] = "Chemin du fichier, absolu ou relatif au dossier de travail." },
                    ["title"] = new JsonObject { ["type"] = "string", ["description"] = "Titre court à afficher (facultatif)." },
                },
                ["required"] = new JsonArray { "path" },
            },
        };

        /// <summary>Configuration MCP passée à <c>--mcp-config</c> : un serveur de type <c>sdk</c>,
        /// dont les messages passent par le canal de contrôle.</summary>
        static readonly string McpConfig = new JsonObject
        {
            ["mcpServers"] = new JsonObject
            {
                [McpServer] = new JsonObject { ["type"] = "sdk", ["name"] = "organizator" },
            },
        }.ToJsonString();

        /// <summary>
        /// Highest total_cost_usd reported by the current process, reset at each spawn. Example:
        /// totals of 0.10 then 0.25 give turn costs of 0.10 and 0.15; a lower total gives a cost of
        /// 0.
        /// </summary>
        double _costSeen;
        /// <summary>
        /// Key of the message being streamed, set at message_start; text deltas are stored under
        /// it.
        /// </summary>
        string? _writing;
        int _messages;                  // identifiant de secours du texte en cours
        string? _startPrompt;           // message de départ, tenu en attendant le processus
        /// <summary>
        /// Images collected with _startPrompt while waiting for the process, written with the first
        /// message.
        /// </summary>
        readonly List<string> _startImages = [];
        (string Text, List<string> Images)? _launchMessage;   // écrit au lancement, réécrit si la reprise échoue
        /// <summary>
        /// Control requests awaiting the user's answer, keyed by request_id, holding the tool input
        /// to send back on approval.
        /// </summary>
        readonly Dictionary<string, JsonObject> _asks = new(StringComparer.Ordinal);

        public ClaudeLive(LiveSessions owner, string id, LiveLaunch launch, bool existing)
            : base(owner, id, launch, existing) { }

        /// <summary>
        /// Returns the preassigned id at once; the process starts on the thread pool, so launch
        /// failures surface as "error" events, not through the returned task. A blank prompt starts
        /// the process without a turn.
        /// </summary>
        public override Task<string> StartAsync(string prompt)
        {
            lock (this)
            {
                _startPrompt = string.IsNullOrWhiteSpace(prompt) ? null : prompt.Trim();
                Launching = true;
                if (_startPrompt is not null) BeginTurn(_startPrompt);
            }
            _ = Task.Run(StartProcess);
            return Task.FromResult(Id);
        }

        /// <summary>
        /// Refused while a question waits. Otherwise one of three paths: a running process gets the
        /// message now; with no process and no launch, a start is queued with it; during a launch
        /// it is appended to the held text after a blank line.
        /// </summary>
        public override void Send(string text, IReadOnlyList<string> images)
        {
            lock (this)
            {
                if (Question is not null)
                    throw new InvalidOperationException("L'agent attend la réponse à sa question : répondez-y d'abord (ou arrêtez-le).");
                BeginTurn(text);
                if (Process is not null)
                {
                    // Written immediately; Pending was already raised by BeginTurn, so the turn
                    // ends with the CLI's result.
                    WriteUser(text, images);
                    // Until the CLI answers, the message also joins the launch message, written again
                    // if the resume fails.
                    if (_launchMessage is { } launched) _launchMessage = (launched.Text + "\n\n" + text, [.. launched.Images, .. images]);
                    return;
                }
                // Processus pas encore lancé (nouvelle session) ou déjà parti (reprise) :
                // le message est tenu, puis écrit à l'agent dès son lancement.
                if (!Launching)
                {
                    Launching = true;
                    _startPrompt = text;
                    _ = Task.Run(StartProcess);
                }
                else
                    _startPrompt = _startPrompt is null ? text : _startPrompt + "\n\n" + text;
                // Images from every held message accumulate and go out together with the combined
                // text.
                _startImages.AddRange(images);    // joints au premier message écrit à l'agent
            }
        }

        /// <summary>
        /// Declines without a process or a pending turn. Every open ask is denied first so the CLI
        /// is not left waiting on a permission, then an interrupt control request is written with
        /// an id made unique from generation and tick count.
        /// </summary>
        public override bool Interrupt()
        {
            lock (this)
            {
                if (Process is null || Pending == 0) return false;
                foreach (var request in _asks.Keys.ToList())
                    Respond(request, new JsonObject { ["behavior"] = "deny", ["message"] = "Réponse interrompue par l'utilisateur." });
                _asks.Clear();
                Question = null;
                try
                {
                    Write(new JsonObject
                    {
                        ["type"] = "control_request",
                        ["request_id"] = "interrupt-" + Generation.ToString(CultureInfo.InvariantCulture) + "-" + Environment.TickCount64.ToString(CultureInfo.InvariantCulture),
                        ["request"] = new JsonObject { ["subtype"] = "interrupt" },
                    });
                }
                catch (Exception) { }
                // L'interruption est progressive : error_during_execution ne revient
                // qu'après que les outils en cours se sont arrêtés. Sans retour quelques
                // secondes plus tard, on rend la main côté interface.
                var generation = Generation;
                // After InterruptGrace, if the same process is still there and a turn is still
                // pending, Pending is forced to 1 so a single EndTurn closes every pending turn as
                // cancelled. If the result arrived or the process changed meanwhile, nothing
                // happens.
                _ = Task.Delay(InterruptGrace).ContinueWith(_ =>
                {
                    lock (this)
                        if (Generation == generation && Pending > 0)
                        {
                            Pending = 1;
                            EndTurn(new JsonObject { ["cancelled"] = true });
                        }
                }, TaskScheduler.Default);
                return true;
            }
        }

        /// <summary>Réponse de l'utilisateur à une question de l'agent ou à l'approbation
        /// d'un plan : elle rejoint la demande de permission restée en attente.</summary>
        public override bool Answer(JsonObject payload)
        {
            // An unknown or already answered request returns false; removal from _asks ensures
            // each request is answered at most once.
            var request = Str(payload, "request") ?? "";
            lock (this)
            {
                if (!_asks.Remove(request, out var input)) return false;
                Question = null;
                // An answers object means an AskUserQuestion reply: the original input is sent
                // back with an "answers" field added. Without it the reply is allow or deny; a
                // missing or non-boolean "allow" counts as deny, with the user's message or a
                // default one.
                if (payload["answers"] is JsonObject answers)
                {
                    var updated = (JsonObject)input.DeepClone();
                    updated["answers"] = answers.DeepClone();
                    Respond(request, new JsonObject { ["behavior"] = "allow", ["updatedInput"] = updated });
                }
                else
                {
                    var allow = payload["allow"] is JsonValue v && v.TryGetValue<bool>(out var a) && a;
                    Respond(request, allow
                        ? new JsonObject { ["behavior"] = "allow", ["updatedInput"] = input.DeepClone() }
                        : new JsonObject { ["behavior"] = "deny", ["message"] = Str(payload, "message") is { Length: > 0 } m ? m : "L'utilisateur a refusé." });
                }
                // Back to thinking while the agent resumes, and the UI is told the question was
                // answered so it can close it.
                Phase = "thinking";
                Emit("question", new JsonObject { ["request"] = request, ["answered"] = true });
                return true;
            }
        }

        /// <summary>
        /// Builds the command line under the lock from the current Launch and HasHistory, then
        /// spawns in a second locked block that checks Launching again.
        /// </summary>
        void StartProcess()
        {
            CommandLine? command;
            bool resume;
            ProcessStartInfo info;
            lock (this)
            {
                command = Owner._launcher.CommandFor("claude");
                // With no command, Fail ends any pending turn so the UI does not stay busy.
                if (command is null)
                {
                    Launching = false;
                    Fail("Claude Code est introuvable sur ce poste.");
                    return;
                }
                // HasHistory selects --resume with the id; otherwise the same id is passed with
                // --session-id, and the first line of the title becomes --name, or "Session" when
                // that line is blank.
                resume = HasHistory;
                info = StartInfo(command);
                foreach (var a in new[]
                {
                    "-p", "--input-format", "stream-json", "--output-format", "stream-json",
                    "--include-partial-messages", "--verbose", "--dangerously-skip-permissions",
                    // Mode headless : --permission-prompt-tool stdio fait passer demandes
                    // de permission et questions par le canal de contrôle au lieu du terminal.
                    "--permission-prompt-tool", "stdio",
                })
                    info.ArgumentList.Add(a);
                if (resume)
                {
                    info.ArgumentList.Add("--resume");
                    info.ArgumentList.Add(Id);
                }
                else
                {
                    info.ArgumentList.Add("--session-id");
                    info.ArgumentList.Add(Id);
                    info.ArgumentList.Add("--name");
                    info.ArgumentList.Add(AgentLauncher.FirstLine(Launch.Title).Trim() is { Length: > 0 } n ? n : "Session");
                }
                // Model and effort are passed only when set, leaving the CLI's defaults otherwise.
                if (Launch.Model.Length > 0) { info.ArgumentList.Add("--model"); info.ArgumentList.Add(Launch.Model); }
                if (Launch.Effort.Length > 0) { info.ArgumentList.Add("--effort"); info.ArgumentList.Add(Launch.Effort); }
                // Le contexte passe en system prompt d'ajout (--append-system-prompt).
                if (!string.IsNullOrWhiteSpace(Launch.Context))
                {
                    info.ArgumentList.Add("--append-system-prompt");
                    info.ArgumentList.Add(Launch.Context);
                }
                // The MCP configuration is passed inline as a JSON string, declaring the sdk
                // server whose traffic OnControl answers.
                info.ArgumentList.Add("--mcp-config");
                info.ArgumentList.Add(McpConfig);
            }
            try
            {
                lock (this)
                {
                    // A session closed while launching is not started. The spawn happens under the
                    // lock, so a message sent meanwhile waits until the held start message is written.
                    if (!Launching) return;
                    Spawn(info, (line, gen) => Feed(line, gen));
                    // Reset so the first total reported by the new process counts in full as that
                    // turn's cost.
                    _costSeen = 0;
                    Owner._log.Info($"Session claude hebergee {Id} : processus lance (pid {Process?.Id}, {(resume ? "reprise" : "creation")}).");
                    EmitState();
                    // Le message de départ, tenu en attendant le processus, lui est écrit maintenant.
                    _launchMessage = null;
                    if (_startPrompt is { } start)
                    {
                        _startPrompt = null;
                        var withImages = _startImages.ToList();
                        _startImages.Clear();
                        _launchMessage = (start, withImages);
                        // The held start message is written only now, after the process exists,
                        // with the images collected while waiting. The messages held go out as one,
                        // which gets one result.
                        Pending = Math.Min(Pending, 1);
                        WriteUser(start, withImages);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception while spawning, such as the executable failing to start, is logged
                // and ends the pending turns through Fail.
                Owner._log.Error("Session claude hebergee " + Id + " : lancement impossible", e);
                lock (this) { Launching = false; Fail("Lancement de Claude Code impossible : " + e.Message); }
            }
        }

        /// <summary>
        /// The content is built by MessageContent.Build from text and images, and the image count
        /// is logged. HasHistory is set after a successful write, so a later relaunch resumes; a
        /// write failure ends the turns through Fail.
        /// </summary>
        void WriteUser(string text, IReadOnlyList<string>? images = null)
        {
            try
            {
                var content = MessageContent.Build(text, images, Owner._log);
                var sent = MessageContent.ImageCount(content);
                if (sent > 0) Owner._log.Info($"Session claude hebergee {Id} : message avec {sent} image(s).");
                Write(new JsonObject
                {
                    ["type"] = "user",
                    ["message"] = new JsonObject { ["role"] = "user", ["content"] = content },
                });
                HasHistory = true;
            }
            catch (Exception e) { Fail("La session s'est interrompue : " + e.Message); }
        }

        /// <summary>
        /// Wraps the reply as a success control_response for the given request id; a failed write
        /// is logged only, since the process is then gone or going.
        /// </summary>
        void Respond(string request, JsonObject response)
        {
            try
            {
                Write(new JsonObject
                {
                    ["type"] = "control_response",
                    ["response"] = new JsonObject
                    {
                        ["subtype"] = "success",
                        ["request_id"] = request,
                        ["response"] = response,
                    },
                });
            }
            catch (Exception e) { Owner._log.Warn($"Session hebergee {Id} : reponse a l'agent non transmise ({e.Message})."); }
        }

        // ——— décodage des événements

        bool Feed(string line, int generation)
        {
            // Lines that do not start with '{' or fail to parse are skipped and reading continues.
            // False is returned only when a newer generation exists, which stops the reader.
            if (line.Length == 0 || line[0] != '{') return true;
            JsonDocument document;
            try { document = JsonDocument.Parse(line); }
            catch (JsonException) { return true; }
            using (document)
            {
                lock (this)
                {
                    if (Generation != generation) return false;
                    var root = document.RootElement;
                    // A string parent_tool_use_id marks output from a delegated agent: its stream
                    // events are ignored and its tool steps are prefixed with "· ".
                    var sub = root.TryGetProperty("parent_tool_use_id", out var parent) && parent.ValueKind == JsonValueKind.String;  // agent délégué
                    switch (Text(root, "type"))
                    {
                        case "control_request":
                            OnControl(root);
                            break;
                        case "stream_event":
                            if (!sub && root.TryGetProperty("event", out var ev)) OnStream(ev);
                            break;
                        case "assistant":
                            if (root.TryGetProperty("message", out var am)) OnAssistant(am, sub);
                            break;
                        case "user":
                            if (root.TryGetProperty("message", out var um)) OnToolResults(um);
                            break;
                        case "result":
                            OnResult(root);
                            break;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// message_start opens a turn if none is pending and keys the coming text by the message
        /// id, or by "m1", "m2"… when the id is missing.
        /// </summary>
        void OnStream(JsonElement ev)
        {
            switch (Text(ev, "type"))
            {
                case "message_start":
                    BeginImplicitTurn();
                    _writing = ev.TryGetProperty("message", out var msg) ? Text(msg, "id") : "";
                    if (string.IsNullOrEmpty(_writing)) _writing = "m" + (++_messages).ToString(CultureInfo.InvariantCulture);
                    break;

                // A thinking block switches the phase; every block start forces a flush so a
                // finished block's text goes out at once.
                case "content_block_start":
                    if (ev.TryGetProperty("content_block", out var block) && Text(block, "type") == "thinking")
                    {
                        Phase = "thinking";
                        Emit("thinking");
                    }
                    FlushText(force: true);
                    break;

                case "content_block_delta":
                    if (ev.TryGetProperty("delta", out var delta) && Text(delta, "type") == "text_delta")
                        AppendText(_writing ?? "m", Text(delta, "text"));
                    break;

                case "message_stop":
                    FlushText(force: true);
                    break;
            }
        }

        /// <summary>
        /// A complete assistant message: top-level ones also open a turn if needed, and each
        /// tool_use block becomes a running step named by the tool.
        /// </summary>
        void OnAssistant(JsonElement message, bool sub)
        {
            if (!sub)
                BeginImplicitTurn();
            if (!message.TryGetProperty("content", out var blocks) || blocks.ValueKind != JsonValueKind.Array) return;
            foreach (var block in blocks.EnumerateArray())
            {
                if (Text(block, "type") != "tool_use") continue;
                var name = Text(block, "name");
                var detail = block.TryGetProperty("input", out var input) ? ToolDetail(input) : "";
                Step(Text(block, "id"), sub ? "· " + name : name, detail, "running");
            }
        }

        /// <summary>
        /// Results update only steps still in the record, so steps trimmed by MaxSteps or left from
        /// an earlier turn are not recreated.
        /// </summary>
        void OnToolResults(JsonElement message)
        {
            if (!message.TryGetProperty("content", out var blocks) || blocks.ValueKind != JsonValueKind.Array) return;
            foreach (var block in blocks.EnumerateArray())
            {
                if (Text(block, "type") != "tool_result") continue;
                var failed = block.TryGetProperty("is_error", out var e) && e.ValueKind == JsonValueKind.True;
                var id = Text(block, "tool_use_id");
                if (Steps.Any(s => (string?)s["id"] == id)) Step(id, "", "", failed ? "error" : "done");
            }
        }

        // ——— demandes de permission et questions (« control_request »)

        void OnControl(JsonElement root)
        {
            // Requests without an id or a request body are ignored; the rest take one of three
            // paths: internal MCP messages, tool permission requests, or an error reply.
            var id = Text(root, "request_id");
            if (!root.TryGetProperty("request", out var request) || id.Length == 0) return;
            // Outil MCP interne : show_document.
            if (Text(request, "subtype") == "mcp_message" && Text(request, "server_name") == McpServer
                && request.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.Object)
            {
                // The MCP reply is wrapped as mcp_response inside a success control_response
                // carrying the same request id.
                var answer = OnMcp(message);
                if (answer is not null)
                    Write(new JsonObject
                    {
                        ["type"] = "control_response",
                        ["response"] = new JsonObject
                        {
                            ["subtype"] = "success",
                            ["request_id"] = id,
                            ["response"] = new JsonObject { ["mcp_response"] = answer },
                        },
                    });
                return;
            }
            // Any other subtype gets an error reply so the CLI is not left waiting on it.
            if (Text(request, "subtype") != "can_use_tool")
            {
                Write(new JsonObject
                {
                    ["type"] = "control_response",
                    ["response"] = new JsonObject
                    {
                        ["subtype"] = "error",
                        ["request_id"] = id,
                        ["error"] = "Requête non prise en charge par Organizator.",
                    },
                });
                return;
            }
            var tool = Text(request, "tool_name");
            // The input is copied into a mutable JsonObject so it can be stored and sent back; a
            // missing or non-object input becomes an empty object.
            var input = request.TryGetProperty("input", out var raw)
                ? JsonNode.Parse(raw.GetRawText()) as JsonObject ?? new JsonObject()
                : new JsonObject();
            // These two tools wait in _asks until Answer; Question holds either the plan text or
            // the question list for the UI.
            if (tool is "AskUserQuestion" or "ExitPlanMode")
            {
                // La demande reste en attente jusqu'à la réponse de l'utilisateur (Answer).
                _asks[id] = input;
                Phase = "question";
                Question = tool == "ExitPlanMode"
                    ? new JsonObject { ["request"] = id, ["kind"] = "plan", ["plan"] = (string?)input["plan"] ?? "" }
                    : new JsonObject { ["request"] = id, ["kind"] = "ask", ["questions"] = input["questions"]?.DeepClone() ?? new JsonArray() };
                FlushText(force: true);
                Emit("question", (JsonObject)Question.DeepClone());
                return;
            }
            // Every other tool is allowed at once with its input unchanged.
            Respond(id, new JsonObject { ["behavior"] = "allow", ["updatedInput"] = input });
        }

        /// <summary>Le serveur MCP interne, à un seul outil : montrer un document à l'utilisateur.</summary>
        JsonObject? OnMcp(JsonElement message)
        {
            // Routes the JSON-RPC methods of the internal MCP server; the request id is kept as a
            // node so it returns with its original type, number or string.
            var method = Text(message, "method");
            var id = message.TryGetProperty("id", out var rid) ? JsonNode.Parse(rid.GetRawText()) : null;
            switch (method)
            {
                case "initialize":
                    // The client's protocolVersion is echoed when present, else a fixed default;
                    // the server declares only the tools capability.
                    return Rpc(id, new JsonObject
                    {
                        ["protocolVersion"] = message.TryGetProperty("params", out var p) && Text(p, "protocolVersion") is { Length: > 0 } v ? v : "2024-11-05",
                        ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                        ["serverInfo"] = new JsonObject { ["name"] = McpServer, ["version"] = "1.0.0" },
                    });
                case "notifications/initialized":
                    // A notification carries no id, so this reply has none either.
                    return new JsonObject { ["jsonrpc"] = "2.0", ["result"] = new JsonObject() };
                case "ping":
                    return Rpc(id, new JsonObject());
                case "tools/list":
                    return Rpc(id, new JsonObject { ["tools"] = new JsonArray(ShowToolDefinition()) });
                case "tools/call":
                {
                    var call = message.TryGetProperty("params", out var parameters) ? parameters : default;
                    // An unknown tool name gets a tool result flagged as an error, not a JSON-RPC
                    // error.
                    if (Text(call, "name") != ShowTool)
                        return ToolResult(id, false, "Outil inconnu : " + Text(call, "name"));
                    return call.ValueKind == JsonValueKind.Object && call.TryGetProperty("arguments", out var args) && args.ValueKind == JsonValueKind.Object
                        ? ShowDocument(id, args)
                        : ToolResult(id, false, "Indique le chemin du fichier (path).");
                }
            }
            // -32601 is the JSON-RPC "method not found" code.
            return new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["error"] = new JsonObject { ["code"] = -32601, ["message"] = "Méthode inconnue : " + method },
            };
        }

        static JsonObject Rpc(JsonNode? id, JsonObject result) => new()
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["result"] = result,
        };

        /// <summary>
        /// A single text block; isError is set only on failure.
        /// </summary>
        static JsonObject ToolResult(JsonNode? id, bool ok, string text)
        {
            var result = new JsonObject
            {
                ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
            };
            if (!ok) result["isError"] = true;
            return Rpc(id, result);
        }

        /// <summary>Le document s'ouvre dans le panneau de droite de la conversation (événement <c>show</c>).</summary>
        JsonObject ShowDocument(JsonNode? id, JsonElement input)
        {
            // The path is resolved against the working directory by ArtifactReader.Resolve, whose
            // InvalidOperationException messages go back to the agent as tool errors. Directories
            // and missing files are refused. On success a "show" event carries the full path and a
            // one-line title of at most 120 characters.
            var path = Text(input, "path").Trim();
            if (path.Length == 0) return ToolResult(id, false, "Indique le chemin du fichier (path).");
            string resolved;
            try { resolved = ArtifactReader.Resolve(path, Launch.Cwd); }
            catch (InvalidOperationException e) { return ToolResult(id, false, e.Message); }
            if (Directory.Exists(resolved)) return ToolResult(id, false, "C'est un dossier : montre un fichier.");
            if (!File.Exists(resolved)) return ToolResult(id, false, "Fichier introuvable : " + resolved + ". Écris-le d'abord, puis montre-le.");
            FlushText(force: true);
            Emit("show", new JsonObject { ["path"] = resolved, ["title"] = Short(Text(input, "title"), 120), ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
            Owner._log.Info($"Session claude hebergee {Id} : document montre ({Path.GetFileName(resolved)}).");
            return ToolResult(id, true, "Document ouvert pour l'utilisateur dans le panneau de droite de la fenêtre Conversations (" + resolved + ") : il peut l'y lire, le télécharger ou le supprimer. Inutile d'en recopier le contenu.");
        }

        /// <summary>
        /// A result means the CLI has taken the held messages, so the launch message is dropped and
        /// the history exists. Open asks are cleared as the turn is over. Nothing else happens when
        /// no turn is pending.
        /// </summary>
        void OnResult(JsonElement root)
        {
            HasHistory = true;
            _launchMessage = null;
            var total = root.TryGetProperty("total_cost_usd", out var c) && c.TryGetDouble(out var d) ? d : 0;
            var cost = Math.Max(0, total - _costSeen);
            _costSeen = Math.Max(_costSeen, total);
            _asks.Clear();
            if (Pending == 0) return;   // rien en cours
            var failed = root.TryGetProperty("is_error", out var err) && err.ValueKind == JsonValueKind.True;
            var subtype = Text(root, "subtype");
            // error_during_execution is how an interrupt ends, so it is reported as cancelled;
            // other failures send an "error" before "done".
            if (failed && subtype != "error_during_execution")
            {
                FlushText(force: true);
                Emit("error", new JsonObject { ["error"] = VoiceChat.Explain(Text(root, "result"), 0) });
            }
            EndTurn(new JsonObject
            {
                ["cost"] = cost,
                ["ms"] = root.TryGetProperty("duration_ms", out var ms) && ms.TryGetDouble(out var value) ? value : 0,
                ["cancelled"] = subtype == "error_during_execution",
            });
        }

        /// <summary>
        /// When a resume of the current process failed because the CLI reports no conversation
        /// found, the session relaunches as new under the same id, and messages already written go
        /// again with the new process.
        /// </summary>
        protected override void Exited(Process process, int generation)
        {
            lock (this)
                if (Generation == generation && HasHistory && Stderr.ToString().Contains("No conversation found", StringComparison.OrdinalIgnoreCase))
                {
                    // Session encore visible côté interface mais absente du disque :
                    // on relance comme si elle n'avait jamais existé.
                    HasHistory = false;
                    Process = null;
                    Input = null;
                    Generation++;
                    // Set before StartProcess so its Launching check passes and the UI sees the
                    // session as running during the relaunch.
                    Launching = true;
                    // The CLI quit before reading the messages written to it: they go to the new process.
                    if (_launchMessage is { } held) { _startPrompt = held.Text; _startImages.AddRange(held.Images); }
                    Emit("notice", new JsonObject { ["text"] = "La session est introuvable sur le disque : elle repart sans son historique." });
                    _ = Task.Run(StartProcess);
                    process.Dispose();
                    return;
                }
            // Every other exit, and a stale generation, goes through the base handling.
            base.Exited(process, generation);
        }
    }

    // ───────────────────────────── GitHub Copilot (ACP) ─────────────────────────────

    /// <summary>Pilotage par ACP (<c>copilot --acp</c>) : requêtes JSON-RPC dans les deux sens sur
    /// l'entrée et la sortie standard, pour répondre aux permissions et relayer le texte.</summary>
    sealed class CopilotLive(LiveSessions owner, string id, LiveLaunch launch, bool existing) : LiveSession(owner, id, launch, existing)
    {
        /// <summary>
        /// JSON-RPC request ids, raised by one per call and kept across relaunches.
        /// </summary>
        int _nextId;
        bool _loading;                     // session/load rejoue l'historique : on l'ignore
        /// <summary>
        /// Requests awaiting their response, by id; Feed completes them and Exited fails them when
        /// the process goes.
        /// </summary>
        readonly Dictionary<int, TaskCompletionSource<JsonObject>> _waiting = [];
        readonly List<string> _queue = [];   // messages reçus avant que la session ACP ne soit prête

        /// <summary>
        /// True once initialize and session/load or session/new have succeeded; until then Send
        /// queues messages.
        /// </summary>
        bool _ready;
        /// <summary>
        /// _segment is the key of the text being written ("c1", "c2"…); a tool call clears it, so
        /// text after a tool goes to a new key.
        /// </summary>
        int _segments;
        string? _segment;

        /// <summary>
        /// Unlike ClaudeLive, the launch is awaited here, so a launch failure reaches the caller
        /// and the session is not registered.
        /// </summary>
        public override async Task<string> StartAsync(string prompt)
        {
            // Copilot ne prend pas de titre ni de contexte en drapeaux : on préfixe le premier message.
            var title = AgentLauncher.FirstLine(Launch.Title).Trim();
            // For example, title T, context C and prompt P give "T\n\nC\n\nP". The title alone is
            // never sent.
            var first = JoinBlocks(Launch.Context, prompt);
            // No title is added when there is nothing else to send.
            if (first.Length > 0 && title.Length > 0) first = title + "\n\n" + first;
            lock (this) Launching = true;
            await LaunchAsync().ConfigureAwait(false);
            if (first.Length > 0)
            {
                // The UI shows the trimmed prompt, or the combined first message when the prompt
                // is blank and only context was given.
                lock (this) BeginTurn(string.IsNullOrWhiteSpace(prompt) ? first : prompt.Trim());
                _ = Task.Run(() => PromptAsync(first));
            }
            return Id;
        }

        /// <summary>
        /// Refused while a turn is pending. When the session is not ready, the message is queued
        /// and a launch started if none is running; queued messages then go as one prompt joined by
        /// blank lines.
        /// </summary>
        public override void Send(string text, IReadOnlyList<string> images)
        {
            lock (this)
            {
                if (Pending > 0) throw new InvalidOperationException("Copilot répond encore : attendez sa réponse, ou arrêtez-la.");
                BeginTurn(text);
                if (!_ready || Process is null)
                {
                    _ready = false;
                    _queue.Add(text);
                    if (!Launching)
                    {
                        Launching = true;
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await LaunchAsync().ConfigureAwait(false);
                                string[] pending;
                                lock (this) { pending = [.. _queue]; _queue.Clear(); }
                                if (pending.Length > 0) await PromptAsync(string.Join("\n\n", pending)).ConfigureAwait(false);
                            }
                            catch (Exception e)
                            {
                                // A failed launch clears the queue and ends the turns through
                                // Fail; LaunchAsync has already killed the process quietly.
                                lock (this) { _queue.Clear(); Fail(e.Message); }
                            }
                        });
                    }
                    return;
                }
            }
            // With a ready session the prompt goes out on the thread pool, outside the lock.
            _ = Task.Run(() => PromptAsync(text));
        }

        /// <summary>
        /// Needs a process, a pending turn and an id. session/cancel is sent without an id, so no
        /// response is awaited; the turn ends when the session/prompt call returns, its stopReason
        /// deciding whether it counts as cancelled.
        /// </summary>
        public override bool Interrupt()
        {
            lock (this)
            {
                if (Process is null || Pending == 0 || Id.Length == 0) return false;
                try
                {
                    Write(new JsonObject
                    {
                        ["jsonrpc"] = "2.0",
                        ["method"] = "session/cancel",
                        ["params"] = new JsonObject { ["sessionId"] = Id },
                    });
                }
                catch (Exception) { }
                return true;
            }
        }

        /// <summary>
        /// Returns false since OnRequest grants permission requests itself and no question is ever
        /// set.
        /// </summary>
        public override bool Answer(JsonObject payload) => false;  // les permissions de Copilot sont accordées d'office

        /// <summary>
        /// Builds the command under the lock, throwing when the CLI is missing, then spawns and
        /// runs initialize followed by session/load or session/new, all under one CopilotStart
        /// timeout.
        /// </summary>
        async Task LaunchAsync()
        {
            bool resume;
            ProcessStartInfo info;
            lock (this)
            {
                var command = Owner._launcher.CommandFor("copilot") ?? throw new InvalidOperationException("La CLI GitHub Copilot est introuvable sur ce poste.");
                resume = HasHistory;
                info = StartInfo(command);
                foreach (var a in new[] { "--acp", "--no-auto-update", "--allow-all" })
                    info.ArgumentList.Add(a);
                if (Launch.Model.Length > 0) { info.ArgumentList.Add("--model"); info.ArgumentList.Add(Launch.Model); }
                if (Launch.Effort.Length > 0) { info.ArgumentList.Add("--effort"); info.ArgumentList.Add(Launch.Effort); }
                // Cleared so Send queues messages until the handshake ends.
                _ready = false;
            }
            try
            {
                // Spawn runs before any call, so Feed is already reading when the first response
                // arrives.
                Spawn(info, (line, gen) => Feed(line, gen));
                using var cts = new CancellationTokenSource(CopilotStart);
                await CallAsync("initialize", new JsonObject
                {
                    ["protocolVersion"] = 1,
                    ["clientCapabilities"] = new JsonObject { ["fs"] = new JsonObject { ["readTextFile"] = false, ["writeTextFile"] = false } },
                }, cts.Token).ConfigureAwait(false);
                if (resume)
                {
                    // _loading makes Feed ignore the session/update notifications that replay the
                    // history during the load.
                    lock (this) _loading = true;
                    try
                    {
                        await CallAsync("session/load", new JsonObject
                        {
                            ["sessionId"] = Id,
                            ["cwd"] = Launch.Cwd,
                            ["mcpServers"] = new JsonArray(),
                        }, cts.Token).ConfigureAwait(false);
                    }
                    finally { lock (this) _loading = false; }
                }
                else
                {
                    var result = await CallAsync("session/new", new JsonObject
                    {
                        ["cwd"] = Launch.Cwd,
                        ["mcpServers"] = new JsonArray(),
                    }, cts.Token).ConfigureAwait(false);
                    // A missing or non-GUID session id is treated as a launch failure.
                    if (!Guid.TryParse((string?)result["sessionId"], out var sid))
                        throw new InvalidOperationException("Copilot n'a pas rendu d'identifiant de session.");
                    // The CLI's id replaces the empty initial one; HasHistory makes the next
                    // launch use session/load.
                    lock (this) { Id = sid.ToString("D"); HasHistory = true; }
                }
                lock (this)
                {
                    _ready = true;
                    // The logged id is the final one, assigned by session/new on creation.
                    Owner._log.Info($"Session copilot hebergee {Id} : processus lance (pid {Process?.Id}, {(resume ? "reprise" : "creation")}).");
                    EmitState();
                }
            }
            catch (Exception e)
            {
                string stderr;
                lock (this) stderr = Stderr.ToString();
                // A failure or a timeout in any step kills the process quietly and is rethrown
                // with a readable message for the caller.
                Owner._log.Error($"Session copilot hebergee {Id} : lancement impossible ({LastLine(stderr)})", e);
                Kill("lancement rate", quiet: true);
                throw new InvalidOperationException("Lancement de GitHub Copilot impossible : " + e.Message);
            }
        }

        /// <summary>
        /// The session/prompt call has no timeout; the turn ends when its answer arrives, and only
        /// if still pending, since Fail or Kill may have ended it meanwhile.
        /// </summary>
        async Task PromptAsync(string text)
        {
            try
            {
                var result = await CallAsync("session/prompt", new JsonObject
                {
                    ["sessionId"] = Id,
                    ["prompt"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
                }, CancellationToken.None).ConfigureAwait(false);
                lock (this)
                    if (Pending > 0) EndTurn(new JsonObject { ["cancelled"] = (string?)result["stopReason"] == "cancelled" });
            }
            catch (Exception e)
            {
                lock (this)
                    if (Pending > 0) Fail("Copilot n'a pas pu répondre : " + e.Message);
            }
        }

        /// <summary>
        /// Id allocation, registration and the write happen under one lock, so ids and lines stay
        /// in step. RunContinuationsAsynchronously keeps awaiting code from running inline inside
        /// Feed while the session lock is held. A timeout faults the task with TimeoutException.
        /// </summary>
        Task<JsonObject> CallAsync(string method, JsonObject parameters, CancellationToken ct)
        {
            var tcs = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (this)
            {
                var id = ++_nextId;
                _waiting[id] = tcs;
                Write(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters });
            }
            if (ct.CanBeCanceled) ct.Register(() => tcs.TrySetException(new TimeoutException("pas de réponse à " + method)));
            return tcs.Task;
        }

        /// <summary>
        /// Unparsable or non-object lines are skipped. A message with no method and an int id
        /// matching a waiting request completes it, with an exception carrying the error message
        /// when an error is present.
        /// </summary>
        bool Feed(string line, int generation)
        {
            JsonObject? message;
            try { message = JsonNode.Parse(line) as JsonObject; }
            catch (JsonException) { return true; }
            if (message is null) return true;
            lock (this)
            {
                if (Generation != generation) return false;
                // Réponse à une de nos requêtes
                if (message["method"] is null && message["id"] is JsonValue idValue
                    && idValue.TryGetValue<int>(out var id) && _waiting.Remove(id, out var waiter))
                {
                    if (message["error"] is JsonObject error) waiter.TrySetException(new InvalidOperationException((string?)error["message"] ?? "erreur"));
                    else waiter.TrySetResult(message["result"] as JsonObject ?? new JsonObject());
                    return true;
                }
                // session/update notifications go to OnUpdate unless a load is replaying history;
                // messages with both a method and an id are requests answered by OnRequest;
                // anything else is ignored.
                if ((string?)message["method"] == "session/update" && !_loading && message["params"]?["update"] is JsonObject update)
                    OnUpdate(update);
                else if (message["method"] is not null && message["id"] is not null)
                    OnRequest((string)message["method"]!, message);
            }
            return true;
        }

        /// <summary>session/update de la spec ACP : morceaux d'agent, morceaux de réflexion,
        /// outils ; le tour se ferme à la réponse de session/prompt.</summary>
        void OnUpdate(JsonObject update)
        {
            // Message chunks append to the current segment; thought chunks set the thinking phase
            // once; tool calls close the segment and add a running step; tool call updates matter
            // only for completed or failed.
            switch ((string?)update["sessionUpdate"])
            {
                case "agent_message_chunk":
                    if (_segment is null)
                        _segment = "c" + (++_segments).ToString(CultureInfo.InvariantCulture);
                    AppendText(_segment, (string?)update["content"]?["text"] ?? "");
                    break;
                case "agent_thought_chunk":
                    if (Phase != "thinking") { Phase = "thinking"; Emit("thinking"); }
                    break;
                case "tool_call":
                    _segment = null;
                    var args = "";
                    if (update["rawInput"] is JsonObject raw)
                        using (var doc = JsonDocument.Parse(raw.ToJsonString()))
                            args = ToolDetail(doc.RootElement);
                    // The detail comes from rawInput when it yields something, else from the title
                    // shortened to 140 characters; a missing kind gives the label "outil".
                    Step((string?)update["toolCallId"] ?? "", (string?)update["kind"] is { Length: > 0 } kind ? KindName(kind) : "outil", args.Length > 0 ? args : Short((string?)update["title"] ?? "", 140), "running");
                    break;
                case "tool_call_update":
                    var status = (string?)update["status"];
                    if (status == "completed" || status == "failed")
                        Step((string?)update["toolCallId"] ?? "", "", "", status == "failed" ? "error" : "done");
                    break;
            }
        }

        /// <summary>Demandes d'autorisation de la CLI : approuvées automatiquement,
        /// mais toute autre requête entrante reçoit une erreur explicite plutôt que le silence.</summary>
        void OnRequest(string method, JsonObject message)
        {
            // Permissions are granted with the first option whose kind starts with "allow",
            // falling back to the first option. Example: options of kinds reject_once and
            // allow_once select allow_once; with no options the optionId is null.
            var id = message["id"]!.DeepClone();
            if (method == "session/request_permission" && message["params"]?["options"] is JsonArray options)
            {
                var allow = options.OfType<JsonObject>().FirstOrDefault(o => ((string?)o["kind"] ?? "").StartsWith("allow", StringComparison.Ordinal)) ?? options.OfType<JsonObject>().FirstOrDefault();
                Write(new JsonObject
                {
                    ["jsonrpc"] = "2.0",
                    ["id"] = id,
                    ["result"] = new JsonObject { ["outcome"] = new JsonObject { ["outcome"] = "selected", ["optionId"] = allow?["optionId"]?.DeepClone() } },
                });
                return;
            }
            // Any other request gets a JSON-RPC "method not found" error instead of no reply.
            Write(new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["error"] = new JsonObject { ["code"] = -32601, ["message"] = "Non pris en charge par Organizator : " + method },
            });
        }

        protected override void Exited(Process process, int generation)
        {
            lock (this)
                // A killed process leaves no process behind it: its calls still waiting are failed too.
                if (Generation == generation || Process is null)
                {
                    // Failing the waiters makes awaited calls such as PromptAsync end with an
                    // IOException instead of staying pending.
                    foreach (var waiter in _waiting.Values)
                        waiter.TrySetException(new IOException("la CLI Copilot s'est arrêtée"));
                    _waiting.Clear();
                    _ready = false;
                }
            base.Exited(process, generation);
        }

        /// <summary>
        /// Maps ACP tool kinds to display labels; unknown kinds give "Outil".
        /// </summary>
        static string KindName(string kind) => kind switch
        {
            "read" => "Lecture",
            "edit" => "Modification",
            "delete" => "Suppression",
            "move" => "Déplacement",
            "search" => "Recherche",
            "execute" => "Commande",
            "fetch" => "Web",
            "think" => "Réflexion",
            _ => "Outil",
        };

        /// <summary>
        /// Trims both parts, drops blank ones and joins the rest with a blank line; two blanks give
        /// "".
        /// </summary>
        static string JoinBlocks(string? first, string? second)
            => string.IsNullOrWhiteSpace(first) ? (second ?? "").Trim()
                : string.IsNullOrWhiteSpace(second) ? first.Trim()
                : first.Trim() + "\n\n" + second.Trim();
    }

    // ───────────────────────────── lectures ─────────────────────────────

    static string RequireId(string? sessionId)
    {
        // Any GUID format is accepted and normalised to lower-case hyphenated form, so ids
        // differing only in format map to one key.
        if (!Guid.TryParse(sessionId, out var id)) throw new InvalidOperationException("Identifiant de session invalide.");
        return id.ToString("D");
    }

    static string RequireDirectory(string? cwd)
    {
        // Blank paths, paths that GetFullPath rejects and directories that do not exist all throw
        // InvalidOperationException with a readable message.
        if (string.IsNullOrWhiteSpace(cwd)) throw new InvalidOperationException("Le dossier de travail n'existe pas.");
        string full;
        try { full = Path.GetFullPath(cwd.Trim()); }
        catch (Exception) { throw new InvalidOperationException("Dossier de travail invalide : " + cwd); }
        if (!Directory.Exists(full)) throw new InvalidOperationException("Le dossier de travail n'existe pas : " + full);
        return full;
    }

    /// <summary>
    /// Log suffix such as " (modele X, effort Y, message initial)", or "" when none applies.
    /// </summary>
    static string Describe(LiveLaunch launch, string prompt)
    {
        var parts = new List<string>(3);
        if (launch.Model.Length > 0) parts.Add("modele " + launch.Model);
        if (launch.Effort.Length > 0) parts.Add("effort " + launch.Effort);
        if (!string.IsNullOrWhiteSpace(prompt)) parts.Add("message initial");
        return parts.Count == 0 ? "" : " (" + string.Join(", ", parts) + ")";
    }

    /// <summary>
    /// Only string values count; numbers, booleans, objects and missing keys give null.
    /// </summary>
    static string? Str(JsonObject? node, string name) => node?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    /// <summary>
    /// "" for a non-object element, a missing property or a non-string value.
    /// </summary>
    static string Text(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? "" : "";

    /// <summary>
    /// Collapses whitespace runs into single spaces, then cuts to max characters plus an ellipsis:
    /// "a\n  b" gives "a b".
    /// </summary>
    static string Short(string text, int max)
    {
        var one = string.Join(' ', (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return one.Length > max ? one[..max].TrimEnd() + "…" : one;
    }

    /// <summary>Résumé lisible de l'entrée d'un outil : le fichier visé, la commande lancée, la requête…</summary>
    static string ToolDetail(JsonElement input)
    {
        // Path keys are tried first and give the file name; otherwise the first non-empty key
        // among command, description, pattern, query, url, prompt and skill, shortened to 140
        // characters; otherwise "".
        if (input.ValueKind != JsonValueKind.Object) return "";
        foreach (var key in new[] { "file_path", "path", "notebook_path" })
        {
            var value = Text(input, key);
            // Trailing separators are trimmed so "src/dir/" gives "dir"; when no file name
            // remains, the full value is returned.
            if (value.Length > 0) return Path.GetFileName(value.TrimEnd('\\', '/'))?.Length > 0 ? Path.GetFileName(value.TrimEnd('\\', '/'))! : value;
        }
        foreach (var key in new[] { "command", "description", "pattern", "query", "url", "prompt", "skill" })
        {
            var value = Text(input, key);
            if (value.Length > 0) return Short(value, 140);
        }
        return "";
    }
}
