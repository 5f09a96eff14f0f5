using System.Text.RegularExpressions;

namespace RF4FishOverlay;

/// <summary>
/// One caught specimen, read from the catch panel.
/// </summary>
record CatchReading(
    ulong Identity,
    string Species,
    string Name,
    int Grams,
    int Category,
    int KeepKey,
    int ReleaseKey)
{
    /// <summary>
    /// Only categories 2, 3 and 4 qualify; every other value, including 0 and anything above 4,
    /// does not.
    /// </summary>
    public bool Qualifying => Category is 2 or 3 or 4;
}

/// <summary>
/// A fully resolved poll frame: the rod the game reports as held, the live rods,
/// and the catch panel if one is open.
///
/// <see cref="Corf"/> is the keepnet (fishnet) occupancy — <c>null</c> when the game
/// doesn't report one this frame.
///
/// <see cref="HudMessage"/> is the transient notification the game draws on the
/// HUD — <c>null</c> when there isn't one this frame.
///
/// <see cref="PlacementBlocked"/> is true while the game signals that a rod can't be
/// placed at the current spot.
/// </summary>
record AutoReading(
    ulong HeldRod,
    IReadOnlyList<RodReading> Rods,
    CatchReading? Catch,
    float? CastPower,
    bool CastIndicatorVisible,
    CorfReading? Corf = null,
    MarketUiState Market = MarketUiState.Unavailable,
    string? HudMessage = null,
    bool PlacementBlocked = false);

/// <summary>
/// The keepnet (fishnet) occupancy, read from the HUD's "52 / 52" label:
/// <see cref="Count"/> of <see cref="Capacity"/> spots taken.
/// </summary>
record CorfReading(int Count, int Capacity)
{
    /// <summary>True when the keepnet is at capacity.</summary>
    public bool Full => Capacity > 0 && Count >= Capacity;

    /// <summary>
    /// Parses the game's occupancy label — "52/52" — into a reading, given the number of
    /// fish actually in the net. Null when the label is not exactly that shape or its
    /// count disagrees with what is really in the net, which is how a stale or
    /// otherwise junk label gets rejected.
    /// </summary>
    public static CorfReading? FromLabel(string label, int actualCount)
    {
        // Anchored on both ends and tolerant of spaces around the numbers and the slash, so "52 /
        // 52" matches but "52/52 fish" or "52" does not.
        var m = Regex.Match(label, @"^\s*(\d+)\s*/\s*(\d+)\s*$");
        int shown, capacity;
        // TryParse fails on digit runs too long for int, so an oversized label yields null instead
        // of throwing. The shown count must equal the real count, e.g. "52 / 52" with 52 fish
        // gives (52, 52) and with 51 fish gives null.
        if (!m.Success || !int.TryParse(m.Groups[1].Value, out shown) ||
            !int.TryParse(m.Groups[2].Value, out capacity) || shown != actualCount ||
            shown < 0 || shown > 100_000 || capacity <= 0 || capacity > 100_000)
            return null;
        return new CorfReading(shown, capacity);
    }
}

/// <summary>The fish on a rod: hooked, or biting so that a strike now would hook it.</summary>
record FishReading(bool Hooked, bool CanStrike);

/// <summary>
/// One rod in the water: the point in the game's client area that its overlay label anchors to,
/// its caption, and its fish — <c>null</c> while nothing bites.
/// </summary>
record RodReading(PointF Anchor, string Caption, FishReading? Fish);

/// <summary>Whether the game's market screen can be read this frame.</summary>
enum MarketUiState { Unavailable }
