/*
 * Covers the game-facing helpers: keepnet label parsing against the reported count, fish-code
 * translation and suggestions, loose picture lookup, overlay label placement and the strike hint.
 * Each helper is checked with small inputs whose right answer is visible in the test data.
 */
namespace RF4FishOverlay.Tests;

public class GameTests
{
    /// <summary>
    /// A label is accepted only when its first number equals the reported count. Spaces around the
    /// label and the slash are optional, and it counts as full when the count reaches the capacity.
    /// </summary>
    [Theory]
    [InlineData("52 / 52", 52, true)]
    [InlineData(" 3/50 ", 3, false)]
    public void KeepnetLabelIsReadWhenItsCountIsReal(string label, int count, bool full)
    {
        var corf = CorfReading.FromLabel(label, count)!;
        Assert.Equal((count, full), (corf.Count, corf.Full));
    }

    /// <summary>
    /// Rejected cases, in order: a count one off from the label, trailing text, no slash, zero
    /// capacity, and a number too large for an int.
    /// </summary>
    [Theory]
    [InlineData("52 / 52", 51)]
    [InlineData("52/52 fish", 52)]
    [InlineData("52", 52)]
    [InlineData("5/0", 5)]
    [InlineData("99999999999/5", 5)]
    public void KeepnetLabelIsRejectedWhenMalformedOrStale(string label, int count) =>
        Assert.Null(CorfReading.FromLabel(label, count));

    [Fact]
    public void FishNamesTranslateCodesAndSuggestOnlyBaseSpecies()
    {
        // A "_Trophy" suffix maps to the base species, and an unknown code comes back unchanged.
        Assert.Equal(("Щука обыкновенная", "Щука обыкновенная", "NoSuchFish"), (FishNames.Translate("Pike"), FishNames.Translate("Pike_Trophy"), FishNames.Translate("NoSuchFish")));
        Assert.Contains("Карп зеркальный", FishNames.Suggestions);
        Assert.DoesNotContain("Карп кои", FishNames.Suggestions);
        // Suggestions hold base species only, without varieties like "Карп кои", and list "Лещ"
        // exactly once.
        Assert.Single(FishNames.Suggestions, "Лещ");
    }

    [Fact]
    public void FishPicturesAreFoundByLooseNameAndSuggestedOnlyWhereTheyExist()
    {
        // Lookup ignores case and treats hyphens like spaces, returning the same picture object
        // for equal names.
        Assert.NotNull(FishPictures.Find("щука-обыкновенная"));
        Assert.Same(FishPictures.Find("Щука обыкновенная"), FishPictures.Find("ЩУКА ОБЫКНОВЕННАЯ"));
        Assert.Null(FishPictures.Find("Карп зеркальный"));
        Assert.Equal(6, FishPictures.Suggestions.Count());
        Assert.DoesNotContain("Карп зеркальный", FishPictures.Suggestions);
    }

    [Fact]
    public void OverlayLabelsStayInTheViewportAndApart()
    {
        var viewport = new Size(1920, 1080);
        var first = FishOverlayLabel.Layout(viewport, new(960, 540), new(120, 24), 1, []);
        // A second label at the same anchor, given the first's bounds as taken, must not overlap
        // it. The hint sits above the caption.
        var second = FishOverlayLabel.Layout(viewport, new(960, 540), new(120, 24), 1, [first.Bounds]);
        Assert.False(first.Bounds.IntersectsWith(second.Bounds));
        Assert.True(first.Hint.Bottom <= first.Caption.Top);

        // A label anchored at the corner is pushed 6 pixels into the viewport and keeps its full
        // 300-pixel width.
        var corner = FishOverlayLabel.Layout(viewport, new(0, 0), new(300, 24), 1, []);
        Assert.Equal(new PointF(6, 6), corner.Bounds.Location);
        Assert.Equal(300, corner.Bounds.Width);
    }

    /// <summary>
    /// The hint is "ТЯНИ" when the fish is hooked or a strike is possible; otherwise it is "ЖДИ".
    /// </summary>
    [Theory]
    [InlineData(true, false, "ТЯНИ")]
    [InlineData(false, true, "ТЯНИ")]
    [InlineData(false, false, "ЖДИ")]
    public void OverlayHintSaysWhenToStrike(bool hooked, bool canStrike, string hint) =>
        Assert.Equal(hint, FishOverlayLabel.Hint(new FishReading(hooked, canStrike)));
}
