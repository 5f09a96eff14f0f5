using System.Reflection;
using System.Text.Json;

namespace RF4FishOverlay;

/// <summary>
/// The Russian common names, keyed by the internal species code read from the catch panel —
/// embedded in the binary as FishNames.ru.json.
/// </summary>
static class FishNames
{
    // Resolved once from the embedded JSON. Never null, so Translate needs no null-forgiveness.
    static readonly Dictionary<string, string> Names = Load();

    /// <summary>
    /// Runs once, from the static initializer; whatever it returns is the only name table for the
    /// life of the process.
    /// </summary>
    static Dictionary<string, string> Load()
    {
        // The name must match the manifest resource name exactly, or the stream is null and no
        // names load.
        using var s = typeof(FishNames).Assembly.GetManifestResourceStream("RF4FishOverlay.FishNames.ru.json");
        // A missing resource or a JSON null both give an empty table, so Translate then returns
        // every code unchanged.
        return s == null ? new() : JsonSerializer.Deserialize(s, OptionsJson.Default.DictionaryStringString) ?? new();
    }

    /// <summary>The Russian common name for a species code — the code itself when unknown.</summary>
    public static string Translate(string code) => Names.TryGetValue(code, out var ru) ? ru : code;

    /// <summary>Every distinct Russian species name — the rules-tab search's suggestion list.</summary>
    public static IEnumerable<string> Suggestions => Names.Where(x => !x.Key.Any(char.IsDigit) && !x.Key.Contains('_')).Select(x => x.Value).Distinct().Order();
}

/// <summary>Source-generated JSON metadata for the tables that load at start.</summary>
[System.Text.Json.Serialization.JsonSerializable(typeof(Dictionary<string, string>))]
internal sealed partial class OptionsJson : System.Text.Json.Serialization.JsonSerializerContext;
