/*
 * Tests OllamaMangaPlanner against the LocalModels server: planning and anchor calls go over HTTP,
 * while Validate runs on plans built here. ValidPlan is a one-page, one-panel shoujo plan with one
 * speech balloon that passes Validate. WithBalloons swaps only that panel's balloons, so each
 * balloon case below breaks a single rule.
 */
using MangaPanelGeneratorWin.Models;
using MangaPanelGeneratorWin.Services;

namespace MangaPanelGeneratorWin.Tests;

[Collection("LocalModels")]
public sealed class OllamaMangaPlannerTests
{
    private static MangaBalloonPlan Speech(string placement, string speaker = "Aki", string presetId = "speech-oval") =>
        new(presetId, "Hello.", placement, speaker, "middle-left");

    private static MangaPlan ValidPlan() => new(
        1, "shoujo", "Title", "Synopsis", "manga style", "",
        new List<MangaCharacterPlan> { new("Aki", "tall, long black hair") },
        new List<MangaPagePlan>
        {
            new(new List<MangaPanelPlan> { new("Beat", "Aki stands at the station at dusk", "", new List<MangaBalloonPlan> { Speech("top-left") }) }),
        });

    private static MangaPlan WithBalloons(params MangaBalloonPlan[] balloons)
    {
        MangaPlan plan = ValidPlan();
        return plan with { Pages = new List<MangaPagePlan> { new(new List<MangaPanelPlan> { plan.Pages[0].Panels[0] with { Balloons = balloons.ToList() } }) } };
    }

    [Fact]
    public async Task PlanAsync_returns_a_valid_plan_with_the_asked_preset_and_page_count()
    {
        using var planner = new OllamaMangaPlanner();
        MangaPlan plan = await planner.PlanAsync("  A courier races a storm across rooftops  ", "gag", 3, CancellationToken.None);

        Assert.Equal("gag", plan.Preset);
        Assert.Equal(3, plan.Pages.Count);
        Assert.Null(OllamaMangaPlanner.Validate(plan, "gag", 3));
    }

    [Fact]
    public async Task PlanAsync_rejects_bad_arguments_before_asking_the_model()
    {
        using var planner = new OllamaMangaPlanner();
        await Assert.ThrowsAsync<ArgumentException>(() => planner.PlanAsync("   ", "gag", 1, CancellationToken.None));
        // Preset matching is case-sensitive, so "Gag" fails, and 0 and 13 pages are both out of
        // range.
        await Assert.ThrowsAsync<ArgumentException>(() => planner.PlanAsync("concept", "Gag", 1, CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => planner.PlanAsync("concept", "gag", 0, CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => planner.PlanAsync("concept", "gag", 13, CancellationToken.None));
    }

    [Fact]
    public void Validate_applies_the_plan_rules()
    {
        MangaPlan plan = ValidPlan();
        Assert.Null(OllamaMangaPlanner.Validate(plan, "shoujo", 1));
        Assert.Equal("version or preset mismatch", OllamaMangaPlanner.Validate(plan, "shounen", 1));
        Assert.Equal("version or preset mismatch", OllamaMangaPlanner.Validate(plan with { Version = 2 }, "shoujo", 1));
        Assert.Equal("incorrect page count", OllamaMangaPlanner.Validate(plan, "shoujo", 2));
        // Two cast names that differ only by case count as invalid.
        Assert.Equal("invalid cast", OllamaMangaPlanner.Validate(
            plan with { Cast = new List<MangaCharacterPlan> { new("Aki", "tall, long black hair"), new("aki", "short, red cap on") } }, "shoujo", 1));

        // Speakers match the cast ignoring case; captions must be spoken by the narrator.
        Assert.Null(OllamaMangaPlanner.Validate(WithBalloons(Speech("top-left", "AKI"), Speech("top-right", "Narrator", "caption-box")), "shoujo", 1));
        Assert.Equal("invalid balloon", OllamaMangaPlanner.Validate(WithBalloons(Speech("top-left", "Ren")), "shoujo", 1));
        Assert.Equal("invalid balloon", OllamaMangaPlanner.Validate(WithBalloons(Speech("top-left", "Aki", "caption-box")), "shoujo", 1));
        // Two balloons in the same placement make the plan invalid even though the speaker is
        // valid.
        Assert.Equal("invalid balloon", OllamaMangaPlanner.Validate(WithBalloons(Speech("top-left"), Speech("top-left")), "shoujo", 1));
    }

    [Fact]
    public async Task LocateBalloonAnchorsAsync_skips_captions_and_scales_anchors()
    {
        using var planner = new OllamaMangaPlanner();
        var balloons = new[]
        {
            new MangaBalloonPlan("caption-box", "Later.", "top-left", "narrator", "top-left"),
            new MangaBalloonPlan("speech-oval", "Hi!", "bottom-left", "Aki", "top-right"),
            new MangaBalloonPlan("thought-cloud", "Hm.", "top-center", "Aki", "bottom-left"),
        };

        IReadOnlyList<MangaBalloonAnchor> anchors = await planner.LocateBalloonAnchorsAsync(new byte[] { 1, 2, 3 }, ValidPlan().Cast, balloons, CancellationToken.None);

        // The caption at index 0 gets no anchor, so only the two speech balloons, 1 and 2, come
        // back.
        Assert.Equal(new[] { 1, 2 }, anchors.Select(anchor => anchor.Index));
        // The server puts each anchor at the centre of the speaker's cell on a 1000-unit grid, and
        // the expected values are those numbers divided by 1000. Top-right is cell 2, giving x =
        // 167 + 2 × 333 = 833 and y = 167. Bottom-left is cell 6, giving x = 167 and y = 833.
        Assert.Equal((0.833, 0.167), (anchors[0].X, anchors[0].Y));
        Assert.Equal((0.167, 0.833), (anchors[1].X, anchors[1].Y));
    }
}
