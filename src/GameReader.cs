/*
 * Asks the core for the current frame, binds its JSON to private records and maps them onto an
 * AutoReading together with the session and process id. Read returns null when the reply is not
 * Ok, when the frame JSON is malformed, or when it binds to null. Absent rods become an empty
 * list, and absent names become empty strings.
 */
using System.Text.Json;

namespace RF4FishOverlay;

/// <summary>Turns the game's current frame, as the core reads it, into an AutoReading.</summary>
static class GameReader
{
    sealed record Rod(float X, float Y, string? Caption, FishReading? Fish);
    sealed record Caught(ulong Identity, string? Species, int Grams, int Category, int KeepKey, int ReleaseKey);
    sealed record Keepnet(string? Label, int Count);
    sealed record Frame(string? Session, uint Pid, ulong HeldRod, float? CastPower, bool CastIndicator, Rod[]? Rods, Caught? Catch, Keepnet? Keepnet);

    /// <summary>
    /// Web defaults match property names case-insensitively and expect camelCase, so "heldRod" or
    /// "castPower" in the frame bind to HeldRod and CastPower.
    /// </summary>
    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>The reading, the game's session and its process id; null while the game isn't running.</summary>
    internal static (AutoReading Reading, string Session, uint Pid)? Read()
    {
        var reply = Core.Send(new { cmd = "read" }, false);
        if (!reply.Ok) return null;
        Frame? frame;
        // Malformed JSON, such as a frame cut off mid-object, yields null, the same as a game that
        // isn't running.
        try { frame = reply.Frame.Deserialize<Frame>(Options); }
        catch (JsonException) { return null; }
        if (frame is null) return null;
        var reading = new AutoReading(
            frame.HeldRod,
            [.. (frame.Rods ?? []).Select(rod => new RodReading(new(rod.X, rod.Y), rod.Caption ?? "", rod.Fish))],
            frame.Catch is { } c ? new CatchReading(c.Identity, c.Species ?? "", FishNames.Translate(c.Species ?? ""), c.Grams, c.Category, c.KeepKey, c.ReleaseKey) : null,
            frame.CastPower,
            frame.CastIndicator,
            frame.Keepnet is { Label: { } label } keepnet ? CorfReading.FromLabel(label, keepnet.Count) : null);
        return (reading, frame.Session ?? "", frame.Pid);
    }
}
