using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace RF4FishOverlay;

/// <summary>The release that the core has verified: its version and the size and SHA-256 of its EXE.</summary>
sealed record UpdateRelease(string Version, long Size, string Sha256)
{
    /// <summary>Reads the verified payload {version, size, sha256}; a malformed one is refused.</summary>
    internal static UpdateRelease ParseVerified(string payload)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            var release = new UpdateRelease(root.GetProperty("version").GetString()!, root.GetProperty("size").GetInt64(), root.GetProperty("sha256").GetString()!);
            Parts(release.Version);
            if (release.Size <= 0 || release.Sha256.Length != 64 || !release.Sha256.All(Uri.IsHexDigit))
                throw new InvalidDataException();
            return release;
        }
        catch (Exception error) when (error is not InvalidDataException)
        {
            throw new InvalidDataException("Некорректные данные обновления.", error);
        }
    }

    /// <summary>Numeric comparison, missing parts counting as 0: 1.0.10 is newer than 1.0.9, and 1.0 equals 1.0.0.</summary>
    internal bool NewerThan(string current)
    {
        int[] mine = Parts(Version), theirs = Parts(current);
        for (var i = 0; i < Math.Max(mine.Length, theirs.Length); i++)
        {
            int a = i < mine.Length ? mine[i] : 0, b = i < theirs.Length ? theirs[i] : 0;
            if (a != b) return a > b;
        }
        return false;
    }

    static int[] Parts(string version) => [.. version.Split('.').Select(part => int.Parse(part, System.Globalization.NumberStyles.None))];

    /// <summary>Throws unless the file has exactly the release's size and SHA-256.</summary>
    internal void VerifyFile(string path)
    {
        using var file = File.OpenRead(path);
        if (file.Length != Size || !Convert.ToHexString(SHA256.HashData(file)).Equals(Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Файл обновления повреждён.");
    }
}

static class UpdateTransfer
{
    /// <summary>
    /// Copies the download, reporting the bytes so far. A body longer than the release, or one
    /// that ends before its size, is refused.
    /// </summary>
    internal static async Task CopyAsync(Stream input, Stream output, UpdateRelease release, IProgress<long> progress, CancellationToken cancel)
    {
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0)
        {
            total += read;
            if (total > release.Size) throw new InvalidDataException("Файл обновления больше ожидаемого.");
            await output.WriteAsync(buffer, 0, read, cancel);
            progress.Report(total);
        }
        if (total != release.Size) throw new IOException("Загрузка обновления прервалась.");
    }
}

static class UpdateInstall
{
    const string Prefix = ".rr4-update-";

    /// <summary>A folder ".rr4-update-" + 32 hex digits directly beside the target.</summary>
    internal static bool IsStage(string stage, string target)
    {
        var full = Path.GetFullPath(stage).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var name = Path.GetFileName(full);
        return name.Length == Prefix.Length + 32 && name.StartsWith(Prefix, StringComparison.Ordinal) && name.Substring(Prefix.Length).All(Uri.IsHexDigit)
            && string.Equals(Path.GetDirectoryName(full), Path.GetDirectoryName(Path.GetFullPath(target)), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Deletes only a stage folder; a file still in use leaves it for a later retry.</summary>
    internal static void DeleteStage(string stage, string target)
    {
        if (!IsStage(stage, target)) return;
        try { Directory.Delete(stage, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Keeps the old EXE as stage/previous.exe, puts stage/new.exe in its place, verifies it,
    /// bundles and launches it. Any failure puts the old EXE back and rethrows.
    /// </summary>
    internal static void ReplaceAndLaunch(string stage, string target, UpdateRelease release, Action<string> bundle, Action<string> launch)
    {
        var previous = Path.Combine(stage, "previous.exe");
        File.Copy(target, previous, true);
        try
        {
            File.Copy(Path.Combine(stage, "new.exe"), target, true);
            release.VerifyFile(target);
            bundle(target);
            launch(target);
        }
        catch
        {
            File.Copy(previous, target, true);
            throw;
        }
    }
}
