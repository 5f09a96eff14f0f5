/*
 * Tests the catch history's store, panel and tracker. The store drops invalid or duplicate
 * entries, orders them newest first, caps them at a thousand, and refuses to overwrite a file it
 * could not read. The panel filters by category, searches by name and totals weights beyond the
 * int range. The tracker logs each fish once per session and ignores implausible readings.
 */
using System.Text.Json;

namespace RF4FishOverlay.Tests;

public class HistoryTests
{
    /// <summary>
    /// The id is n as 64 hex digits, and the weight is 1000 + n grams, so subtracting 1000 recovers
    /// n in the assertions.
    /// </summary>
    static CatchLogEntry Entry(int n, int minutesAgo = 0, int category = 2, string name = "Лещ") =>
        new(n.ToString("X64"), DateTimeOffset.UtcNow.AddMinutes(-minutesAgo), "Bream", name, 1000 + n, category);

    [Fact]
    public void StoreLoadsValidEntriesNewestFirstMergesOnlyNewOnesAndSaves()
    {
        var path = Path.Combine(Temp.Folder(), "history.json");
        var invalid = Entry(9) with { Id = "short" };
        // The file holds id 1 twice (30 and 5 minutes ago), a short id and a category-5 entry.
        // Loading keeps id 2 (10 minutes) and the first id 1 (30 minutes), giving [2, 1].
        File.WriteAllText(path, JsonSerializer.Serialize(new[] { Entry(1, 30), Entry(2, 10), Entry(1, 5), invalid, Entry(3, 0) with { Category = 5 } }));
        var store = new CatchHistoryStore(path);
        Assert.Equal([2, 1], store.Entries.Select(e => e.Grams - 1000));

        // Merge reports false when nothing is new, and a batch repeating one id adds it once.
        // After Save, a fresh load reads [4, 2, 1].
        Assert.False(store.Merge([Entry(2, 10)]));
        Assert.True(store.Merge([Entry(4, 1), Entry(4, 1)]));
        Assert.True(store.Save());
        Assert.Equal([4, 2, 1], new CatchHistoryStore(path).Entries.Select(e => e.Grams - 1000));
    }

    [Fact]
    public void StoreKeepsTheNewestThousand()
    {
        var store = new CatchHistoryStore(Path.Combine(Temp.Folder(), "history.json"));
        // Entry n is n minutes old, so n = 1001 (2001 g) is the one dropped, and n = 1 (1001 g)
        // leads.
        store.Merge(Enumerable.Range(1, 1001).Select(n => Entry(n, minutesAgo: n)));
        Assert.Equal(1000, store.Entries.Count);
        Assert.DoesNotContain(store.Entries, e => e.Grams == 2001);
        Assert.Equal(1001, store.Entries[0].Grams);
    }

    [Fact]
    public void UnreadableHistoryIsReportedAndNeverOverwritten()
    {
        var path = Path.Combine(Temp.Folder(), "history.json");
        // A file that fails to parse sets Error and blocks Save even after a merge, so the broken
        // text stays on disk.
        File.WriteAllText(path, "[{ broken");
        var store = new CatchHistoryStore(path);
        Assert.StartsWith("Не удалось прочитать", store.Error);
        store.Merge([Entry(1)]);
        Assert.False(store.Save());
        Assert.Equal("[{ broken", File.ReadAllText(path));
    }

    [Fact]
    public void PanelTotalsEveryEntryFiltersByCategoryAndSearchesByName()
    {
        // Filter index 0 shows all entries, and indexes 1 to 4 each narrow the six preview samples
        // by category; the last one matches none.
        using var panel = new CatchHistoryPanel(preview: true);
        panel.PreviewData();
        var filter = panel.Controls.OfType<LakeChoice>().Single();
        var search = panel.Controls.OfType<Panel>().SelectMany(row => row.Controls.OfType<TextBox>()).Single();
        string[] Names() => [.. LauncherTests.Shown(panel).Select(e => e.Name)];

        filter.SelectedIndex = 1;
        Assert.Equal(["Лещ", "Окунь"], Names());
        filter.SelectedIndex = 2;
        Assert.Equal(["Плотва обыкновенная"], Names());
        filter.SelectedIndex = 3;
        Assert.Equal(["Карп чешуйчатый", "Щука обыкновенная", "Карась серебряный"], Names());
        filter.SelectedIndex = 4;
        Assert.Empty(Names());

        filter.SelectedIndex = 0;
        // Surrounding spaces are trimmed and case is ignored in the search.
        search.Text = "  ЩУКА ";
        Assert.Equal(["Щука обыкновенная"], Names());

        // 22 catches of 100 t total more grams than an int holds.
        panel.Merge(Enumerable.Range(10, 22).Select(n => Entry(n) with { Grams = 100_000_000 }));
        // 28 is the six samples plus the 22 merged entries.
        Assert.Contains(panel.Controls.OfType<Label>(), label => label.Text.StartsWith("28 рыб   ·   2200040"));
    }

    [Fact]
    public void TrackerLogsEachFishOncePerSessionAndOnlyPlausibleReadings()
    {
        var tracker = new CatchHistoryTracker();
        // Arguments are identity, species code, name, grams, category, keep key and release key,
        // in the order GameReader fills them.
        var pike = new CatchReading(0x42, "Pike", "Щука обыкновенная", 5230, 3, 32, 27);
        var now = DateTimeOffset.UtcNow;

        Assert.True(tracker.Observe(pike, "s-1", now));
        // The same identity in the same session is not logged again even with a different name,
        // while a new session logs it anew.
        Assert.False(tracker.Observe(pike with { Name = "Щука" }, "s-1", now));
        Assert.True(tracker.Observe(pike, "s-2", now));
        // Rejected readings: zero identity, zero grams, category 5, a blank name and a blank
        // session.
        Assert.False(tracker.Observe(pike with { Identity = 0 }, "s-3", now));
        Assert.False(tracker.Observe(pike with { Grams = 0 }, "s-3", now));
        Assert.False(tracker.Observe(pike with { Category = 5 }, "s-3", now));
        Assert.False(tracker.Observe(pike with { Name = " " }, "s-3", now));
        Assert.False(tracker.Observe(pike, " ", now));
        Assert.Equal(2, tracker.Entries.Count);
        var oldest = tracker.Entries[0].Id;

        // 2 + 130 entries exceed the cap of 128, so the earliest go, including the first one
        // logged.
        for (ulong id = 1; id <= 130; id++) tracker.Observe(pike with { Identity = id }, "s-4", now);
        Assert.Equal(128, tracker.Entries.Count);
        Assert.DoesNotContain(tracker.Entries, e => e.Id == oldest);
    }
}
