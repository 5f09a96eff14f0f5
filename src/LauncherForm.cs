/*
 * Builds the launcher window, with the catch-history panel on the left and a 400-pixel "lake"
 * scene on the right listing friends' spot reports. A 100 ms timer runs only outside preview. It
 * reads a game frame, moves the overlay and merges the entries into the history when the tracker
 * accepts a new catch. A 1 s timer polls the spot feed and rebuilds the list only when the feed
 * hands out a different report list. The timers, feed and overlay are not child controls, so
 * Dispose releases them itself.
 */
namespace RF4FishOverlay;

/// <summary>The launcher window: the catch history and, beside it, friends' fishing spots.</summary>
sealed class LauncherForm : Form
{
    readonly CatchHistoryPanel history;
    readonly CatchHistoryTracker tracker = new();
    readonly FishOverlay overlay = new();
    readonly SpotFeed feed = new();
    readonly Label status = new() { ForeColor = UiTheme.Muted, BackColor = Color.Transparent };
    readonly LakeList spots = new() { RowHeight = 56, EmptyText = "Свежих точек пока нет" };
    /// <summary>
    /// spotTimer polls the feed every second; gameTimer reads the game ten times a second.
    /// </summary>
    readonly System.Windows.Forms.Timer spotTimer = new() { Interval = 1000 }, gameTimer = new() { Interval = 100 };
    /// <summary>
    /// The report list last drawn, which lets RefreshSpots skip rebuilding while the feed still
    /// holds the same list object.
    /// </summary>
    IReadOnlyList<SpotReport>? shown;

    internal LauncherForm(bool preview, string? historyFile = null)
    {
        Text = "RR4";
        BackColor = UiTheme.Background;
        ForeColor = UiTheme.Text;
        StartPosition = FormStartPosition.CenterScreen;
        // Both panels start 38 pixels down, leaving a strip at the top free above them.
        history = new(preview, historyFile) { Location = new(0, 38) };
        // Width is the history panel plus the 400-pixel scene, and height reaches the panel's
        // bottom, so the 38-pixel strip is included.
        ClientSize = new(history.Width + 400, history.Bottom);
        var scene = new ScenePanel("lake");
        scene.SetBounds(history.Right, 38, 400, history.Height);
        scene.Controls.Add(new Label { Text = "Точки друзей", Location = new(20, 17), Size = new(360, 42), Font = new("Georgia", 22), ForeColor = UiTheme.Text, BackColor = Color.Transparent });
        status.SetBounds(22, 64, 360, 30);
        spots.SetBounds(20, 108, 364, history.Height - 128);
        scene.Controls.AddRange([status, spots]);
        Controls.AddRange([history, scene]);
        WindowChrome.Install(this, "RR4 · Русская рыбалка 4");
        // The preview never reads the game, so its sample catches stay the only ones.
        if (preview) history.PreviewData();
        else
        {
            gameTimer.Tick += (_, _) => ReadGame();
            gameTimer.Start();
        }
        spotTimer.Tick += (_, _) => RefreshSpots();
        spotTimer.Start();
        // Fills the status and list at once instead of waiting a second for the first tick.
        RefreshSpots();
    }

    /// <summary>Reads the game's frame: places the overlay and logs a new catch into the history.</summary>
    internal void ReadGame()
    {
        var frame = GameReader.Read();
        // When no frame is read, the overlay still gets a call, with a null reading and pid 0.
        overlay.Follow(frame?.Reading, frame?.Pid ?? 0);
        // Observe returns true only for a catch it has newly logged, so the same fish seen over
        // many frames merges into the history once.
        if (frame is { } read && tracker.Observe(read.Reading.Catch, read.Session, DateTimeOffset.Now))
            history.Merge(tracker.Entries);
    }

    void RefreshSpots()
    {
        feed.RefreshIfDue();
        status.Text = feed.Status;
        // Reference equality is the change test: while the same list object is shown, the rows are
        // not rebuilt.
        if (ReferenceEquals(shown, feed.Reports)) return;
        shown = feed.Reports;
        var now = DateTimeOffset.UtcNow;
        spots.Items.Clear();
        // Each row shows the water's name, looked up by id, and the fish on one line, with the
        // details and age below.
        spots.Items.AddRange(shown.Select(report =>
            $"{SpotWaters.ByLevel.Values.First(water => water.Id == report.Water).Name} · {report.Fish}\n{string.Join(" · ", report.Details)} · {report.Age(now)}"));
        spots.RefreshItems();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            spotTimer.Dispose();
            gameTimer.Dispose();
            feed.Dispose();
            overlay.Dispose();
        }
        base.Dispose(disposing);
    }
}
