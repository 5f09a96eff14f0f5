/*
 * Shows a scrollable, searchable list of logged catches that is backed by a file store. The panel
 * owns the store and passes filtered entries to HistoryRows for drawing. Any merge that changes
 * data marks the panel dirty. A 1.2-second timer then writes the store, and Dispose writes any
 * change still pending. Preview mode points the store at a fresh temp file and never calls Save,
 * so sample data can be shown without touching the real history.
 */
using System.ComponentModel;

namespace RF4FishOverlay;

internal sealed class CatchHistoryPanel : Panel
{
    private readonly CatchHistoryStore store;
    private readonly LakeChoice filter = new();
    private readonly TextBox search = new() { PlaceholderText = "Найти рыбу…", BorderStyle = BorderStyle.None, BackColor = UiTheme.Raised, ForeColor = UiTheme.Text };
    private readonly Label summary = new(), note = new();
    private readonly HistoryRows rows = new();
    private readonly System.Windows.Forms.Timer saveTimer = new() { Interval = 1200 };
    /// <summary>
    /// Merge sets dirty, and only a save that returns true clears it, so a failed save is tried
    /// again on later ticks.
    /// </summary>
    private bool dirty; private readonly bool preview;
    internal CatchHistoryPanel(bool preview = false, string? file = null)
    {
        this.preview = preview;
        // An explicit file takes precedence. Otherwise each preview gets its own temp name from a
        // new Guid so no two previews share a file, and normal use keeps history under local
        // application data.
        string path = file ?? (preview ? Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}-rr4-preview.json") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelvaRix", "catch-history.json"));
        store = new(path);
        Size = new(724, 500); BackColor = UiTheme.Surface;
        Controls.Add(new Label { Text = "История улова", Location = new(22, 17), Size = new(440, 42), Font = new("Georgia", 22), ForeColor = UiTheme.Text });
        summary.SetBounds(24, 64, 680, 30); summary.ForeColor = UiTheme.Accent; Controls.Add(summary);
        Panel searchRow = new() { BackColor = UiTheme.Raised };
        searchRow.SetBounds(24, 108, 388, 38); search.SetBounds(12, 9, 364, 23); searchRow.Controls.Add(search); Controls.Add(searchRow);
        // The order of these items matters because MatchesCategory maps their indexes to category
        // numbers.
        filter.SetBounds(426, 108, 274, 38); filter.Items.AddRange(["Все категории", "Зачёт", "Незачёт", "Трофеи", "Супертрофеи"]);
        filter.SelectedIndex = 0; Controls.Add(filter);
        rows.SetBounds(24, 162, 676, 288); rows.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right; Controls.Add(rows);
        note.SetBounds(24, 468, 676, 22); note.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        note.ForeColor = UiTheme.Muted; note.Font = new("Segoe UI", 8); Controls.Add(note);
        filter.SelectedIndexChanged += (_, _) => RefreshHistory(); search.TextChanged += (_, _) => RefreshHistory();
        // The note is refreshed after every save attempt, so store.Error appears as soon as a save
        // sets it.
        saveTimer.Tick += (_, _) => { if (dirty && !preview) { dirty = !store.Save(); RefreshNote(); } };
        if (!preview) saveTimer.Start();
        RefreshHistory();
    }
    /// <summary>
    /// The panel marks itself dirty and redraws only when the store reports that the merge changed
    /// something.
    /// </summary>
    internal void Merge(IEnumerable<CatchLogEntry> entries) { if (store.Merge(entries)) { dirty = true; RefreshHistory(); } }
    /// <summary>
    /// Null when the store holds no entries.
    /// </summary>
    internal CatchLogEntry? Latest => store.Entries.FirstOrDefault();
    private void RefreshNote() => note.Text = store.Error.Length > 0 ? store.Error : "Последние 1 000 уловов · сохраняются на этом компьютере";
    private void RefreshHistory()
    {
        var entries = store.Entries;
        // The summary covers the whole store, not the filtered view. Grams are summed as long so
        // that many heavy catches cannot overflow int, then divided by 1000m to give kilograms
        // with up to three decimals. The six preview samples add up to 40 610 g, shown as 40.61
        // kg, and three of them have category 3 or more.
        summary.Text = $"{entries.Count} рыб   ·   {entries.Sum(e => (long)e.Grams) / 1000m:0.###} кг   ·   Трофеев: {entries.Count(e => e.Category >= 3)}";
        // Rows receive only the entries that match both the search text and the selected category.
        var shown = entries.Where(MatchesSearch).Where(MatchesCategory).ToArray(); rows.SetEntries(shown); RefreshNote();
    }
    internal void PreviewData()
    {
        var samples = new (string Name, int Grams, int Category)[] {
            ("Карп чешуйчатый", 22_400, 3), ("Лещ", 2_310, 2), ("Плотва обыкновенная", 180, 1),
            ("Щука обыкновенная", 12_800, 3), ("Карась серебряный", 2_120, 3), ("Окунь", 800, 2)
        };
        // Formatting the index with X64 gives each sample a distinct id padded to 64 hex digits,
        // and each sample's time steps back 8 minutes.
        Merge(samples.Select((n, i) => new CatchLogEntry(i.ToString("X64"), DateTimeOffset.Now.AddMinutes(-i * 8), "preview", n.Name, n.Grams, n.Category)));
    }
    protected override void Dispose(bool disposing)
    {
        // The timer is disposed first, then any unsaved merge is flushed so changes from the last
        // interval are kept; preview mode skips the save.
        if (disposing) { saveTimer.Dispose(); if (dirty && !preview) store.Save(); }
        base.Dispose(disposing);
    }
    /// <summary>
    /// Empty or whitespace-only search text trims to "", which every name contains, so all entries
    /// pass.
    /// </summary>
    private bool MatchesSearch(CatchLogEntry entry) => entry.Name.Contains(search.Text.Trim(), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Index 1 keeps category 2, index 2 keeps category 1, index 3 keeps category 3 and above, and
    /// index 4 keeps only category 4. Index 0, or no selection, keeps everything.
    /// </summary>
    private bool MatchesCategory(CatchLogEntry entry) => filter.SelectedIndex switch { 1 => entry.Category == 2, 2 => entry.Category == 1, 3 => entry.Category >= 3, 4 => entry.Category == 4, _ => true };
}

/// <summary>
/// Draws entries as fixed-height cards beside a custom scroll bar, where bar.Value is the pixel
/// offset of the list top.
/// </summary>
internal sealed class HistoryRows : Control
{
    /// <summary>
    /// Each row slot is 106 px tall; the card inside it is 96 px, which leaves a 10 px gap between
    /// cards.
    /// </summary>
    private const int Row = 106; private CatchLogEntry[] entries = [];
    private readonly LakeScrollBar bar = new();
    public HistoryRows() { DoubleBuffered = true; BackColor = UiTheme.Surface; TabStop = true; Controls.Add(bar); bar.Scrolled += _ => Invalidate(); }
    /// <summary>
    /// The scroll range is the total content height minus the visible height, never below 0. For
    /// example, 10 entries in a 288 px control give 1060 − 288 = 772.
    /// </summary>
    public void SetEntries(CatchLogEntry[] value) { entries = value; bar.Maximum = Math.Max(0, entries.Length * Row - Height); Invalidate(); }
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        bar.SetBounds(Width - 12, 0, 12, Height);
        bar.Viewport = Height;
        // The range is recomputed here because it depends on Height as well as on the entry count.
        bar.Maximum = Math.Max(0, entries.Length * Row - Height);
    }
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Each wheel event moves exactly one row in the direction of Delta, whatever its size.
        bar.Value += e.Delta > 0 ? -Row : Row;
        base.OnMouseWheel(e);
    }
    /// <summary>
    /// Treating these keys as input keys stops them from moving focus, so OnKeyDown receives them.
    /// </summary>
    protected override bool IsInputKey(Keys k) => k is Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End || base.IsInputKey(k);
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Up) bar.Value -= Row;
        if (e.KeyCode == Keys.Down) bar.Value += Row;
        if (e.KeyCode == Keys.PageUp) bar.Value -= Height;
        if (e.KeyCode == Keys.PageDown) bar.Value += Height;
        if (e.KeyCode == Keys.Home) bar.Value = 0;
        if (e.KeyCode == Keys.End) bar.Value = bar.Maximum;
        base.OnKeyDown(e);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.Clear(BackColor); g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        if (entries.Length == 0) { TextRenderer.DrawText(g, "Пока здесь тихо.\nПойманная рыба появится в истории автоматически.", Font, ClientRectangle, UiTheme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak); return; }
        using Font name = new("Segoe UI Semibold", 12), small = new("Segoe UI", 9), weight = new("Georgia", 18);
        // Drawing starts at the first row the offset has reached and stops once a row's top falls
        // below the visible area. With an offset of 250, drawing begins at row 2, at y = 212 − 250
        // = −38.
        for (int i = Math.Max(0, bar.Value / Row); i < entries.Length && i * Row - bar.Value < Height; i++)
        {
            var entry = entries[i]; int y = i * Row - bar.Value;
            // Width - 22 keeps the cards clear of the 12 px scroll bar.
            UiTheme.Fill(g, new(0, y, Width - 22, Row - 10), UiTheme.Background, 12);
            var image = FishPictures.Find(entry.Name); Rectangle photo = new(10, y + 6, 142, 82);
            // A missing picture gets placeholder text in the same photo rectangle, so the card
            // layout stays the same.
            if (image is not null) UiTheme.Fit(g, image, photo); else TextRenderer.DrawText(g, "Нет изображения", small, photo, UiTheme.Muted, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            TextRenderer.DrawText(g, entry.Name, name, new Rectangle(164, y + 13, Width - 350, 29), UiTheme.Text, TextFormatFlags.EndEllipsis);
            // Categories 2, 3 and 4 each get their own colour; any other value is drawn muted.
            Color c = entry.Category switch { 2 => UiTheme.Green, 3 => UiTheme.Accent, 4 => Color.FromArgb(130, 186, 241), _ => UiTheme.Muted };
            TextRenderer.DrawText(g, "● " + entry.CategoryText, small, new Rectangle(164, y + 48, 220, 25), c);
            TextRenderer.DrawText(g, entry.WeightText, weight, new Rectangle(Width - 180, y + 14, 144, 32), UiTheme.Text, TextFormatFlags.Right);
            TextRenderer.DrawText(g, entry.CaughtAt.ToLocalTime().ToString("dd.MM · HH:mm"), small, new Rectangle(Width - 180, y + 55, 144, 24), UiTheme.Muted, TextFormatFlags.Right);
        }
    }
}
