using System.Diagnostics;
using System.Reflection;

namespace RF4FishOverlay;

/// <summary>
/// Members of newer .NET that net48 lacks and Polyfill does not give in the form this program
/// needs. Declared here, they take precedence over Polyfill's.
/// </summary>
static class Compat
{
    extension(Environment)
    {
        /// <summary>Milliseconds of a monotonic clock, without the 25-day wrap of TickCount.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);

        /// <summary>
        /// This program's EXE. Under Mono the process is mono itself, so the entry assembly is
        /// the one the updater must copy, replace and restart.
        /// </summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location ?? Process.GetCurrentProcess().MainModule?.FileName;
    }

    extension(float)
    {
        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    extension(TextBox box)
    {
        /// <summary>
        /// A muted hint over the box while it is empty. It is a sibling laid on top of the box,
        /// because Mono does not draw controls inside a TextBox.
        /// </summary>
        public string PlaceholderText
        {
            set
            {
                Label hint = new() { Text = value, AutoSize = true, ForeColor = UiTheme.Muted, Cursor = Cursors.IBeam };
                hint.Click += (_, _) => box.Focus();
                void Place(object? sender, EventArgs e)
                {
                    hint.Parent = box.Parent;
                    hint.Location = box.Location;
                    hint.BackColor = box.BackColor;
                    hint.Font = box.Font;
                    hint.Visible = box.Visible && box.TextLength == 0;
                    hint.BringToFront();
                }
                box.ParentChanged += Place;
                box.LocationChanged += Place;
                box.VisibleChanged += Place;
                box.FontChanged += Place;
                box.TextChanged += Place;
            }
        }
    }
}
