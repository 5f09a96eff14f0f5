/*
 * Tests the friends' spot feed: a fetch from a local server that happens at most once per fifteen
 * minutes, parsing that keeps only fresh, valid reports, Russian "how long ago" wording, and the
 * choice of detail lines. A fixed Now keeps parse and age results independent of the clock.
 */
using System.Text;

namespace RF4FishOverlay.Tests;

public class SpotTests
{
    static readonly DateTimeOffset Now = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds one report object; extra is appended raw inside the braces for additional fields.
    /// </summary>
    static string Report(string fish, DateTimeOffset when, string extra = "") =>
        $$"""{ "fish": "{{fish}}", "reported_at": "{{when:O}}"{{extra}} }""";

    static string Spot(string id, string water, float x, params string[] reports) =>
        $$"""{ "id": "{{id}}", "water": "{{water}}", "x": {{x}}, "y": 50, "reports": [{{string.Join(",", reports)}}] }""";

    /// <summary>
    /// Wraps spot objects into a feed body, as UTF-8 bytes.
    /// </summary>
    static byte[] Feed(params string[] spots) => Encoding.UTF8.GetBytes($$"""{ "spots": [{{string.Join(",", spots)}}] }""");

    [Fact]
    public async Task FeedFetchesFreshSpotsAtMostOnceInFifteenMinutes()
    {
        var body = Feed(Spot("a", "belaya_river", 10, Report("Щука обыкновенная", DateTimeOffset.UtcNow.AddHours(-2))));
        // A loopback server on the feed's port answers every request with the same body and counts
        // requests.
        using var server = new Loopback(_ => body, Loopback.SpotsPort);
        using var feed = new SpotFeed();
        feed.RefreshIfDue();
        // The fetch completes in the background, so this polls for up to ten seconds until reports
        // appear.
        for (var i = 0; i < 100 && feed.Reports.Count == 0; i++) await Task.Delay(100);
        // A second refresh inside the interval must not contact the server again, so the request
        // count stays 1.
        feed.RefreshIfDue();
        Assert.Equal("Щука обыкновенная", Assert.Single(feed.Reports).Fish);
        Assert.Equal("Отчёты обновляются автоматически", feed.Status);
        Assert.Equal(1, server.Requests);
    }

    [Fact]
    public void ParseKeepsTheNewestFreshReportPerSpot()
    {
        // Only spot "a" survives, with Карп, its newest report, since Сом lies 5 minutes in the
        // future. Spot "b", at a's water and position with an older report, is not kept either.
        // "c" is five days old; "d" names an unknown water; "e" lies at x 5000; "f" has no fish.
        var reports = SpotFeed.Parse(Feed(
            Spot("a", "belaya_river", 10, Report("Лещ", Now.AddDays(-2)), Report("Карп", Now.AddHours(-1)), Report("Сом", Now.AddMinutes(5))),
            Spot("b", "belaya_river", 10, Report("Окунь", Now.AddHours(-3))),
            Spot("c", "sura_river", 20, Report("Судак", Now.AddDays(-5))),
            Spot("d", "no_such_water", 30, Report("Язь", Now)),
            Spot("e", "kuori_lake", 5000, Report("Язь", Now)),
            Spot("f", "kuori_lake", 40, Report("", Now))), Now);
        Assert.Equal(("a", "Карп"), (Assert.Single(reports).Id, reports[0].Fish));
        // A body without a "spots" array raises InvalidDataException.
        Assert.Throws<InvalidDataException>(() => SpotFeed.Parse(Encoding.UTF8.GetBytes("""{ "points": [] }"""), Now));
    }

    /// <summary>
    /// Future times read "Только что". Plural forms follow Russian rules: 1 and 21 take "час", 3
    /// takes "часа", 11 takes "часов", 2 takes "дня" and 12 takes "дней".
    /// </summary>
    [Theory]
    [InlineData(-3, "Только что")]
    [InlineData(45, "45 мин. назад")]
    [InlineData(60, "1 час назад")]
    [InlineData(180, "3 часа назад")]
    [InlineData(660, "11 часов назад")]
    [InlineData(21 * 60, "21 час назад")]
    [InlineData(2 * 1440, "2 дня назад")]
    [InlineData(12 * 1440, "12 дней назад")]
    public void AgeSaysHowLongAgoInRussian(int minutes, string age) =>
        Assert.Equal(age, new SpotReport("a", "belaya_river", 0, 0, "Лещ", "", null, "", "", Now.AddMinutes(-minutes)).Age(Now));

    [Fact]
    public void DetailsPreferRetrieveAndSpeedOverBaitAndClip()
    {
        // Arguments are id, water, x, y, fish, bait, clip, retrieve, speed and time. The clip
        // prints with a decimal comma, as "32,5 м".
        var report = new SpotReport("a", "belaya_river", 0, 0, "Лещ", "Опарыш", 32.5f, "", "", Now);
        Assert.Equal(["Опарыш", "Клипса: 32,5 м"], report.Details);
        Assert.Equal(["Наживка не указана", "Клипса не указана"], (report with { Bait = "", Clip = null }).Details);
        // Once a retrieve or a speed is set, the details show retrieve and speed instead of bait
        // and clip, each with a "не указана" placeholder when missing.
        Assert.Equal(["Твичинг", "Скорость не указана"], (report with { Retrieve = "Твичинг" }).Details);
        Assert.Equal(["Проводка не указана", "Скорость: быстрая"], (report with { Speed = "быстрая" }).Details);
    }
}
