/*
 * Custom-painted WinForms pieces plus a small persistence class. LakeList is a scrollable row
 * list. LakeChoice is either a dropdown, which opens a borderless popup Form holding a filtered
 * LakeList and maps the picked row back to its own Items, or a pair of side-by-side cards.
 * ScenePanel draws a background picture. WindowChrome swaps a form's native border for a painted
 * title bar. CatchHistoryStore loads catch entries from JSON, checks them and removes duplicate
 * Ids, keeps the newest 1000, merges new entries and writes the list back through a temporary
 * file.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Drawing2D = System.Drawing.Drawing2D;

namespace RF4FishOverlay;

/// <summary>
/// Rows have a fixed height, and the scroll offset is kept in pixels as bar.Value, so the first
/// visible row is bar.Value / RowHeight.
/// </summary>
internal sealed class LakeList : Control
{
    public event EventHandler? SelectedIndexChanged;
    /// <summary>
    /// Raised on every mouse press and on Return or Space, even when the selection did not change,
    /// and carries no item, so handlers read SelectedItem.
    /// </summary>
    public event Action? ItemActivated;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal int RowHeight { get; set; } = 32;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal string EmptyText { get; set; } = "";
    /// <summary>
    /// Null when nothing is selected, or when Items shrank and RefreshItems has not yet pulled the
    /// index back into range.
    /// </summary>
    public object? SelectedItem => selected < 0 || selected >= Items.Count ? null : Items[selected];
    /// <summary>
    /// Callers change this list directly and must then call RefreshItems so the scroll range and
    /// the selection match the new count.
    /// </summary>
    public List<object> Items { get; } = [];
    readonly LakeScrollBar bar = new();
    int selected = -1;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal int SelectedIndex
    {
        get => selected;
        set
        {
            // With 5 items, 9 becomes 4; with no items the range collapses to -1..-1, so any value
            // gives -1.
            value = Math.Clamp(value, -1, Items.Count - 1);
            if (selected == value) return;
            selected = value;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public LakeList()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable, true);
        TabStop = true;
        Controls.Add(bar);
        bar.Scrolled += _ => Invalidate();
        BackColor = UiTheme.Background;
    }

    public void RefreshItems()
    {
        // Leaves -1 alone and pulls a stale index down to the last row without raising
        // SelectedIndexChanged; on an empty list, 3 becomes -1.
        selected = Math.Min(selected, Items.Count - 1);
        // Scroll range is content height minus viewport: 20 rows of 32 px in a 300 px control
        // gives 340; it is 0 when everything fits.
        bar.Maximum = Math.Max(0, Items.Count * RowHeight - Height);
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // The bar takes the right 12 px, which is why rows are painted only Width - 20 wide.
        bar.SetBounds(Width - 12, 0, 12, Height);
        bar.Viewport = Height;
        RefreshItems();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // One wheel notch moves three rows; a positive Delta scrolls toward the top.
        bar.Value += e.Delta > 0 ? -RowHeight * 3 : RowHeight * 3;
        base.OnMouseWheel(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        // The row under the pointer is (Y + offset) / RowHeight: Y 50 with offset 64 and height 32
        // gives row 3. A click below the last row selects the last item through the setter's
        // clamp.
        SelectedIndex = (e.Y + bar.Value) / RowHeight;
        ItemActivated?.Invoke();
        base.OnMouseDown(e);
    }

    /// <summary>
    /// Without this the arrow, Home and End keys would move focus instead of reaching OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys k) => k is Keys.Up or Keys.Down or Keys.Home or Keys.End || base.IsInputKey(k);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Up) SelectedIndex--;
        if (e.KeyCode == Keys.Down) SelectedIndex++;
        if (e.KeyCode == Keys.Home) SelectedIndex = 0;
        if (e.KeyCode == Keys.End) SelectedIndex = Items.Count - 1;
        if (e.KeyCode is Keys.Return or Keys.Space) ItemActivated?.Invoke();
        // Scrolls just enough to show the selected row: with height 32 in a 300 px view at offset
        // 0, selecting row 10 puts its bottom at 352, so the offset becomes 52.
        if (selected * RowHeight < bar.Value) bar.Value = selected * RowHeight;
        else if ((selected + 1) * RowHeight > bar.Value + Height) bar.Value = (selected + 1) * RowHeight - Height;
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        if (Items.Count == 0 && !string.IsNullOrEmpty(EmptyText))
            TextRenderer.DrawText(e.Graphics, EmptyText, Font, new Rectangle(16, 0, Width - 32, Height), UiTheme.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        // Paints only the rows that meet the view, from the first row crossing the top until a row
        // starts below the bottom.
        for (int i = Math.Max(0, bar.Value / RowHeight); i < Items.Count && i * RowHeight - bar.Value < Height; i++)
        {
            var r = new Rectangle(3, i * RowHeight - bar.Value, Width - 20, RowHeight);
            if (i == selected) UiTheme.Fill(e.Graphics, r, UiTheme.Raised, 5);
            TextRenderer.DrawText(e.Graphics, Items[i].ToString(),
                Font, new Rectangle(10, r.Y, Width - 28, RowHeight),
                i == selected ? UiTheme.Accent : UiTheme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}

/// <summary>
/// In dropdown mode a click opens a popup list; with ModeCards set, only the first two Items are
/// shown as cards, and the left half of the control means index 0 and the right half index 1.
/// </summary>
internal sealed class LakeChoice : Control
{
    /// <summary>
    /// Holds Text in both modes, even while hidden; it is shown only when Editable, and its text
    /// then also filters the popup.
    /// </summary>
    readonly TextBox editor = new() { BorderStyle = BorderStyle.None, BackColor = UiTheme.Background,
        ForeColor = UiTheme.Text, PlaceholderText = "Название рыбы…" };
    readonly LakeMotion motion;
    int selected = -1, hovered = -1;
    bool editable;
    /// <summary>
    /// Non-null only while the popup is open; it blocks a second Open and makes OnPaint draw the
    /// accent border and an upward chevron.
    /// </summary>
    Form? popup;

    public event EventHandler? SelectedIndexChanged;
    public List<object> Items { get; } = [];
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool ModeCards { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool Editable
    {
        get => editable;
        set { editable = value; editor.Visible = value; Invalidate(); }
    }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal int SelectedIndex
    {
        get => selected;
        set
        {
            value = Math.Clamp(value, -1, Items.Count - 1);
            // Setting -1 leaves the current text untouched. Picking the current item again still
            // puts its name back over a typed filter.
            if (value >= 0) Text = Items[value].ToString() ?? "";
            if (selected == value) return;
            selected = value;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public override string Text
    {
        // Typed filter text and the selected item's name share this one store, and setting Text
        // never changes SelectedIndex.
        get => editor.Text;
        [param: AllowNull]
        set { editor.Text = value ?? ""; Invalidate(); }
    }

    public LakeChoice()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable, true);
        AccessibleRole = AccessibleRole.ComboBox;
        TabStop = true;
        Cursor = Cursors.Hand;
        Size = new Size(200, 44);
        Controls.Add(editor);
        editor.Visible = false;
        motion = new(this);
        editor.TextChanged += (_, _) => Invalidate();
        editor.KeyDown += (_, e) => { if (e.KeyCode == Keys.Down) { Open(); e.Handled = true; } };
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Centres the editor vertically, never above 4 px, and keeps 62 px free on the right for
        // the chevron button.
        editor.SetBounds(14, Math.Max(4, (Height - editor.PreferredHeight) / 2),
            Math.Max(0, Width - 62), editor.PreferredHeight);
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        if (editor is not null) editor.Font = Font;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        if (ModeCards) SelectedIndex = e.X >= Width / 2 ? 1 : 0;
        else Open();
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // In card mode records which half is under the pointer so that card is painted hovered;
        // otherwise -1.
        hovered = ModeCards ? e.X >= Width / 2 ? 1 : 0 : -1;
        Invalidate();
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hovered = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override bool IsInputKey(Keys key) => (ModeCards && key is Keys.Left or Keys.Right) || base.IsInputKey(key);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (ModeCards && e.KeyCode is Keys.Left or Keys.Right) { SelectedIndex = e.KeyCode == Keys.Left ? 0 : 1; e.Handled = true; }
        else if (e.KeyCode is Keys.Down or Keys.Enter or Keys.Space) { if (ModeCards) SelectedIndex = 1 - Math.Max(0, SelectedIndex); else Open(); e.Handled = true; }
        base.OnKeyDown(e);
    }

    void Open()
    {
        if (popup is not null || !Enabled) return;
        var list = new LakeList { Dock = DockStyle.Fill, Font = Font, RowHeight = 42 };
        // Filtering applies only when Editable, as a trimmed, case-insensitive substring match on
        // each item's text; if nothing matches, every item is shown.
        var filter = Editable ? Text.Trim() : "";
        var matching = Items.Where(x => filter.Length == 0 || (x.ToString() ?? "")
            .Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matching.Count == 0) matching = Items.ToList();
        list.Items.AddRange(matching);
        // Height is rows × 42 + 2, clamped to 44..294: 3 items give 128, 10 items stop at 294 and
        // the list scrolls.
        popup = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.Manual,
            BackColor = UiTheme.Accent,
            Padding = new Padding(1),
            Size = new Size(Width, Math.Clamp(matching.Count * list.RowHeight + 2, 44, 294))
        };
        var screen = Screen.FromControl(this).WorkingArea;
        var point = PointToScreen(new Point(0, Height + 5));
        // Keeps the popup inside the screen's working area horizontally, and places it 5 px below
        // the control, or 5 px above it when it would run past the bottom; Math.Max stops Clamp
        // from getting min > max when the popup is wider than the screen.
        popup.Location = new Point(Math.Clamp(point.X, screen.Left, Math.Max(screen.Left,
            screen.Right - popup.Width)), point.Y + popup.Height <= screen.Bottom ? point.Y :
            PointToScreen(Point.Empty).Y - popup.Height - 5);
        popup.Controls.Add(list);
        // The list holds only matching items, so the current choice is looked up by value; IndexOf
        // gives -1 when the filter hid it.
        list.SelectedIndex = selected >= 0 ? matching.IndexOf(Items[selected]) : -1;
        // Maps the picked row back to its index in the full Items by IndexOf, so with equal items
        // the first one wins.
        list.ItemActivated += () => { if (list.SelectedItem is not null) SelectedIndex = Items.IndexOf(list.SelectedItem); popup?.Close(); };
        popup.Deactivate += (_, _) => popup?.Close();
        popup.KeyPreview = true;
        popup.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) popup?.Close(); };
        // Clears the field before disposing so Open can run again and the next paint shows the
        // closed state.
        popup.FormClosed += (_, _) => { var old = popup; popup = null; old?.Dispose(); Invalidate(); };
        // Owned by the containing form, so the control must sit on a form when opened.
        popup.Show(FindForm()!);
        list.Focus();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? UiTheme.Surface);
        if (ModeCards) { DrawModes(g); return; }
        var r = new Rectangle(1, 1, Width - 3, Height - 3);
        UiTheme.Fill(g, r, Enabled ? UiTheme.Background : UiTheme.Surface, 10);
        using var path = UiTheme.Round(r, 10);
        // The border is full accent while focused or open; otherwise it is blended toward the
        // accent by up to 65% of motion.Value.
        using var line = new Pen(Focused || popup is not null ? UiTheme.Accent :
            LakeMotion.Mix(UiTheme.Line, UiTheme.Accent, motion.Value * .65f), Focused ? 1.6f : 1);
        g.DrawPath(line, path);
        var chevron = new Rectangle(Width - 43, 5, 36, Height - 10);
        UiTheme.Fill(g, chevron, Enabled ? UiTheme.Raised : UiTheme.Surface, 7);
        if (!Editable) TextRenderer.DrawText(g, Text, Font, new Rectangle(14, 0, Width - 62, Height),
            Enabled ? UiTheme.Text : UiTheme.Muted, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        using var arrow = new Pen(Enabled ? UiTheme.Accent : UiTheme.Line, 1.8f) { StartCap = Drawing2D.LineCap.Round,
            EndCap = Drawing2D.LineCap.Round };
        int y = Height / 2;
        g.DrawLines(arrow, popup is null ? new Point[] { new(Width - 31, y - 2), new(Width - 25, y + 4), new(Width - 19, y - 2) } :
            new Point[] { new(Width - 31, y + 3), new(Width - 25, y - 3), new(Width - 19, y + 3) });
    }

    void DrawModes(Graphics g)
    {
        const int gap = 14;
        // Two cards split the width around the gap: Width 414 gives two 200 px cards, the second
        // starting at x 214.
        int width = (Width - gap) / 2;
        using var title = new Font("Segoe UI Semibold", 11);
        using var sub = new Font("Segoe UI", 9);
        // At most two cards are drawn, and their subtitles are fixed by position, not taken from
        // Items.
        for (int i = 0; i < Math.Min(2, Items.Count); i++)
        {
            int x = i * (width + gap);
            var rect = new Rectangle(x + 1, 1, width - 2, Height - 3);
            bool active = selected == i;
            UiTheme.Fill(g, rect, active ? Color.FromArgb(44, 60, 47) : hovered == i ? UiTheme.Raised : UiTheme.Surface, 14);
            using var path = UiTheme.Round(rect, 14);
            using var line = new Pen(active && Enabled ? UiTheme.Accent : hovered == i && Enabled ?
                Color.FromArgb(125, 143, 114) : UiTheme.Line, active ? 1.6f : 1);
            g.DrawPath(line, path);
            FishingGlyph.Draw(g, new Rectangle(x + 15, 18, 44, 44), i == 1, Enabled ?
                (active ? UiTheme.Accent : UiTheme.Muted) : UiTheme.Line);
            TextRenderer.DrawText(g, Items[i].ToString(), title, new Rectangle(x + 72, 19, width - 108, 29),
                Enabled ? UiTheme.Text : UiTheme.Muted, TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, i == 0 ? "До трёх снастей" : "Одна снасть в руках", sub,
                new Rectangle(x + 72, 53, width - 84, 26), UiTheme.Muted, TextFormatFlags.EndEllipsis);
            using var marker = new Pen(active && Enabled ? UiTheme.Accent : UiTheme.Line, 1.8f);
            g.DrawEllipse(marker, x + width - 30, 22, 15, 15);
            if (active) { using var dot = new SolidBrush(Enabled ? UiTheme.Accent : UiTheme.Muted); g.FillEllipse(dot, x + width - 26, 26, 7, 7); }
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Closing the popup runs its FormClosed handler, which disposes it.
        if (disposing) { motion.Dispose(); popup?.Close(); }
        base.Dispose(disposing);
    }
}

/// <summary>
/// Scales the picture to cover the panel, aligned left and centred vertically, then lays a
/// horizontal wash over it that fades from nearly opaque background on the left to mostly clear on
/// the right.
/// </summary>
internal sealed class ScenePanel : Panel
{
    readonly Image? art;
    public ScenePanel(string name) { art = UiTheme.Art(name); DoubleBuffered = true; BackColor = UiTheme.Background; }
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        base.OnPaintBackground(e);
        if (art is null || Width == 0 || Height == 0) return;
        // The larger ratio covers both sides: a 800×400 panel and 1000×1000 art give scale 0.8,
        // drawn 800×800 with its top at -200.
        float scale = Math.Max((float)Width / art.Width, (float)Height / art.Height);
        e.Graphics.DrawImage(art, new Rectangle(0, (int)((Height - art.Height * scale) / 2), (int)(art.Width * scale), (int)(art.Height * scale)));
        using var wash = new Drawing2D.LinearGradientBrush(ClientRectangle, Color.FromArgb(240, UiTheme.Background),
            Color.FromArgb(65, UiTheme.Background), 0f);
        e.Graphics.FillRectangle(wash, ClientRectangle);
    }
    /// <summary>
    /// The panel owns the image it loaded and disposes it.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) art?.Dispose(); base.Dispose(disposing); }
}
/// <summary>
/// Pressing the left button on the bar or its caption releases mouse capture and sends the form's
/// handle a fixed message.
/// </summary>
internal static class WindowChrome
{
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern nint SendMessage(nint h,int m,nint w,nint l);
    internal static void Install(Form f,string title,bool minimize=true)
    {
        f.FormBorderStyle=FormBorderStyle.None; var bar=new Panel{BackColor=UiTheme.Background,Dock=DockStyle.Top,Size=new Size(f.ClientSize.Width,38)};
        var caption=new Label{Text=title,ForeColor=UiTheme.Accent,Font=new Font("Segoe UI Semibold",9),Location=new Point(18,10),Size=new Size(280,23)};
        bar.Controls.Add(caption); bar.MouseDown+=(_,e)=>{if(e.Button==MouseButtons.Left){ReleaseCapture();SendMessage(f.Handle,161,2,0);}}; caption.MouseDown+=(_,e)=>
            {if(e.Button==MouseButtons.Left){ReleaseCapture();SendMessage(f.Handle,161,2,0);}};
        // Buttons are placed from the right using the client width at install time and anchored
        // right so they follow later resizing; minimize sits 40 px left of close.
        var close=UiTheme.Button("×",false);close.SetBounds(f.ClientSize.Width-44,4,36,30);close.Anchor=AnchorStyles.Top|AnchorStyles.Right;
        close.Click+=(_,_)=>f.Close();bar.Controls.Add(close);
        if(minimize){var min=UiTheme.Button("−",false);min.SetBounds(f.ClientSize.Width-84,4,36,30);min.Anchor=AnchorStyles
            .Top|AnchorStyles.Right;min.Click+=(_,_)=>f.WindowState=FormWindowState.Minimized;bar.Controls.Add(min);}
        f.Controls.Add(bar);bar.BringToFront();
    }
}
internal sealed class CatchHistoryStore
{
    readonly string path;
    public string Error { get; private set; } = "";
    /// <summary>
    /// ids mirrors the Ids now in entries; observed collects every Id offered to Merge, so an Id
    /// merged once is never added again, even after Trim dropped it.
    /// </summary>
    readonly List<CatchLogEntry> entries=[]; readonly HashSet<string> ids=[], observed=[];
    public IReadOnlyList<CatchLogEntry> Entries=>entries;
    public CatchHistoryStore(string path){this.path=path;Load();}
    /// <summary>
    /// Needs a 64-character hex Id, a Name of 1..160 characters, a non-null Species of at most 160
    /// (a null length fails the lifted comparison), Grams in 1..100,000,000 and Category 1..4.
    /// </summary>
    static bool Valid(CatchLogEntry? e)=>e is not null&&e.Id?.Length==64&&e.Id.All(Uri.IsHexDigit)&&e.Name?.Length is > 0 and <=160
        &&e.Species?.Length<=160&&e.Grams is > 0 and <=100_000_000&&e.Category is >= 1 and <=4;
    /// <summary>
    /// Any failure, including a file over 2,000,000 bytes, sets the read-error message; Save checks
    /// for it so an unreadable file is never overwritten.
    /// </summary>
    void Load()
    {
        try{if(!File.Exists(path))return;if(new FileInfo(path).Length>2_000_000)throw new InvalidDataException("Файл истории слишком большой.");
            // A null JSON result counts as empty; invalid entries and repeated Ids are skipped,
            // the rest sorted newest first by CaughtAt, then trimmed.
            foreach(var e in System.Text.Json.JsonSerializer.Deserialize<List<CatchLogEntry>>(File.ReadAllText(path))??[])
                if(Valid(e)&&ids.Add(e.Id))entries.Add(e);entries.Sort((a,b)=>b.CaughtAt.CompareTo(a.CaughtAt));Trim();}
        catch{Error="Не удалось прочитать историю. Исходный файл сохранён.";}
    }
    /// <summary>
    /// Relies on the newest-first order to keep the newest 1000, then rebuilds ids to match what
    /// remains.
    /// </summary>
    void Trim()
    {if(entries.Count>1000)entries.RemoveRange(1000,entries.Count-1000);ids.Clear();foreach(var e in entries)ids.Add(e.Id);}
    /// <summary>
    /// Returns true whenever something was added, even if Trim then drops it as too old; sorting
    /// and trimming run only in that case.
    /// </summary>
    public bool Merge(IEnumerable<CatchLogEntry> incoming)
    {bool changed=false;foreach(var e in incoming)if(Valid(e)&&observed.Add(e.Id)&&ids.Add(e.Id)){entries.Add(e);changed=true;}if(changed){entries.Sort((a,b)=>b.CaughtAt.CompareTo(a.CaughtAt));Trim();}return changed;}
    /// <summary>
    /// Writes to a .tmp file and moves it over the target with overwrite, so the target file is
    /// replaced in a single move; success clears Error, and a save failure sets a message that does
    /// not block later saves.
    /// </summary>
    public bool Save()
    {if(Error.StartsWith("Не удалось прочитать"))return false;var tmp=path+".tmp";
        try{Directory.CreateDirectory(Path.GetDirectoryName(path)!);File.WriteAllText(tmp,System.Text.Json.JsonSerializer.Serialize(entries));File.Move(tmp,path,true);Error="";return true;}
        catch{Error="Не удалось сохранить историю на диск.";return false;}}
}
