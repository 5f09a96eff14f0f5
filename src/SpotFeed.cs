/*
 * Turns a JSON feed of fishing spots into short Russian-language reports for an overlay.
 * SpotFeed.RefreshIfDue starts at most one background download at a time, caps its size and passes
 * the bytes to Parse. Parse keeps only known waters, coordinates within range and fresh reports,
 * then publishes the array that Reports reads. Status holds the text for the latest outcome.
 * SpotReport formats each report's age and details, and SpotWaters supplies the water ids that
 * Parse accepts.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace RF4FishOverlay;

internal sealed record SpotReport(
    string Id, string Water, float X, float Y, string Fish, string Bait,
    float? Clip, string Retrieve, string Speed, DateTimeOffset ReportedAt)
{
    /// <summary>
    /// A report counts as fresh only if it is not dated in the future and is less than five days
    /// old.
    /// </summary>
    internal bool Fresh(DateTimeOffset now) => ReportedAt <= now && now - ReportedAt < TimeSpan.FromDays(5);
    internal string Age(DateTimeOffset now)
    {
        // Negative spans clamp to zero, so a slightly future time still reads as the first
        // message; 150 minutes gives 2 hours, shown with the few-form word.
        int minutes = Math.Max(0, (int)(now - ReportedAt).TotalMinutes);
        if (minutes < 1) return "Только что";
        if (minutes < 60) return $"{minutes} мин. назад";
        int hours = minutes / 60;
        if (hours < 24) return $"{hours} {Plural(hours, "час", "часа", "часов")} назад";
        int days = hours / 24;
        return $"{days} {Plural(days, "день", "дня", "дней")} назад";
    }
    private static string Plural(int n, string one, string few, string many)
    {
        // Russian plural choice: 11 to 14 always take the many form, then the last digit decides,
        // so 21 gives one, 3 gives few and 12 gives many.
        int m = n % 100;
        if (m is >= 11 and <= 14) return many;
        m = n % 10;
        return m == 1 ? one : m is >= 2 and <= 4 ? few : many;
    }
    /// <summary>
    /// Retrieve and speed take priority; bait and clip are shown only when both are empty. A clip
    /// of 2.5 is formatted with the ru-RU culture as "2,5".
    /// </summary>
    internal string[] Details => Retrieve.Length > 0 || Speed.Length > 0
        ? [Retrieve.Length > 0 ? Retrieve : "Проводка не указана", Speed.Length > 0 ? $"Скорость: {Speed}" : "Скорость не указана"]
        : [Bait.Length > 0 ? Bait : "Наживка не указана", Clip is float value ? $"Клипса: {value.ToString("0.#", CultureInfo.GetCultureInfo("ru-RU"))} м" : "Клипса не указана"];
}

internal sealed class SpotFeed : IDisposable
{
    /// <summary>
    /// The environment variable, when set, replaces the default feed address.
    /// </summary>
    internal static readonly Uri Endpoint = new(Environment.GetEnvironmentVariable("RR4_SPOTS_URL") ?? "https://spots.example/rr4/points/data?days=5&client=launcher");
    /// <summary>
    /// The 2 MiB cap is checked three times: on the declared Content-Length, while copying the
    /// stream, and again in Parse.
    /// </summary>
    internal const int MaxBytes = 2 * 1024 * 1024;
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(12) };
    private readonly CancellationTokenSource cancel = new();
    private SpotReport[] reports = [];
    private Task? request;
    private long next;
    private bool disposed;
    /// <summary>
    /// The array is swapped whole with Volatile, so readers see either the old list or the new one,
    /// never a partial one.
    /// </summary>
    internal IReadOnlyList<SpotReport> Reports => Volatile.Read(ref reports);
    internal string Status { get; private set; } = "Загружаем точки друзей…";
    internal void RefreshIfDue()
    {
        // Returns when disposed, when the next time is not yet reached, or while a request is
        // still running.
        if (disposed || Environment.TickCount64 < next || request is { IsCompleted: false }) return;
        // Schedules the next refresh 15 minutes ahead, set before the download starts.
        next = Environment.TickCount64 + 900000;
        request = Task.Run(async () =>
        {
            try
            {
                using HttpResponseMessage response = await http.GetAsync(Endpoint, HttpCompletionOption.ResponseHeadersRead, cancel.Token).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                if (response.Content.Headers.ContentLength is > MaxBytes) throw new InvalidDataException();
                using Stream input = await response.Content.ReadAsStreamAsync(cancel.Token).ConfigureAwait(false);
                using MemoryStream output = new();
                byte[] buffer = new byte[16 * 1024];
                while (true)
                {
                    int read = await input.ReadAsync(buffer, cancel.Token).ConfigureAwait(false);
                    if (read == 0) break;
                    // Counts bytes as they arrive, because Content-Length may be absent.
                    if (output.Length + read > MaxBytes) throw new InvalidDataException();
                    output.Write(buffer, 0, read);
                }
                SpotReport[] parsed = Parse(output.ToArray(), DateTimeOffset.UtcNow);
                Volatile.Write(ref reports, parsed);
                Status = parsed.Length == 0 ? "За последние 5 дней пока нет точек" : "Отчёты обновляются автоматически";
            }
            catch (Exception error) when (error is HttpRequestException or IOException or JsonException or InvalidDataException or OperationCanceledException)
            {
                Status = "Обновление временно недоступно";
                // A failed attempt shortens the wait to one minute.
                next = Environment.TickCount64 + 60000;
            }
        });
    }
    internal static SpotReport[] Parse(byte[] bytes, DateTimeOffset now)
    {
        if (bytes.Length > MaxBytes) throw new InvalidDataException("Too many reports");
        using JsonDocument document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 24 });
        if (!document.RootElement.TryGetProperty("spots", out JsonElement spots) || spots.ValueKind != JsonValueKind.Array) throw new InvalidDataException("Invalid reports");
        // Only ids listed in SpotWaters are accepted.
        HashSet<string> waters = [.. SpotWaters.ByLevel.Values.Select(static w => w.Id)];
        List<SpotReport> newest = [];
        // At most 800 spots, each with up to 20 reports, are read.
        foreach (JsonElement spot in spots.EnumerateArray().Take(800))
        {
            if (spot.ValueKind != JsonValueKind.Object) continue;
            string water = ReadText(spot, "water", 40), id = ReadText(spot, "id", 80);
            // A spot is skipped unless it has a known water, a non-empty id, finite x and y within
            // -100 to 2000, and a reports array.
            if (!waters.Contains(water) || id.Length == 0 || !ReadNumber(spot, "x", out float x) || !ReadNumber(spot, "y", out float y)
                || x is < -100 or > 2000 || y is < -100 or > 2000 || !spot.TryGetProperty("reports", out JsonElement all) || all.ValueKind != JsonValueKind.Array) continue;
            List<SpotReport> fresh = [];
            foreach (JsonElement entry in all.EnumerateArray().Take(20))
            {
                if (entry.ValueKind != JsonValueKind.Object) continue;
                string fish = ReadText(entry, "fish", 160);
                if (fish.Length == 0 || !DateTimeOffset.TryParse(ReadText(entry, "reported_at", 50), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when)) continue;
                // A clip outside 0 to 1000 (exclusive of 0) is stored as null.
                SpotReport report = new(id, water, x, y, fish, ReadText(entry, "bait", 160), ReadNumber(entry, "clip", out float clip) && clip is > 0 and <= 1000 ? clip : null, ReadText(entry, "retrieve", 160), ReadText(entry, "speed", 50), when);
                if (report.Fresh(now)) fresh.Add(report);
            }
            // Each spot contributes only its newest fresh report.
            if (fresh.Count > 0) newest.Add(fresh.OrderByDescending(static r => r.ReportedAt).First());
        }
        // Spots with the same water and coordinates but different ids collapse to the newest
        // report.
        return [.. newest.GroupBy(static r => (r.Water, r.X, r.Y)).Select(static g => g.OrderByDescending(static r => r.ReportedAt).First())];
    }
    /// <summary>
    /// Control characters are removed before truncating to max characters, then trimming is
    /// applied, so the result can be shorter than max; a missing or non-string value gives "".
    /// </summary>
    internal static string ReadText(JsonElement obj, string key, int max = 160) => obj.TryGetProperty(key, out JsonElement value) && value.ValueKind == JsonValueKind.String ? new string((value.GetString() ?? "").Where(static c => !char.IsControl(c)).Take(max).ToArray()).Trim() : "";
    internal static bool ReadNumber(JsonElement obj, string key, out float value)
    {
        value = 0f;
        // Fails for missing or non-number values and for numbers that do not give a finite float.
        return obj.TryGetProperty(key, out JsonElement item) && item.ValueKind == JsonValueKind.Number && item.TryGetSingle(out value) && float.IsFinite(value);
    }
    /// <summary>
    /// Cancelling the token ends a running download through the OperationCanceledException handler,
    /// and the disposed flag blocks new ones.
    /// </summary>
    public void Dispose() { disposed = true; cancel.Cancel(); http.Dispose(); }
}

/// <summary>A water of the game: the id that the spots feed sends for it and its Russian name.</summary>
internal sealed record SpotWater(string Id, string Name);

internal static class SpotWaters
{
    /// <summary>The game's waters by level, in the order the game opens them.</summary>
    internal static readonly Dictionary<int, SpotWater> ByLevel = new()
    {
        [1] = new("mosquito_lake", "оз. Комариное"),
        [2] = new("winding_rivulet", "р. Вьюнок"),
        [3] = new("old_burg_lake", "оз. Старый Острог"),
        [4] = new("belaya_river", "р. Белая"),
        [5] = new("kuori_lake", "оз. Куори"),
        [6] = new("bear_lake", "оз. Медвежье"),
        [7] = new("volkhov_river", "р. Волхов"),
        [8] = new("seversky_donets_river", "р. Северский Донец"),
        [9] = new("sura_river", "р. Сура"),
        [10] = new("ladoga_lake", "Ладожское озеро"),
        [11] = new("amber_lake", "оз. Янтарное"),
        [12] = new("ladoga_archipelago", "Ладожский архипелаг"),
        [13] = new("akhtuba_river", "р. Ахтуба"),
        [14] = new("copper_lake", "оз. Медное"),
        [15] = new("lower_tunguska_river", "р. Нижняя Тунгуска"),
        [16] = new("yama_river", "р. Яма"),
        [17] = new("norwegian_sea", "Норвежское море"),
    };
}
