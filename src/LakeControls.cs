/*
 * Custom WinForms controls that draw themselves with the UiTheme colour and shape helpers. Each
 * control owns a LakeMotion, created with itself and disposed with itself, whose Value sets how
 * far a colour blends toward a second colour. LakeScrollPanel pairs a content Panel with a
 * LakeScrollBar. The bar's Scrolled event moves the content up, and LayoutContent sizes the
 * content to its children and sets the bar's range from that height.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace RF4FishOverlay;

// Custom-drawn button with the theme's own rounded border, an optional shimmer
// sweep, and a keyboard focus ring.
internal sealed class LakeButton : Button {
    private bool shimmer;
    /// <summary>
    /// The tick only repaints, and the sweep position comes from the system clock, so a missed tick
    /// just skips a frame.
    /// </summary>
    private readonly System.Windows.Forms.Timer shimmerTimer = new() { Interval = 33 };
    private readonly LakeMotion motion;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool Shimmer {
        get => shimmer;
        set {
            shimmer = value;
            UpdateAnimation();
            Invalidate();
        }
    }

    internal bool AnimationRunning => shimmerTimer.Enabled;

    // One cycle sweeps for 1.2s and then remains off-surface for 3s before restarting.
    internal static float ShimmerPosition(long ticks) => (ticks % 4_200) / 1_200f;

    public LakeButton() {
        motion = new(this);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        shimmerTimer.Tick += (_, _) => Invalidate();
    }

    /// <summary>
    /// Re-checked from each state-change override, so the timer stops as soon as shimmer is off or
    /// the control is hidden, disabled, handleless or disposed.
    /// </summary>
    private void UpdateAnimation() => shimmerTimer.Enabled =
        shimmer && Visible && Enabled && IsHandleCreated && !IsDisposed;
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); UpdateAnimation(); }
    /// <summary>
    /// Stops the timer before the handle goes, so no tick calls Invalidate on a control that has no
    /// handle.
    /// </summary>
    protected override void OnHandleDestroyed(EventArgs e) { shimmerTimer.Stop(); base.OnHandleDestroyed(e); }
    protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); UpdateAnimation(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); UpdateAnimation(); }

    protected override void Dispose(bool disposing) {
        if (disposing) { shimmerTimer.Dispose(); motion.Dispose(); }
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing with the parent's colour lets the corners outside the rounded fill match
        // whatever the button sits on.
        g.Clear(Parent?.BackColor ?? UiTheme.Background);
        // When enabled, the fill blends from BackColor toward a 12% lighter shade by the motion
        // value. When disabled, it uses the flat Surface colour.
        UiTheme.Fill(g, new(0, 0, Width - 1, Height - 1), Enabled
            ? LakeMotion.Mix(BackColor, ControlPaint.Light(BackColor, 0.12f), motion.Value) : UiTheme.Surface, 10);
        using GraphicsPath rim = UiTheme.Round(new RectangleF(1, 1, Width - 3, Height - 3), 12f);
        // With TickCount64 % 4200 = 600 the phase is 0.5 and the band is drawn mid-way. At 3000
        // the phase is 2.5, which is past 1, so nothing is drawn.
        float phase = ShimmerPosition(Environment.TickCount64);
        if (shimmer && Enabled && phase <= 1f) {
            // Clipping to the rim keeps the band inside the rounded corners, and the saved state
            // is restored so the border and text are not clipped.
            GraphicsState state = g.Save(); g.SetClip(rim);
            // The 120 px band starts fully off the left edge at phase 0 and ends fully off the
            // right edge at phase 1. For example, with Width 100 and phase 0.5, x = -120 + 340 ×
            // 0.5 = 50.
            float x = -120 + (Width + 240) * phase;
            using LinearGradientBrush sweep = new(new RectangleF(x, 0, 120, Height), Color.Transparent, Color.Transparent, 0f);
            sweep.InterpolationColors = new ColorBlend {
                Colors = [Color.FromArgb(0, 255, 255, 255), Color.FromArgb(100, 255, 255, 255), Color.FromArgb(0, 255, 255, 255)],
                Positions = [0f, .5f, 1f]
            };
            g.FillRectangle(sweep, x, 0, 120, Height); g.Restore(state);
        }
        using Pen border = new(Focused ? UiTheme.Accent : UiTheme.Line);
        g.DrawPath(border, rim);
        // Buttons narrower than 64 px drop the 12 px side padding so short text still fits.
        int inset = Width < 64 ? 0 : 12;
        TextRenderer.DrawText(g, Text, Font, new Rectangle(inset, 0, Width - inset * 2, Height),
            Enabled ? ForeColor : UiTheme.Muted,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis |
            (TextAlign == System.Drawing.ContentAlignment.MiddleLeft ? TextFormatFlags.Left : TextFormatFlags.HorizontalCenter));
    }
}

// Rounded check box: square box with a check mark, focus-colored border.
internal sealed class LakeCheckBox : CheckBox {
    private readonly LakeMotion motion;

    public LakeCheckBox() {
        motion = new(this);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        Cursor = Cursors.Hand; ForeColor = UiTheme.Text; MinimumSize = new(0, 30);
    }

    protected override void Dispose(bool disposing) { if (disposing) motion.Dispose(); base.Dispose(disposing); }

    public override Size GetPreferredSize(Size proposedSize) {
        Size size = TextRenderer.MeasureText(Text, Font);
        // Text is drawn from x = 34, so adding 38 to the text width leaves a 4 px margin. The
        // height is never less than 32.
        return new(size.Width + 38, Math.Max(32, size.Height + 10));
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? UiTheme.Surface);
        // Centres the 22 px box vertically; for example, a 30 px control gets y = 4.
        int y = (Height - 22) / 2;
        Rectangle box = new(1, y, 22, 22);
        UiTheme.Fill(g, box, Checked ? (Enabled ? UiTheme.Accent : UiTheme.Line) : UiTheme.Background, 6);
        using GraphicsPath path = UiTheme.Round(box, 6);
        using Pen border = new(Focused ? UiTheme.Accent : LakeMotion.Mix(UiTheme.Line, UiTheme.Accent, motion.Value), 1.5f);
        g.DrawPath(border, path);
        if (Checked) {
            using Pen check = new(UiTheme.Background, 2.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            // The check mark's points are offset by y so the mark follows the centred box.
            g.DrawLines(check, [new(6, y + 11), new(10, y + 15), new(18, y + 7)]);
        }
        TextRenderer.DrawText(g, Text, Font, new Rectangle(34, 0, Width - 34, Height),
            Enabled ? ForeColor : UiTheme.Muted, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}

// Rounded numeric stepper:
// +/- zones at each end, the value between; arrow keys step; focus ring.
internal sealed class LakeNumber : Control {
    private readonly LakeMotion motion;

    public LakeNumber() {
        motion = new(this);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        TabStop = true; Cursor = Cursors.Hand;
        Size = new(110, 34);
    }

    protected override void Dispose(bool disposing) { if (disposing) motion.Dispose(); base.Dispose(disposing); }

    private decimal value;
    private decimal minimum;
    // A bound set past the other one moves it along, so Math.Clamp always gets a valid range.
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal decimal Minimum { get => minimum; set { minimum = value; maximum = Math.Max(maximum, value); Value = this.value; } }
    private decimal maximum = 100;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal decimal Maximum { get => maximum; set { maximum = value; minimum = Math.Min(minimum, value); Value = this.value; } }
    private decimal increment = 1;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal decimal Increment { get => increment; set => increment = value; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal decimal Value {
        get => value;
        set {
            // Clamping against both bounds also covers the Minimum and Maximum setters, which
            // re-apply the current value. Narrowing the range can therefore move Value and raise
            // ValueChanged. An unchanged value raises nothing.
            decimal clamped = Math.Clamp(value, Minimum, Maximum);
            if (this.value == clamped) return;
            this.value = clamped; Invalidate(); ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public event EventHandler? ValueChanged;

    protected override void OnMouseDown(MouseEventArgs e) {
        // Taking focus on click lets the arrow keys step the value afterwards.
        Focus();
        // The step zones are at most 36 px wide and shrink to a third of the width on narrow
        // controls. Width 110 gives 36, and Width 60 gives 20. Clicks between the zones do
        // nothing.
        int zone = Math.Min(36, Width / 3);
        if (e.X < zone) Value -= Increment;
        else if (e.X >= Width - zone) Value += Increment;
        base.OnMouseDown(e);
    }

    /// <summary>
    /// Claiming the arrow keys stops WinForms from using them to move focus, so they reach
    /// OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys k) => k is Keys.Up or Keys.Down or Keys.Left or Keys.Right || base.IsInputKey(k);

    protected override void OnKeyDown(KeyEventArgs e) {
        if (e.KeyCode is Keys.Up or Keys.Right) Value += Increment;
        if (e.KeyCode is Keys.Down or Keys.Left) Value -= Increment;
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Repaints so the border switches between the accent focus ring and the normal rim.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? UiTheme.Surface);
        UiTheme.Fill(g, new(1, 1, Width - 3, Height - 3), Enabled ? UiTheme.Background : UiTheme.Surface, 10);
        int zone = Math.Min(36, Width / 3);
        UiTheme.Fill(g, new(5, 5, zone - 5, Height - 10), UiTheme.Raised, 6);
        UiTheme.Fill(g, new(Width - zone, 5, zone - 5, Height - 10), UiTheme.Raised, 6);
        using GraphicsPath rim = UiTheme.Round(new RectangleF(1, 1, Width - 3, Height - 3), 10f);
        using Pen border = new(Focused ? UiTheme.Accent : LakeMotion.Mix(UiTheme.Line, UiTheme.Accent, motion.Value),
            Focused ? 1.5f : 1f);
        g.DrawPath(border, rim);
        TextFormatFlags center = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter;
        Color sign = Enabled ? UiTheme.Accent : UiTheme.Line;
        // The minus sign is drawn in the plain line colour once Value reaches Minimum, and the
        // plus sign likewise at Maximum.
        TextRenderer.DrawText(g, "−", Font, new Rectangle(3, 0, zone - 3, Height), Value > Minimum ? sign : UiTheme.Line, center);
        TextRenderer.DrawText(g, "+", Font, new Rectangle(Width - zone, 0, zone - 3, Height), Value < Maximum ? sign : UiTheme.Line, center);
        TextRenderer.DrawText(g, Value.ToString(), Font, new Rectangle(zone, 0, Width - zone * 2, Height),
            Enabled ? UiTheme.Text : UiTheme.Muted, center);
    }
}

// Slim rounded scrollbar matching the lake theme (the default WinForms bar is
// square and looks foreign). Drag the thumb or click the track.
internal sealed class LakeScrollBar : Control {
    /// <summary>
    /// Raised with the new clamped position whenever Value actually changes.
    /// </summary>
    public event Action<int>? Scrolled;
    private int value;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal int Maximum {
        get => maximum;
        // The range is never negative. Re-assigning Value pulls the current position back inside a
        // shrunk range, which can raise Scrolled.
        set { maximum = Math.Max(0, value); Value = this.value; Invalidate(); }
    }
    private int maximum;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal int Viewport {
        get => viewport;
        set { viewport = Math.Max(1, value); Invalidate(); }
    }
    private int viewport = 100;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal int Value {
        get => value;
        set {
            // An unchanged value raises no Scrolled event.
            int clamped = Math.Clamp(value, 0, maximum);
            if (clamped == this.value) return;
            this.value = clamped; Invalidate(); Scrolled?.Invoke(clamped);
        }
    }

    /// <summary>
    /// The thumb height is the viewport's share of the whole, kept between 28 px and Height. Its
    /// top is that share of the free travel. For example, Height 400, viewport 400, maximum 400
    /// gives a 200 px thumb, and value 200 puts it at y = 100. The long arithmetic keeps the
    /// product from overflowing.
    /// </summary>
    private Rectangle Thumb => new(3, maximum == 0 ? 0 : (Height - Math.Min(Height, Math.Max(28,
        (int)((long)Height * viewport / (viewport + maximum))))) * value / maximum,
        6, Math.Min(Height, Math.Max(28, (int)((long)Height * viewport / (viewport + maximum)))));

    /// <summary>
    /// Offset from the thumb's top to the grab point while dragging, and -1 when no drag is active.
    /// </summary>
    private int drag = -1;

    public LakeScrollBar() {
        Width = 12;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
    }

    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.Clear(Parent?.BackColor ?? UiTheme.Surface);
        // With nothing to scroll, only the background is drawn.
        if (maximum <= 0) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        UiTheme.Fill(e.Graphics, Thumb, UiTheme.Accent, 3);
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        Rectangle thumb = Thumb;
        // Grabbing the thumb keeps the pointer's offset within it. A click on the track centres
        // the thumb on the pointer, and the thumb jumps there at once.
        drag = thumb.Contains(e.Location) ? e.Y - thumb.Y : thumb.Height / 2;
        Capture = true;
        MoveThumb(e.Y);
    }

    private void MoveThumb(int y) {
        int travel = Height - Thumb.Height;
        // Inverse of the Thumb mapping. For example, travel 200, maximum 400 and a thumb top of
        // 100 give Value 200.
        if (travel > 0) Value = (int)((long)Math.Clamp(y - drag, 0, travel) * maximum / travel);
    }

    protected override void OnMouseMove(MouseEventArgs e) { if (Capture && drag >= 0) MoveThumb(e.Y); }
    protected override void OnMouseUp(MouseEventArgs e) { drag = -1; Capture = false; }
}

// A Panel that grows vertically with its children so a lake ScrollBar can scroll
// the whole settings list; mouse wheel anywhere inside scrolls.
internal sealed class LakeScrollPanel : Panel {
    /// <summary>
    /// Children are added here, and scrolling moves this panel's Top to minus the bar value.
    /// </summary>
    private readonly Panel content = new() { BackColor = UiTheme.Surface };
    private readonly LakeScrollBar bar = new();
    public Panel Content => content;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal int ScrollValue { get => bar.Value; set => bar.Value = value; }

    public LakeScrollPanel() {
        BackColor = UiTheme.Surface;
        DoubleBuffered = true;
        TabStop = true;
        Controls.Add(content);
        Controls.Add(bar);
        bar.Scrolled += v => content.Top = -v;
        content.ControlAdded += (_, e) => { if (e.Control is not null) { Watch(e.Control); LayoutContent(); } };
        content.ControlRemoved += (_, _) => LayoutContent();
        Resize += (_, _) => LayoutContent();
    }

    /// <summary>
    /// Hooks the control and all its descendants, including ones added later, so the wheel and
    /// focus handling work at any depth.
    /// </summary>
    private void Watch(Control c) {
        c.MouseWheel += (_, e) => {
            // Each notch scrolls 64 px; a positive delta scrolls toward the top.
            ScrollBy(e.Delta > 0 ? -64 : 64);
            if (e is HandledMouseEventArgs h) h.Handled = true; // keeps the notch from the panel itself
        };
        c.Enter += (_, _) => {
            // Keep the focused control in view.
            Point p = content.PointToClient(c.PointToScreen(Point.Empty));
            // A control above the view is scrolled to the top edge, and one below it is scrolled
            // just far enough that its bottom edge shows.
            if (p.Y < bar.Value) bar.Value = p.Y;
            else if (p.Y + c.Height > bar.Value + Height) bar.Value = p.Y + c.Height - Height;
        };
        c.ControlAdded += (_, e) => { if (e.Control is not null) Watch(e.Control); };
        foreach (Control child in c.Controls) Watch(child);
    }
    public void ScrollBy(int delta) => bar.Value += delta;

    protected override void OnMouseWheel(MouseEventArgs e) {
        ScrollBy(e.Delta > 0 ? -64 : 64);
        base.OnMouseWheel(e);
    }

    /// <summary>
    /// Set during a layout pass so that nested LayoutContent calls return at once.
    /// </summary>
    private bool laying;
    public void LayoutContent() {
        if (laying) return;
        laying = true;
        try {
            // The content is at least as tall as the panel, and otherwise as tall as the lowest
            // child's bottom edge.
            int contentHeight = Math.Max(Height, content.Controls.Cast<Control>()
                .Select(c => c.Bottom).DefaultIfEmpty(Height).Max());
            // Leaves a 16 px strip on the right for the bar.
            content.SetBounds(0, -bar.Value, Math.Max(0, Width - 16), contentHeight);
            bar.SetBounds(Width - 14, 4, 12, Math.Max(0, Height - 8));
            bar.Viewport = Height;
            // The scroll range is the overflow, which is 0 when everything fits. Setting it
            // re-clamps Value, and through Scrolled that moves the content back into range.
            bar.Maximum = contentHeight - Height;
            // Keeps the bar drawn above the content panel it overlaps.
            bar.BringToFront();
        } finally { laying = false; }
    }
}
