/*
 * Finds fish pictures embedded in the assembly by normalised fish name. An embedded JSON catalog
 * is loaded once into a map from name to file, and decoded images are kept in a cache.
 */
using System.Drawing;
using System.Text.Json;

namespace RF4FishOverlay;

internal static class FishPictures
{
    private sealed record Item(string name, string file, string source, string page);
    /// <summary>
    /// Case, ё versus е, spaces and punctuation are all ignored, so "Карп чешуйчатый" becomes
    /// "карпчешуйчатый".
    /// </summary>
    private static string Normalize(string name) => string.Concat(name.ToLowerInvariant().Replace('ё', 'е').Where(char.IsLetterOrDigit));
    private static Dictionary<string, string> Load()
    {
        try
        {
            using var stream = typeof(FishPictures).Assembly.GetManifestResourceStream("Fish.catalog.json");
            if (stream is null) return [];
            var items = JsonSerializer.Deserialize<List<Item>>(stream) ?? [];
            // When several entries share a normalised name, the first file wins; any read or parse
            // failure leaves an empty map, so every lookup returns null.
            return items.GroupBy(x => Normalize(x.name)).ToDictionary(g => g.Key, g => g.First().file);
        }
        catch { return []; }
    }
    private static readonly Dictionary<string, string> files = Load(); private static readonly Dictionary<string, Image?> cache = [];
    internal static IEnumerable<string> Names => files.Keys;
    /// <summary>
    /// Keeps only suggestions that have a picture, with duplicates removed and the rest sorted.
    /// </summary>
    internal static IEnumerable<string> Suggestions => FishNames.Suggestions.Where(n => files.ContainsKey(Normalize(n))).Distinct().Order();
    internal static Image? Find(string name)
    {
        string key = Normalize(name);
        // A cached null means a failed decode is not retried, while names missing from the catalog
        // are never cached.
        if (cache.TryGetValue(key, out Image? image)) return image;
        if (!files.TryGetValue(key, out string? file)) return null;
        try
        {
            using var stream = typeof(FishPictures).Assembly.GetManifestResourceStream("Fish." + file);
            if (stream is null) return null;
            using Image loaded = Image.FromStream(stream);
            // Copying into a new Bitmap lets the stream and the source image be disposed, because
            // a GDI+ image read from a stream needs that stream to stay open.
            image = new Bitmap(loaded); cache[key] = image; return image;
        }
        catch { cache[key] = null; return null; }
    }
}
