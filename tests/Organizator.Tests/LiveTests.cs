/*
 * Drives live agent conversations through the Harness: each test starts or reopens a session with
 * a request, then waits on the event stream for user, text, tool, question, show, notice, state
 * and done events in the order they must arrive. Req and Start build the requests, and Says is the
 * usual event filter. A session id from live.start or live.open is the key for every later
 * live.send, live.stop, live.answer and live.close, so those calls only make sense after it
 * exists.
 */
using System.Text.Json.Nodes;

namespace Organizator.Tests;

public class LiveTests
{
    /// <summary>
    /// Adds sessionId and text only when given, so a request like live.state carries the type
    /// alone.
    /// </summary>
    static JsonObject Req(string type, string? sessionId = null, string? text = null)
    {
        var r = new JsonObject { ["type"] = type };
        if (sessionId is not null) r["sessionId"] = sessionId;
        if (text is not null) r["text"] = text;
        return r;
    }

    /// <summary>
    /// Every session starts in the harness work folder with the title "Essai". The test fails on a
    /// refused start and otherwise returns the new session id.
    /// </summary>
    static string Start(Harness h, string prompt, string provider = "claude")
    {
        var started = h.Send(new JsonObject { ["type"] = "live.start", ["provider"] = provider, ["cwd"] = h.Work, ["title"] = "Essai", ["prompt"] = prompt });
        Assert.True((bool)started["ok"]!, started.ToJsonString());
        return (string)started["result"]!["sessionId"]!;
    }

    /// <summary>
    /// An event without text is read as an empty string, so the filter rejects it rather than
    /// throwing.
    /// </summary>
    static Func<JsonObject, bool> Says(string text) => e => ((string?)e["text"] ?? "").Contains(text);

    [Fact]
    public async Task A_claude_conversation_streams_text_images_tools_and_cost_then_stops_and_closes()
    {
        await using var h = new Harness();
        var id = Start(h, "bonjour");
        Assert.Equal("bonjour", (string?)h.Event("user")["text"]);
        h.Event("text", e => (string?)e["text"] == "Reçu : bonjour");
        // A finished turn must report a positive cost.
        Assert.True((double)h.Event("done")["cost"]! > 0);

        var image = Path.Combine(h.Work, "capture.png");
        File.WriteAllBytes(image, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3]);
        var send = Req("live.send", id, "voici une capture");
        // The image goes by file path, and the reply counts it as "(1 image)".
        send["images"] = new JsonArray(image);
        Assert.True((bool)h.Send(send)["ok"]!);
        h.Event("text", Says("Reçu : voici une capture (1 image)"));
        h.Event("done");

        h.Send(Req("live.send", id, "run echo outil"));
        // A tool call shows up as two tool events: "running" first, then "done" with the command
        // as detail.
        Assert.Equal("running", (string?)h.Event("tool")["status"]);
        var done = h.Event("tool");
        Assert.Equal(("done", "echo outil"), ((string?)done["status"], (string?)done["detail"]));
        h.Event("text", Says("outil"));
        h.Event("done");

        // "wait 30" keeps the turn busy long enough for live.stop to cut it short; the reply is
        // awaited only up to the user echo.
        h.Send(Req("live.send", id, "wait 30"));
        h.Event("user", Says("wait 30"));
        Assert.True((bool)h.Send(Req("live.stop", id))["result"]!["stopped"]!);
        Assert.True((bool)h.Event("done")["cancelled"]!);

        var state = h.Send(Req("live.state"))["result"]!["sessions"]!.AsArray().Single(s => (string?)s!["sessionId"] == id)!;
        // After a stop the CLI process is still running, but no turn is busy. Only live.close ends
        // the process, which the state event with running false confirms.
        Assert.Equal((true, false), ((bool)state["running"]!, (bool)state["busy"]!));
        Assert.True((bool)h.Send(Req("live.close", id))["result"]!["closed"]!);
        h.Event("state", e => (bool?)e["running"] == false);
    }

    [Fact]
    public async Task The_agent_question_gets_its_answer_and_a_plan_can_be_refused()
    {
        await using var h = new Harness();
        var id = Start(h, "ask Quelle couleur ?");
        var question = h.Event("question");
        Assert.Equal("ask", (string?)question["kind"]);
        Assert.Equal("Quelle couleur ?", (string?)question["questions"]![0]!["question"]);
        var answer = Req("live.answer", id);
        // The answer must carry the request id taken from the question event, and answers are
        // keyed by the question text.
        answer["request"] = (string?)question["request"];
        answer["answers"] = new JsonObject { ["Quelle couleur ?"] = "Bleu" };
        Assert.True((bool)h.Send(answer)["result"]!["answered"]!);
        h.Event("text", Says("Réponse reçue : Quelle couleur ? Bleu"));
        h.Event("done");

        h.Send(Req("live.send", id, "plan Tout réécrire"));
        var plan = h.Event("question", e => (string?)e["kind"] == "plan");
        Assert.Equal("Tout réécrire", (string?)plan["plan"]);
        var refusal = Req("live.answer", id);
        refusal["request"] = (string?)plan["request"];
        // A plan is refused with allow false plus a message, and the message comes back in the
        // agent's reply.
        refusal["allow"] = false;
        refusal["message"] = "Pas maintenant";
        h.Send(refusal);
        h.Event("text", Says("Plan refusé : Pas maintenant"));
        // The same request can't be answered twice.
        Assert.False((bool)h.Send(refusal)["result"]!["answered"]!);
    }

    [Fact]
    public async Task The_agent_shows_a_document_of_its_folder_and_hears_of_a_missing_one()
    {
        await using var h = new Harness();
        File.WriteAllText(Path.Combine(h.Work, "plan.md"), "# Plan");
        var id = Start(h, "show plan.md");
        // A relative name is resolved against the session cwd, so the show event carries the full
        // path.
        Assert.Equal(Path.Combine(h.Work, "plan.md"), (string?)h.Event("show")["path"]);
        h.Event("text", Says("Document ouvert"));
        h.Event("done");

        h.Send(Req("live.send", id, "show absent.md"));
        // A missing document is reported as text with its full path, not as a failed request.
        h.Event("text", Says("Fichier introuvable : " + Path.Combine(h.Work, "absent.md")));
    }

    [Fact]
    public async Task A_reopened_conversation_the_cli_no_longer_has_restarts_without_history()
    {
        await using var h = new Harness();
        // A fresh Guid gives live.open an id that the CLI has no history for.
        var id = Guid.NewGuid().ToString();
        var open = Req("live.open", id);
        open["cwd"] = h.Work;
        Assert.True((bool)h.Send(open)["ok"]!);
        h.Send(Req("live.send", id, "on reprend"));
        // Sent before the CLI quits: it goes to the new process with the first one, in one turn.
        h.Send(Req("live.send", id, "et encore"));
        h.Event("notice", Says("repart sans son historique"));
        // The two sends reach the new process joined by a blank line, as one message.
        h.Event("text", e => (string?)e["text"] == "Reçu : on reprend\n\net encore");
        h.Event("done");
        Assert.False((bool)h.Event("state")["busy"]!);
    }

    [Fact]
    public async Task A_copilot_conversation_runs_a_tool_stops_closes_and_reopens()
    {
        await using var h = new Harness();
        var id = Start(h, "bonjour", "copilot");
        // The copilot session id must parse as a Guid.
        Assert.True(Guid.TryParse(id, out _));
        // Copilot takes no title flag: the title opens the first message.
        h.Event("text", Says("Reçu : Essai\n\nbonjour"));
        h.Event("done");
        h.Send(Req("live.send", id, "run echo copilote"));
        var step = h.Event("tool");
        Assert.Equal(("running", "echo copilote"), ((string?)step["status"], (string?)step["detail"]));
        Assert.Equal("done", (string?)h.Event("tool")["status"]);
        h.Event("text", Says("Reçu : run echo copilote"));
        h.Event("done");

        h.Send(Req("live.send", id, "wait 30"));
        h.Event("user");
        h.Send(Req("live.stop", id));
        Assert.True((bool)h.Event("done")["cancelled"]!);
        Assert.True((bool)h.Send(Req("live.close", id))["result"]!["closed"]!);

        // Reopening a closed copilot session with the same id needs the provider and cwd again.
        // The next turn must finish normally, not cancelled.
        var open = Req("live.open", id);
        open["provider"] = "copilot";
        open["cwd"] = h.Work;
        h.Send(open);
        h.Send(Req("live.send", id, "de retour"));
        h.Event("text", Says("Reçu : de retour"));
        Assert.False((bool)h.Event("done")["cancelled"]!);
    }
}
