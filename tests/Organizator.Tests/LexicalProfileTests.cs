using Organizator.Services;

namespace Organizator.Tests;

public class LexicalProfileTests
{
    const string Everyday =
        "Every morning I get up at seven, have a shower and make breakfast for the family. " +
        "Then I take the children to school and go to work. I like my job because my colleagues are friendly. " +
        "In the evening we cook dinner, watch television and talk about our day. " +
        "On weekends we visit my parents or walk in the park when the weather is nice. I'm going to buy a new bike next week.";

    const string Hard =
        "The committee's preliminary assessment suggests that the proposed merger would substantially diminish competition in the regional freight sector. " +
        "Stakeholders have expressed considerable scepticism regarding the projected efficiencies, arguing that the consolidation of distribution networks " +
        "could jeopardize the livelihoods of subcontractors and exacerbate existing disparities in rural infrastructure.";

    [Fact]
    public void An_everyday_text_profiles_low_and_a_harder_one_higher_with_its_words()
    {
        // Of takes the text and, optionally, the target level.
        var plain = LexicalProfile.Of(Everyday, "A2")!;
        Assert.True(plain.Level95 is "A1" or "A2", plain.Level95 + " " + LexicalProfile.Describe(plain));
        // At most 2 % of the words may fall outside the lists.
        Assert.True(plain.OffList <= 0.02, "hors liste : " + string.Join(", ", plain.Above));

        var hard = LexicalProfile.Of(Hard, "B1")!;
        // A positive gap means the text's level lies above the target.
        Assert.True(LexicalProfile.Gap(hard.Level95, "B1") > 0, hard.Level95);
        Assert.Contains("merger", hard.Above);
        Assert.Contains("scepticism", hard.Above);
        Assert.DoesNotContain("the", hard.Above);
    }

    [Fact]
    public void Contractions_names_short_texts_and_gaps_follow_the_rules()
    {
        // 18 plain words, then won't and I'm: each contraction counts as two listed words.
        const string words = "we sit in the garden and eat bread with cheese and drink cold milk in the warm sun . ";
        var split = LexicalProfile.Of(words + "You won't be late . I'm here .")!;
        Assert.Equal(26, split.Tokens);
        Assert.Equal(0, split.OffList);

        // A capitalised word inside a sentence is a name: neither counted nor off list.
        var named = LexicalProfile.Of(words + "We met Zorblax and Green at the station .")!;
        // 18 words plus 8, less Zorblax and Green, make 24. "We" opens a sentence, so it counts.
        Assert.Equal(24, named.Tokens);
        Assert.Equal(0, named.OffList);

        // 19 words give no profile; 20 are needed.
        Assert.Null(LexicalProfile.Of("one two three four five six seven eight nine ten eleven twelve thirteen fourteen fifteen sixteen seventeen eighteen nineteen"));
        Assert.NotNull(LexicalProfile.Of("one two three four five six seven eight nine ten eleven twelve thirteen fourteen fifteen sixteen seventeen eighteen nineteen twenty"));

        // Gaps are clamped to between -3 and 3, and an empty target gives 0.
        Assert.Equal(3, LexicalProfile.Gap("C2+", "A2"));
        Assert.Equal(-3, LexicalProfile.Gap("A1", "C2"));
        Assert.Equal(1, LexicalProfile.Gap("C2+", "C2"));
        Assert.Equal(0, LexicalProfile.Gap("B1", ""));
    }
}
