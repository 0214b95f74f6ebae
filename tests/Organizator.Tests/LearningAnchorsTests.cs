using System.Text.Json.Nodes;
using Organizator.Services;
using Sample = Organizator.Services.LearningAnchors.Sample;

namespace Organizator.Tests;

public class LearningAnchorsTests
{
    static string Words(int n) => string.Join(' ', Enumerable.Repeat("word", n));

    [Fact]
    public void Samples_are_stored_read_back_picked_one_a_level_and_shown_with_their_scores()
    {
        var dir = Directory.CreateTempSubdirectory("organizator-anchors-").FullName;
        var samples = new List<Sample>
        {
            new("e-a2", "write", "essay", "A2", 1, 3, "Describe your town.", Words(150), "corpus"),
            new("e-b1", "write", "essay", "B1", 2, 3, "", Words(140), "corpus"),
            new("l-b1", "write", "letter", "B1", 0, 0, "", Words(150), "corpus"),
            new("l-b2", "write", "letter", "b2+", 2.5, 6, "", Words(150), "corpus"),
            new("s-b1", "speak", "oral", "B1", 0, 0, "", Words(50), "corpus"),
        };
        LearningAnchors.Write(LearningAnchors.PathOf(dir), samples);
        LearningAnchors.Configure(dir);
        var all = LearningAnchors.All();
        Assert.Equal(5, all.Count);
        // "b2+" is read back as "B2".
        Assert.Equal("B2", all.Single(s => s.Id == "l-b2").Level);
        // A zero score and scale are kept as 0 and 0.
        Assert.Equal((0d, 0), (all.Single(s => s.Id == "l-b1").SwScore, all.Single(s => s.Id == "l-b1").Scale));
        // The file is rewritten without a second Configure, and All already sees six samples.
        LearningAnchors.Write(LearningAnchors.PathOf(dir), [.. samples, new("e-c1", "write", "essay", "C1", 3, 3, "", Words(150), "corpus")]);
        Assert.Equal(6, LearningAnchors.All().Count);

        // Blank text or an unknown level makes the sample unreadable: null.
        Assert.Null(LearningAnchors.Parse(new JsonObject { ["text"] = " ", ["mode"] = "write", ["level"] = "B1" }));
        Assert.Null(LearningAnchors.Parse(new JsonObject { ["text"] = "Hello.", ["mode"] = "write", ["level"] = "D1" }));

        // The requested kind when it covers two levels, else any sample of the mode; lowest level first.
        Assert.Equal(["e-a2", "e-b1", "e-c1"], LearningAnchors.Pick("essay", "write").Select(s => s.Id));
        Assert.Equal(["l-b1", "l-b2"], LearningAnchors.Pick("letter", "write").Select(s => s.Id));
        // "email" has no samples of its own, so one write sample per level comes in, oral ones
        // excluded; for B1 that is l-b1, not e-b1.
        Assert.Equal(["e-a2", "l-b1", "l-b2", "e-c1"], LearningAnchors.Pick("email", "write").Select(s => s.Id));

        // The mode's only sample, an oral one, gives an empty block.
        Assert.Equal("", LearningAnchors.Block("oral", "speak", "sw"));
        var scored = LearningAnchors.Block("essay", "write", "sw");
        Assert.Contains("Niveau A2, note de la tâche 1/3 — consigne : Describe your town.", scored);
        Assert.Contains("Niveau B1, note de la tâche 2/3", scored);
        Assert.DoesNotContain("note de la tâche", LearningAnchors.Block("essay", "write", ""));
        // The mixed fallback shows no scores, even though e-a2 has one. An empty scale key hides
        // them too.
        Assert.DoesNotContain("note de la tâche", LearningAnchors.Block("email", "write", "sw"));
        Directory.Delete(dir, true);
    }
}
