/*
 * Calls the prompt and formatting rules directly, without a process: the model catalogue JSON, the
 * seeded placement domains, how a spoken reply is matched and split by language, how image
 * attachments are vetted, and how prompts render the map tree and trim long histories. Each test
 * builds its input inline and checks the exact output, so the expected strings pin down the format
 * as well as the behaviour.
 */
using System.Text.Json.Nodes;
using Organizator.Services;

namespace Organizator.Tests;

public class RuleTests
{
    [Fact]
    public void The_model_catalogue_leaves_out_empty_fields_and_writes_enabled_only_when_false()
    {
        // haiku has an empty name and price and a null usage, so only its id should be written.
        // opus is disabled, which is the one case where enabled appears.
        var json = new ModelCatalogInfo("sonnet", null, 42, [new ModelGroup("claude",
            [new ModelOption("haiku", "", null, ""), new ModelOption("opus", "Opus", "Raisonnement", "$$$", false)])]).ToJson();
        var items = json["groups"]![0]!["items"]!;
        Assert.Equal("""{"id":"haiku"}""", items[0]!.ToJsonString());
        Assert.Equal("""{"id":"opus","name":"Opus","usage":"Raisonnement","price":"$$$","enabled":false}""", items[1]!.ToJsonString());
        Assert.Equal(("sonnet", 42L), ((string?)json["defaultModel"], (long)json["fetchedAt"]!));
    }

    [Fact]
    public void Placement_domains_follow_their_seed_put_recent_ones_last_and_wrap()
    {
        // Builds a bilan request from a seed and a list of recent domain ids, and returns the ids
        // picked from offset for count.
        static List<string> Ids(int seed, int offset = 0, int count = 21, params string[] recent) => BilanDomains.Pick(
            new LearnRequest("bilan", new JsonObject { ["seed"] = seed, ["recentDomains"] = new JsonArray([.. recent.Select(r => (JsonNode?)r)]) }, ""),
            offset, count).Select(d => d.id).ToList();
        // The same seed must give the same order; another seed must give a different one.
        Assert.Equal(Ids(7), Ids(7));
        Assert.NotEqual(Ids(7), Ids(8));
        // Recent domains move to the end in the order they were first named. The repeated "travel"
        // and the unknown id add nothing.
        var order = Ids(7, 0, 21, "travel", "office", "travel", "unknown");
        Assert.Equal(["travel", "office"], order[^2..]);
        // Asking for 30 returns only the 21 domains there are.
        Assert.Equal(21, Ids(7, 0, 30).Count);
        var all = Ids(7);
        // Offset 19 with count 4 wraps around the list: items 19 and 20, then 0 and 1.
        Assert.Equal([all[19], all[20], all[0], all[1]], Ids(7, 19, 4));

        // Parts and domains are paired in order; the third part has no domain and gets no line.
        var line = BilanDomains.Line(["Partie 1", "Partie 2", "Partie 3"], [("a", "vie de bureau"), ("b", "voyages")]);
        Assert.Equal("Domaines imposés (tous différents) :\n- Partie 1 : vie de bureau\n- Partie 2 : voyages\n", line);
    }

    [Fact]
    public void A_spoken_reply_matches_what_was_heard_and_splits_by_language()
    {
        const string reply = "one two three four five six seven eight nine ten";
        // Seven of the reply's ten words are heard across the two fragments: exactly 70 %.
        Assert.True(SpokenReply.Matches(reply, ["one two three four", "five six seven"]));
        Assert.False(SpokenReply.Matches(reply, ["one two three four five six"]));          // under 70 % of the reply
        // With this and the next case, the required share of reply words among the heard words
        // lies between 84 and 88 %.
        Assert.True(SpokenReply.Matches(reply, [reply + " " + reply, "seven eight x y z"]));   // 22 of 25 heard words are the reply's: 88 %
        Assert.False(SpokenReply.Matches(reply, [reply + " " + reply, "seven x y z w"]));      // 21 of 25: 84 %
        Assert.False(SpokenReply.Matches(reply, []));

        // Each line becomes a segment in its detected language. The short "Okay." stays in the
        // French segment rather than starting an English one.
        var mixed = SpokenReply.Segments("Is it clear? You have it.\nBonjour, je suis là. Et vous ? Okay.", null);
        Assert.Equal("""[{"lang":"en","text":"Is it clear? You have it."},{"lang":"fr","text":"Bonjour, je suis là. Et vous ? Okay."}]""",
            mixed.ToJsonString(new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        // A forced language gives a single segment in that language, even when the text mixes two.
        Assert.Equal(["en"], SpokenReply.Segments("Is it clear? Bonjour, je suis là.", "en").Select(s => (string?)s!["lang"]));
        var alternating = string.Join(" ", Enumerable.Range(0, 6).Select(_ => "It is good. C'est bon."));
        // Six pairs make twelve alternating sentences, and only ten segments are expected.
        Assert.Equal(10, SpokenReply.Segments(alternating, null).Count);
    }

    [Fact]
    public void A_message_carries_the_images_the_api_reads_within_its_limits()
    {
        // Each run uses its own temporary folder and log file, deleted at the end.
        var dir = Directory.CreateTempSubdirectory("organizator-images-").FullName;
        var logFile = Path.Combine(dir, "organizator.log");
        var log = new HostLog(logFile);
        // Writes the given leading bytes plus eight zero bytes, so the file's content, not its
        // name, sets the format.
        string File_(string name, params byte[] head)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllBytes(path, [.. head, 0, 0, 0, 0, 0, 0, 0, 0]);
            return path;
        }
        var png = File_("a.png", 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A);
        var jpeg = File_("b.jpg", 0xFF, 0xD8, 0xFF);
        var gif = File_("c.gif", 0x47, 0x49, 0x46, 0x38);
        var webp = File_("d.webp", 0x52, 0x49, 0x46, 0x46, 1, 2, 3, 4, 0x57, 0x45, 0x42, 0x50);
        var text = File_("e.png", (byte)'h', (byte)'i');
        var heavy = Path.Combine(dir, "f.png");
        // Adds MaxImageBytes zero bytes after a valid PNG, so the file is over the limit by the
        // size of the PNG.
        File.WriteAllBytes(heavy, [.. File.ReadAllBytes(png), .. new byte[MessageContent.MaxImageBytes]]);

        // If no image is accepted, Build returns the plain text instead of a block array.
        // Wrong-format, too heavy and missing files are all skipped.
        Assert.Equal("bonjour", (string?)MessageContent.Build("bonjour", [text, heavy, Path.Combine(dir, "absent.png")], log));
        // The text block comes first; the image blocks follow in the order given, without the file
        // named .png that holds text.
        var content = MessageContent.Build("bonjour", [png, jpeg, text, gif, webp], log).AsArray();
        Assert.Equal("bonjour", (string?)content[0]!["text"]);
        Assert.Equal(["image/png", "image/jpeg", "image/gif", "image/webp"], content.Skip(1).Select(b => (string?)b!["source"]!["media_type"]));
        // Twenty-five attachments are capped at 20 images.
        Assert.Equal(20, MessageContent.ImageCount(MessageContent.Build("bonjour", [.. Enumerable.Repeat(png, 25)], log)));
        var logged = File.ReadAllText(logFile);
        Assert.Contains("Image jointe d'un format que l'API ne lit pas : l'agent a son chemin (e.png)", logged);
        Assert.Contains("Image jointe trop lourde", logged);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void The_prompts_list_the_map_as_a_tree_and_keep_only_the_latest_turns()
    {
        // Roles alternate, starting with userRole on odd turns, and the last turn has empty text.
        static JsonArray Turns(int n, string userRole) => [.. Enumerable.Range(1, n).Select(i =>
            (JsonNode?)new JsonObject { ["role"] = i % 2 == 1 ? userRole : "prof", ["text"] = i == n ? "" : $"tour {i:00}" })];
        var nodes = new JsonArray(
            new JsonObject { ["id"] = "root", ["parent"] = "", ["title"] = "Mon cortex" },
            new JsonObject { ["id"] = "n1", ["parent"] = "root", ["title"] = "Python" },
            new JsonObject { ["id"] = "lost", ["parent"] = "gone", ["title"] = "Orphelin" });
        var map = CortexGenre.Compose(new LearnRequest("cortex", new JsonObject { ["mode"] = "organize", ["nodes"] = nodes }, "")).User;
        // Children are indented two spaces under their parent. A node whose parent is not in the
        // list is written at the top level.
        Assert.Contains("- root | Mon cortex |  | \n  - n1 | Python |  | \n- lost | Orphelin |  | \n", map);

        var chat = CortexGenre.Compose(new LearnRequest("cortex", new JsonObject { ["mode"] = "chat", ["history"] = Turns(21, "user") }, "")).User;
        // The chat prompt keeps history from turn 10 onward.
        Assert.Contains("tour 10", chat);
        Assert.DoesNotContain("tour 09", chat);

        // 16 turns with text: the empty last one doesn't count.
        var prof = ProfGenre.Compose(new LearnRequest("prof", new JsonObject { ["history"] = Turns(21, "user") }, "")).User;
        // Turn 5 is odd, so it is a user turn and is labelled "Apprenant".
        Assert.Contains("Apprenant : tour 05", prof);
        Assert.DoesNotContain("tour 04", prof);
        var simpler = ProfGenre.Compose(new LearnRequest("prof", new JsonObject { ["way"] = "simpler" }, "")).User;
        Assert.Contains("réexplique plus simplement", simpler);
        // An unknown way gives the same prompt as no parameters at all.
        Assert.Equal(ProfGenre.Compose(new LearnRequest("prof", [], "")).User,
            ProfGenre.Compose(new LearnRequest("prof", new JsonObject { ["way"] = "bogus" }, "")).User);
    }
}
