using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using Organizator.Services;

// The start configures process-wide state (PATH, the anchors store, the stand-in's fiche): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Organizator.Tests;

/// <summary>The program as Main runs it, with the stand-ins of stubs/ on PATH: request lines in,
/// reply and event lines out.</summary>
sealed class Harness : IAsyncDisposable
{
    /// <summary>
    /// This bounds every wait for a line and the program's shutdown.
    /// </summary>
    static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);
    public static readonly string Root = FindRoot();

    readonly StreamWriter _input;
    readonly List<JsonObject> _lines = [];
    readonly Task _run;
    int _nextId, _cursor;

    public string Data { get; } = Directory.CreateTempSubdirectory("organizator-data-").FullName;
    public string Work { get; } = Directory.CreateTempSubdirectory("organizator-work-").FullName;

    public Harness(params string[] args)
    {
        // Harnesses share one process PATH. The StartsWith check keeps stubs from being prepended
        // again for each new harness.
        lock (Root)
        {
            var stubs = Path.Combine(Root, "stubs");
            var path = Environment.GetEnvironmentVariable("PATH") ?? "";
            if (!path.StartsWith(stubs + Path.PathSeparator)) Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        }
        // The test writes into this pipe as the program's standard input. Disposing the writer
        // ends the input, which ends RunAsync.
        var pipe = new AnonymousPipeServerStream(PipeDirection.Out);
        _input = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
        var reader = new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, pipe.ClientSafePipeHandle));
        // --data comes last, and Option takes the first occurrence, so a --data passed in args
        // wins over the temporary folder.
        _run = Task.Run(() => Program.RunAsync([.. args, "--data", Data], reader, new Output(this)));
    }

    /// <summary>Sends one request and gives its reply.</summary>
    public JsonObject Send(JsonObject request)
    {
        var id = Interlocked.Increment(ref _nextId);
        request["id"] = id;
        Line(request.ToJsonString());
        // Replies carry no "event". The search starts from the first line because a reply may
        // already have arrived.
        return Wait(l => l["event"] is null && (int?)l["id"] == id, advance: false);
    }

    public void Line(string text) => _input.WriteLine(text);

    public int Count(Func<JsonObject, bool> match) { lock (_lines) return _lines.Count(match); }

    /// <summary>The next live event of that phase (and that test), past the ones already taken.</summary>
    public JsonObject Event(string phase, Func<JsonObject, bool>? also = null)
        => Wait(l => (string?)l["event"] == "live" && (string?)l["phase"] == phase && (also?.Invoke(l) ?? true), advance: true);

    /// <summary>
    /// Events advance a cursor so the same event is never returned twice. Monitor.Wait releases the
    /// lock and wakes on each new line, or every 200 ms to check the deadline.
    /// </summary>
    JsonObject Wait(Func<JsonObject, bool> match, bool advance)
    {
        var until = DateTime.UtcNow + Patience;
        lock (_lines)
            while (true)
            {
                for (var i = advance ? _cursor : 0; i < _lines.Count; i++)
                    if (match(_lines[i]))
                    {
                        if (advance) _cursor = i + 1;
                        return _lines[i];
                    }
                if (DateTime.UtcNow > until)
                    throw new TimeoutException("Rien de tel dans :\n" + string.Join("\n", _lines.Select(l => l.ToJsonString())));
                Monitor.Wait(_lines, 200);
            }
    }

    public async ValueTask DisposeAsync()
    {
        _input.Dispose();
        // WaitAsync throws if the program has not stopped within Patience.
        await _run.WaitAsync(Patience);
        foreach (var dir in new[] { Data, Work })
            try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar))!;
        return dir;
    }

    sealed class Output(Harness owner) : TextWriter
    {
        public override Encoding Encoding => Encoding.UTF8;

        /// <summary>
        /// Program writes each line through WriteLine(string), so every call is one whole JSON
        /// object. Any other output line would throw here.
        /// </summary>
        public override void WriteLine(string? value)
        {
            lock (owner._lines) { owner._lines.Add(JsonNode.Parse(value!)!.AsObject()); Monitor.PulseAll(owner._lines); }
        }
    }
}
