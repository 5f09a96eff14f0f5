/*
 * Records each catch once and keeps a short log of recent catches. Observe drops invalid readings,
 * then keys each catch by a SHA-256 hash of the session, identity, species, weight and category.
 * The `seen` set and `order` queue hold up to 4096 keys, oldest first, to filter repeats.
 * `entries` keeps the newest 128 catches for display.
 */
using System.Security.Cryptography;
using System.Text;

namespace RF4FishOverlay;

internal sealed record CatchLogEntry(string Id, DateTimeOffset CaughtAt, string Species, string Name, int Grams, int Category) {
    public string CategoryText => Category switch { 1 => "Незачёт", 2 => "Зачёт", 3 => "Трофей", 4 => "Супертрофей", _ => "Не определено" };
    /// <summary>
    /// Weights of 1000 g and more are shown in kilograms using the ru-RU decimal comma, so 1500
    /// becomes "1,5 кг" and 800 stays "800 г".
    /// </summary>
    public string WeightText => Grams >= 1000 ? ((decimal)Grams / 1000).ToString("0.###", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " кг" : $"{Grams} г";
}

internal sealed class CatchHistoryTracker {
    private readonly HashSet<string> seen = [];
    private readonly Queue<string> order = [];
    private readonly List<CatchLogEntry> entries = [];
    public IReadOnlyList<CatchLogEntry> Entries => entries;
    public bool Observe(CatchReading? caught, string gameSession, DateTimeOffset time) {
        // Returns false without recording anything when the reading is missing, zero-identity, out
        // of range, has an empty name, has an overlong name or species, or has no session.
        if (caught is null || caught.Identity == 0 || caught.Grams is <= 0 or > 100_000_000 || caught.Category is < 1 or > 4 || string.IsNullOrWhiteSpace(caught.Name) || caught.Name.Length > 160 || caught.Species.Length > 160 || string.IsNullOrWhiteSpace(gameSession)) return false;
        string raw = $"{gameSession}|{caught.Identity:X}|{caught.Species}|{caught.Grams}|{caught.Category}";
        string id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
        // A hash already in the set means this catch was logged before.
        if (!seen.Add(id)) return false;
        order.Enqueue(id);
        while (order.Count > 4096) seen.Remove(order.Dequeue());
        entries.Add(new(id, time, caught.Species, caught.Name, caught.Grams, caught.Category));
        // Only the newest 128 entries are kept.
        if (entries.Count > 128) entries.RemoveAt(0);
        return true;
    }
}
