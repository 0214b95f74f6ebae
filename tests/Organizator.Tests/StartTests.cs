/*
 * Runs learning jobs through the "learn" request of the started program and checks how their
 * results are repaired or rejected. Learn writes the fiche the model should return, names it in an
 * environment variable for the single Send, then clears it. So each case sees only its own fiche,
 * and the calls in one test run one after another. The cases cover the prof reply and its exercise
 * offer, the cortex map and chat proposal, the TOEIC answer check, and unknown or unreadable
 * requests.
 */
using System.Text.Json.Nodes;

namespace Organizator.Tests;

/// <summary>The learning jobs through the start, the Claude stand-in answering with a given fiche.</summary>
public class StartTests
{
    /// <summary>
    /// The fiche file is rewritten in the work folder on each call, so within one harness only the
    /// latest fiche counts.
    /// </summary>
    static JsonObject Learn(Harness h, string job, JsonObject parameters, JsonObject fiche)
    {
        var file = Path.Combine(h.Work, "fiche.json");
        File.WriteAllText(file, fiche.ToJsonString());
        Environment.SetEnvironmentVariable("CLAUDE_STANDIN_FICHE", file);
        try { return h.Send(new JsonObject { ["type"] = "learn", ["job"] = job, ["params"] = parameters, ["context"] = "Développeur, niveau B1." }); }
        finally { Environment.SetEnvironmentVariable("CLAUDE_STANDIN_FICHE", null); }
    }

    /// <summary>
    /// The speech given here never matches the reply, so any speech in the result that quotes the
    /// reply was built from the reply itself.
    /// </summary>
    static JsonObject Prof(string reply, JsonObject exercise) => new()
    {
        ["reply"] = reply,
        ["speech"] = new JsonArray(new JsonObject { ["lang"] = "en", ["text"] = "Something else entirely." }),
        ["examples"] = new JsonArray(new JsonObject { ["en"] = "I have lived here for five years.", ["fr"] = "J'habite ici depuis cinq ans." }),
        ["followUps"] = new JsonArray("Et avec le prétérit ?"),
        ["exercise"] = exercise,
    };

    [Fact]
    public async Task The_prof_keeps_its_reply_rebuilds_its_speech_and_offers_a_focused_exercise()
    {
        await using var h = new Harness();
        const string reply = "On dit **since** pour le point de départ : I have lived here since May.";
        var offer = new JsonObject { ["offer"] = true, ["skill"] = "read", ["type"] = "lang.tenses", ["minutes"] = 15, ["focus"] = "for et since", ["titleFr"] = "For ou since" };
        var result = Learn(h, "prof", new JsonObject { ["level"] = "b1", ["lang"] = "fr" }, Prof(reply, offer))["result"]!;
        Assert.Equal(reply, (string?)result["reply"]);
        var spoken = string.Join(" ", result["speech"]!.AsArray().Select(s => (string?)s!["text"]));
        // The bold markers around "since" are gone in the spoken text.
        Assert.Contains("On dit since pour le point de départ", spoken);
        Assert.Equal(15, (int)result["exercise"]!["minutes"]!);
        // The offer's skill "read" comes back as "lang".
        Assert.Equal("lang", (string?)result["exercise"]!["skill"]);

        // Empty type, focus and title make the offer unusable.
        var unfocused = new JsonObject { ["offer"] = true, ["skill"] = "lang", ["type"] = "", ["minutes"] = 5, ["focus"] = "", ["titleFr"] = "" };
        var dropped = Learn(h, "prof", [], Prof(reply, unfocused))["result"]!["exercise"]!;
        // The unusable offer is turned off and its minutes set to 0, rather than the request
        // failing.
        Assert.Equal((false, 0), ((bool)dropped["offer"]!, (int)dropped["minutes"]!));

        // offer already belongs to the fiche built earlier. A JsonNode can have only one parent,
        // so it is cloned before it goes into another object.
        var empty = Learn(h, "prof", [], Prof("", (JsonObject)offer.DeepClone()));
        // An empty reply fails the whole request with this error.
        Assert.Equal((false, "Le professeur n’a rien répondu."), ((bool)empty["ok"]!, (string?)empty["error"]));
    }

    [Fact]
    public async Task The_cortex_organizes_its_map_and_chats_without_an_empty_programme()
    {
        await using var h = new Harness();
        // Builds a map node carrying only ref, parent and title; summary and query are left empty.
        static JsonObject Node(string id, string parent, string title) => new() { ["ref"] = id, ["parent"] = parent, ["title"] = title, ["summaryFr"] = "", ["query"] = "" };
        var map = new JsonObject
        {
            ["nodes"] = new JsonArray(Node("root", "", "Mon cortex"), Node("bad ref!", "root", "Perdu"), Node("n1", "root", "Python.")),
            ["merged"] = new JsonArray(new JsonObject { ["from"] = "n1", ["into"] = "n1" }, new JsonObject { ["from"] = "n2", ["into"] = "n1" }),
            ["noteFr"] = "Carte rangée.",
        };
        var parameters = new JsonObject { ["mode"] = "organize", ["nodes"] = new JsonArray(new JsonObject { ["id"] = "root", ["parent"] = "", ["title"] = "Mon cortex" }) };
        var organized = Learn(h, "cortex", parameters, map)["result"]!;
        // The node whose ref holds a space and "!" is dropped.
        Assert.Equal(["root", "n1"], organized["nodes"]!.AsArray().Select(n => (string)n!["ref"]!));
        // The trailing full stop of "Python." is removed.
        Assert.Equal("Python", (string?)organized["nodes"]![1]!["title"]);
        // The merge of n1 into itself is dropped; only n2 into n1 remains.
        Assert.Equal("n2", (string?)organized["merged"]!.AsArray().Single()!["from"]);

        var chat = new JsonObject
        {
            ["reply"] = "Voici une idée.",
            ["proposal"] = new JsonObject { ["action"] = "new", ["target"] = "", ["attach"] = "", ["title"] = "Rome", ["summaryFr"] = "", ["query"] = "", ["steps"] = new JsonArray() },
            ["followUps"] = new JsonArray(),
        };
        var answered = Learn(h, "cortex", new JsonObject { ["mode"] = "chat", ["message"] = "Un programme sur Rome ?" }, chat)["result"]!;
        // A "new" proposal with no steps is downgraded to "none", and its title is cleared.
        Assert.Equal(("Voici une idée.", "none", ""), ((string?)answered["reply"], (string?)answered["proposal"]!["action"], (string?)answered["proposal"]!["title"]));
    }

    [Fact]
    public async Task The_toeic_check_neutralises_doubtful_questions_flags_guessable_ones_and_profiles_the_set()
    {
        await using var h = new Harness();
        // Each question shares the same stem and options; only the id and the key index differ.
        static JsonObject Question(string id, int answer) => new()
        {
            ["id"] = id, ["stem"] = "What does the man want to do?", ["answer"] = answer, ["cefr"] = "A2",
            ["options"] = new JsonArray("Book a room", "Change his flight", "Rent a car", "Cancel a meeting"),
        };
        var content = new JsonObject
        {
            ["listening"] = new JsonArray(new JsonObject
            {
                ["id"] = "s1", ["part"] = 3,
                ["audio"] = new JsonArray(new JsonObject { ["speaker"] = "M", ["text"] = "Hello, I would like to book a room for two nights next week. Is there a room with a view of the lake?" }),
                ["questions"] = new JsonArray(Question("q1", 0), Question("q2", 0), Question("q3", 2)),
            }),
        };
        // Builds the checker's verdict for one question: its chosen letter, the letters it finds
        // defensible, and its confidence.
        static JsonObject Verdict(string id, string choice, string confidence, params string[] defensible) => new()
        {
            ["id"] = id, ["choice"] = choice, ["defensible"] = new JsonArray([.. defensible.Select(d => (JsonNode?)d)]), ["confidence"] = confidence, ["issue"] = "",
        };
        // q1: the checker picks B against a key of the first option. q2: it agrees but also finds
        // C defensible, at medium confidence. q3: it agrees with high confidence and finds only C
        // defensible.
        var fiche = new JsonObject { ["answers"] = new JsonArray(Verdict("q1", "B", "high", "B"), Verdict("q2", "A", "medium", "A", "C"), Verdict("q3", "C", "high", "C")) };
        var result = Learn(h, "toeic.check", new JsonObject { ["content"] = content }, fiche)["result"]!;

        var set = result["listening"]![0]!;
        var q = set["questions"]!.AsArray();
        // The first two questions are neutralised: one by disagreement, one by a second defensible
        // option.
        Assert.True((bool)q[0]!["neutral"]!);
        Assert.True((bool)q[1]!["neutral"]!);
        Assert.Null(q[2]!["neutral"]);
        // q3 is flagged guessable rather than neutral.
        Assert.True((bool)q[2]!["guessable"]!);
        Assert.Null(q[0]!["guessable"]);
        var check = result["check"]!;
        // The summary counts three questions checked, two neutral and one guessable, with blind
        // true and model "claude".
        Assert.Equal(("ok", 3, 2, 1, true, "claude"), ((string?)check["status"], (int)check["checked"]!, (int)check["neutral"]!, (int)check["guessable"]!, (bool)check["blind"]!, (string?)check["model"]));
        // The lexical profile counts the tokens of the audio text, which has more than 20 words.
        Assert.True((int)set["lex"]!["tokens"]! >= 20);
        Assert.All(q, x => Assert.NotNull(x!["lexGap"]));
    }

    [Fact]
    public async Task Unknown_requests_and_lines_that_are_not_json_get_an_error_reply()
    {
        await using var h = new Harness();
        var unknown = h.Send(new JsonObject { ["type"] = "nope" });
        Assert.Equal((false, "Demande inconnue : nope"), ((bool)unknown["ok"]!, (string?)unknown["error"]));
        // A known type with an unknown job also gets ok false.
        Assert.False((bool)h.Send(new JsonObject { ["type"] = "learn", ["job"] = "dance" })["ok"]!);
        h.Line("pas du JSON");
        // Valid JSON that is not an object is refused like a line that is not JSON at all.
        h.Line("[1, 2]");
        // Those lines are answered as they are read, so before the request that follows them.
        Assert.True((bool)h.Send(new JsonObject { ["type"] = "live.state" })["ok"]!);
        // Each refused line gets its own reply with a null id, so exactly two such replies are
        // expected.
        Assert.Equal(2, h.Count(l => l.ContainsKey("id") && l["id"] is null && (bool?)l["ok"] == false));
    }
}
