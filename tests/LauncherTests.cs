/*
 * Drives LauncherForm and GameReader through frames written to a temporary JSON file named by the
 * RR4_GAME environment variable. Each test clears the variable in a finally block. They cover
 * preview isolation from the real history file, logging each catch once into a saved history, and
 * how a frame maps to a reading, including failure cases.
 */
using System.Reflection;
using System.Text.Json;

namespace RF4FishOverlay.Tests;

public class LauncherTests
{
    /// <summary>The entries that the history rows show after search and filter.</summary>
    internal static CatchLogEntry[] Shown(CatchHistoryPanel panel) => (CatchLogEntry[])typeof(HistoryRows)
        .GetField("entries", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(panel.Controls.OfType<HistoryRows>().Single())!;

    /// <summary>
    /// Builds a frame with two rods, the second without "fish", plus a category-3 catch with keys
    /// 32 and 27 and a keepnet. The $$ raw string keeps single braces as JSON, and {{…}} are the
    /// holes.
    /// </summary>
    static string Frame(ulong identity, string species, int grams, string session = "s-1", string keepnet = "3 / 50", int count = 3) =>
        $$"""
        { "session": "{{session}}", "pid": 0, "heldRod": 2, "castPower": 0.5, "castIndicator": true,
          "rods": [ { "x": 900, "y": 600, "caption": "Фидер", "fish": { "hooked": false, "canStrike": true } },
                    { "x": 300, "y": 640, "caption": "Поплавок" } ],
          "catch": { "identity": {{identity}}, "species": "{{species}}", "grams": {{grams}}, "category": 3, "keepKey": 32, "releaseKey": 27 },
          "keepnet": { "label": "{{keepnet}}", "count": {{count}} } }
        """;

    [Fact]
    public void PreviewShowsTheSixSampleCatchesAndLeavesTheRealHistoryAlone()
    {
        // The real history file's write time is taken before and compared after the preview form
        // is disposed; default stands for "absent" both times.
        var real = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelvaRix", "catch-history.json");
        var before = File.Exists(real) ? File.GetLastWriteTimeUtc(real) : default;
        using (var form = new LauncherForm(preview: true))
        {
            var history = form.Controls.OfType<CatchHistoryPanel>().Single();
            Assert.Equal(["Карп чешуйчатый", "Лещ", "Плотва обыкновенная", "Щука обыкновенная", "Карась серебряный", "Окунь"], Shown(history).Select(e => e.Name));
            // The summary reports six fish and three trophies among the samples.
            Assert.Contains(history.Controls.OfType<Label>(), label => label.Text.StartsWith("6 рыб") && label.Text.EndsWith("Трофеев: 3"));
        }
        Assert.Equal(before, File.Exists(real) ? File.GetLastWriteTimeUtc(real) : default);
    }

    [Fact]
    public void GameFramesLogEachCatchOnceIntoTheSavedHistory()
    {
        var folder = Temp.Folder();
        string game = Path.Combine(folder, "frame.json"), saved = Path.Combine(folder, "catch-history.json");
        Environment.SetEnvironmentVariable("RR4_GAME", game);
        try
        {
            using (var form = new LauncherForm(preview: false, saved))
            {
                // The first read happens before the frame file exists, so nothing is logged.
                form.ReadGame();
                File.WriteAllText(game, Frame(0x1234, "Pike", 5230));
                // Three reads of one frame log the pike once; the perch then shows first, being
                // newest.
                for (var i = 0; i < 3; i++) form.ReadGame();
                File.WriteAllText(game, Frame(0x1235, "Perch", 640));
                form.ReadGame();
                Assert.Equal(["Окунь", "Щука обыкновенная"], Shown(form.Controls.OfType<CatchHistoryPanel>().Single()).Select(e => e.Name));
            }
            // After the form is disposed, the saved file holds both catches, newest first: 640 g,
            // then 5230 g.
            var entries = JsonSerializer.Deserialize<List<CatchLogEntry>>(File.ReadAllText(saved))!;
            Assert.Equal([640, 5230], entries.Select(e => e.Grams));
        }
        finally { Environment.SetEnvironmentVariable("RR4_GAME", null); }
    }

    [Fact]
    public void ReaderTranslatesNamesChecksTheKeepnetAndKeepsRodsWithoutFish()
    {
        var game = Path.Combine(Temp.Folder(), "frame.json");
        Environment.SetEnvironmentVariable("RR4_GAME", game);
        try
        {
            // A missing frame file reads as null.
            Assert.Null(GameReader.Read());
            File.WriteAllText(game, Frame(7, "Pike", 900, keepnet: "3 / 50", count: 3));
            var (reading, session, pid) = GameReader.Read()!.Value;
            Assert.Equal(("s-1", 0u, 2ul, 0.5f, true), (session, pid, reading.HeldRod, reading.CastPower, reading.CastIndicatorVisible));
            Assert.Equal(new CatchReading(7, "Pike", "Щука обыкновенная", 900, 3, 32, 27), reading.Catch);
            // Label "3 / 50" with count 3 gives a corf of 3 out of 50.
            Assert.Equal(new CorfReading(3, 50), reading.Corf);
            // The rod without "fish" is kept with a null fish and its own anchor.
            Assert.Equal([new FishReading(false, true), null], reading.Rods.Select(r => r.Fish));
            Assert.Equal(new PointF(300, 640), reading.Rods[1].Anchor);

            // An unknown species keeps its code as the name, and count 4 no longer matches the
            // label's 3, so the corf is dropped.
            File.WriteAllText(game, Frame(7, "UnknownFish", 900, keepnet: "3 / 50", count: 4));
            reading = GameReader.Read()!.Value.Reading;
            Assert.Equal("UnknownFish", reading.Catch!.Name);
            Assert.Null(reading.Corf);

            // Truncated JSON reads as null instead of throwing.
            File.WriteAllText(game, "{ \"session\": ");
            Assert.Null(GameReader.Read());
        }
        finally { Environment.SetEnvironmentVariable("RR4_GAME", null); }
    }
}
