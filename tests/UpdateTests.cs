/*
 * Tests the self-update path from end to end in pieces. A loopback server signs release payloads,
 * and the check must accept only the expected key and the request's own nonce. Then come release
 * validation, numeric version comparison, transfer that must match the declared size, rules on
 * which folders count as update stages, and an exe swap that puts the old file back when a step
 * fails. RR4_UPDATE_URL points the check at the loopback server.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RF4FishOverlay.Tests;

public class UpdateTests
{
    /// <summary>
    /// Loads the RSA key from update-key.xml in the test output folder; signatures it makes pass
    /// the updater's check, and another key's fail.
    /// </summary>
    static RSA UpdateKey()
    {
        var key = RSA.Create();
        key.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-key.xml")));
        return key;
    }

    /// <summary>
    /// Lowercase hex SHA-256, the form a release's sha256 field takes.
    /// </summary>
    static string Sha256(byte[] data) => string.Concat(SHA256.Create().ComputeHash(data).Select(b => b.ToString("x2")));

    /// <summary>Runs the update check against an update server on this machine that signs what <paramref name="payload"/> gives for the request's nonce.</summary>
    static async Task<bool> Check(Func<string, string> payload, RSA key)
    {
        // Signs the UTF-8 payload with SHA-256 and PKCS#1 v1.5 padding, then returns it as
        // {"signed_release":{"payload","signature"}}. The payload is built from the request's
        // nonce so tests can echo it or swap it.
        using var server = new Loopback(request =>
        {
            var text = payload(request.QueryString["nonce"]);
            var signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            return JsonSerializer.SerializeToUtf8Bytes(new { signed_release = new { payload = text, signature } });
        });
        Environment.SetEnvironmentVariable("RR4_UPDATE_URL", $"http://127.0.0.1:{server.Port}");
        // Progress<double> is enough here because the test never reads the values reported.
        try { return await LauncherUpdater.CheckAsync(_ => { }, new Progress<double>(), CancellationToken.None); }
        finally { Environment.SetEnvironmentVariable("RR4_UPDATE_URL", null); }
    }

    /// <summary>
    /// Every release claims 10 bytes and an all-zero hash, and carries the nonce it is given.
    /// </summary>
    static string Release(string version, string nonce) =>
        JsonSerializer.Serialize(new { version, size = 10, sha256 = new string('0', 64), nonce });

    [Fact]
    public async Task CheckFindsNoNewerReleaseAndStagesNothing()
    {
        // A release at the current version is not newer, so the check returns false and no
        // ".rr4-update-*" folder appears beside the running exe.
        Assert.False(await Check(nonce => Release(LauncherUpdater.CurrentVersion, nonce), UpdateKey()));
        Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(Environment.ProcessPath)!, ".rr4-update-*"));
    }

    [Fact]
    public async Task CheckRefusesAReleaseSignedByAnotherKeyOrForAnotherRequest()
    {
        using var stranger = RSA.Create();
        stranger.KeySize = 2048;
        // Both a signature by an unrelated 2048-bit key and a correctly signed payload with a
        // nonce other than the request's are refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => Check(nonce => Release("99.0", nonce), stranger));
        await Assert.ThrowsAsync<InvalidDataException>(() => Check(_ => Release("99.0", "replayed"), UpdateKey()));
    }

    /// <summary>
    /// Refused payloads, in order: not JSON, missing hash, zero size, a non-numeric version part,
    /// and a hash that is not 64 hex digits.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("""{"version":"1.0.1","size":10}""")]
    [InlineData("""{"version":"1.0.1","size":0,"sha256":"0000000000000000000000000000000000000000000000000000000000000000"}""")]
    [InlineData("""{"version":"1.x","size":10,"sha256":"0000000000000000000000000000000000000000000000000000000000000000"}""")]
    [InlineData("""{"version":"1.0.1","size":10,"sha256":"zz"}""")]
    public void MalformedReleaseIsRefused(string payload) =>
        Assert.Throws<InvalidDataException>(() => UpdateRelease.ParseVerified(payload));

    /// <summary>
    /// Parts compare as numbers, so 1.0.10 beats 1.0.9 where a string comparison would not. "2"
    /// beats 1.9.9, and "1.0" is not newer than "1.0.0".
    /// </summary>
    [Theory]
    [InlineData("1.0.10", "1.0.9", true)]
    [InlineData("2", "1.9.9", true)]
    [InlineData("1.0", "1.0.0", false)]
    [InlineData("1.0.0", "1.0.1", false)]
    public void VersionsCompareNumerically(string release, string current, bool newer) =>
        Assert.Equal(newer, new UpdateRelease(release, 1, new string('0', 64)).NewerThan(current));

    [Fact]
    public async Task TransferCopiesExactlyTheReleaseSize()
    {
        var data = Encoding.UTF8.GetBytes("0123456789");
        var release = new UpdateRelease("1.0.1", data.Length, Sha256(data));
        long reported = 0;
        using (var output = new MemoryStream())
        {
            // Exactly 10 bytes are copied and the last progress value is 10.
            await UpdateTransfer.CopyAsync(new MemoryStream(data), output, release, new Inline(n => reported = n), CancellationToken.None);
            Assert.Equal(data, output.ToArray());
        }
        Assert.Equal(10, reported);
        // An 11th byte raises InvalidDataException, while a stream ending at 9 bytes raises
        // IOException.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateTransfer.CopyAsync(new MemoryStream([.. data, 1]), new MemoryStream(), release, new Inline(_ => { }), CancellationToken.None));
        await Assert.ThrowsAsync<IOException>(() => UpdateTransfer.CopyAsync(new MemoryStream(data, 0, 9), new MemoryStream(), release, new Inline(_ => { }), CancellationToken.None));
    }

    /// <summary>
    /// Reports synchronously on the caller's thread, unlike Progress&lt;T&gt;, which posts through
    /// a synchronization context and could arrive after the assertion.
    /// </summary>
    sealed class Inline(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }

    [Fact]
    public void StageIsOnlyAnUpdateFolderBesideTheTarget()
    {
        var folder = Temp.Folder();
        var target = Path.Combine(folder, "RF4FishOverlay.exe");
        var stage = Path.Combine(folder, ".rr4-update-" + Guid.NewGuid().ToString("N"));
        // A stage is ".rr4-update-" plus 32 hex digits, directly in the target's folder, and a
        // trailing separator is accepted. Non-hex, short and nested names are not stages.
        Assert.True(UpdateInstall.IsStage(stage, target));
        Assert.True(UpdateInstall.IsStage(stage + Path.DirectorySeparatorChar, target));
        Assert.False(UpdateInstall.IsStage(Path.Combine(folder, ".rr4-update-" + new string('g', 32)), target));
        Assert.False(UpdateInstall.IsStage(Path.Combine(folder, ".rr4-update-0123"), target));
        Assert.False(UpdateInstall.IsStage(Path.Combine(folder, "sub", Path.GetFileName(stage)), target));

        var other = Directory.CreateDirectory(Path.Combine(folder, "keep")).FullName;
        Directory.CreateDirectory(stage);
        // DeleteStage leaves a folder that is not a stage and removes a real one.
        UpdateInstall.DeleteStage(other, target);
        UpdateInstall.DeleteStage(stage, target);
        Assert.True(Directory.Exists(other));
        Assert.False(Directory.Exists(stage));
    }

    [Fact]
    public void InstallSwapsTheExeAndPutsTheOldOneBackWhenAStepFails()
    {
        var folder = Temp.Folder();
        var target = Path.Combine(folder, "RF4FishOverlay.exe");
        var stage = Directory.CreateDirectory(Path.Combine(folder, ".rr4-update-" + Guid.NewGuid().ToString("N"))).FullName;
        byte[] fresh = Encoding.UTF8.GetBytes("new build");
        File.WriteAllText(target, "old build");
        File.WriteAllBytes(Path.Combine(stage, "new.exe"), fresh);
        var release = new UpdateRelease("1.0.1", fresh.Length, Sha256(fresh));

        // When the first callback throws, the exception propagates and the target still holds the
        // old build.
        Assert.Throws<InvalidDataException>(() => UpdateInstall.ReplaceAndLaunch(stage, target, release, _ => throw new InvalidDataException(), _ => { }));
        Assert.Equal("old build", File.ReadAllText(target));

        var launched = "";
        UpdateInstall.ReplaceAndLaunch(stage, target, release, _ => { }, exe => launched = exe);
        // On success the launch callback gets the target path, the target holds the new build, and
        // the old one is kept as previous.exe in the stage.
        Assert.Equal((target, "new build", "old build"), (launched, File.ReadAllText(target), File.ReadAllText(Path.Combine(stage, "previous.exe"))));
    }
}
