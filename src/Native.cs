using System.Drawing;
using System.Runtime.InteropServices;

namespace RF4FishOverlay;

/// <summary>The few Win32 calls the reader needs — kept in one place rather than scattered.</summary>
static class Native
{
    /// <summary>A window rectangle.</summary>
    internal struct Rect { public int Left, Top, Right, Bottom; }
    /// <summary>A point in client or screen space.</summary>
    internal struct Point { public int X, Y; }

    [DllImport("user32.dll")] internal static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] internal static extern bool GetClientRect(nint hwnd, out Rect rect);
    [DllImport("user32.dll")] internal static extern bool ClientToScreen(nint hwnd, ref Point point);
    [DllImport("user32.dll")] internal static extern bool IsIconic(nint hwnd);
    /// <summary>Whether a window is still alive.</summary>
    [DllImport("user32.dll")] internal static extern bool IsWindow(nint hwnd);
    /// <summary>
    /// Returns the thread id; the process id comes back through the out parameter.
    /// </summary>
    [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    /// <summary>Moves/resizes a window.</summary>
    [DllImport("user32.dll")] internal static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

    /// <summary>The window's client area on screen.</summary>
    internal static Rectangle ClientBounds(nint hwnd)
    {
        // GetClientRect reports client coordinates, whose origin is always 0,0, so it supplies
        // only the size; the screen position comes from ClientToScreen.
        if (!GetClientRect(hwnd, out var rect)) return Rectangle.Empty;
        var origin = new Point();
        if (!ClientToScreen(hwnd, ref origin)) return Rectangle.Empty;
        // A 1920×1080 client area whose corner maps to screen (8, 31) gives Rectangle(8, 31, 1920,
        // 1080). Either call failing gives Rectangle.Empty.
        return new Rectangle(origin.X, origin.Y, rect.Right - rect.Left, rect.Bottom - rect.Top);
    }
}
