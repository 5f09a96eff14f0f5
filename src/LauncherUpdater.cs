/*
 * Checks a remote endpoint for a signed release, downloads a newer build into a stage folder
 * beside the running executable, and hands installation to a copy of that executable started with
 * --apply-update. UpdateForm runs CheckAsync once it is shown, and its Restarting flag tells the
 * caller whether a helper took over. The helper runs Apply, which verifies the staged files again,
 * confirms the parent process, signals a named event so the parent can exit, and then calls
 * UpdateInstall.ReplaceAndLaunch. After the restart, CleanupCompleted removes stage folders whose
 * done marker names the current executable.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace RF4FishOverlay;

/// <summary>
/// Dialog that runs a single update check when shown and will not close while the check is running;
/// close attempts become cancellation requests instead.
/// </summary>
sealed class UpdateForm : Form
{
    readonly Label heading = new() { AutoSize = false, Text = "Проверяем обновления…", ForeColor = UiTheme.Text, Font = new("Segoe UI Semibold", 18F) };
    readonly Label detail = new() { AutoSize = false, Text = "ZalleLix · Русская рыбалка 4", ForeColor = UiTheme.Muted, Font = new("Segoe UI", 11F) };
    readonly Panel track = new() { BackColor = UiTheme.Raised };
    readonly Panel fill = new() { BackColor = UiTheme.Accent };
    readonly Button skip = UiTheme.Button("Продолжить без обновления", false);
    readonly CancellationTokenSource cancel = new();
    /// <summary>
    /// Stays false while Run is in progress, so FormClosing cancels the close; every exit path of
    /// Run sets it to true.
    /// </summary>
    bool finished;
    /// <summary>
    /// True only when CheckAsync returned true, meaning a helper signalled readiness and this
    /// process should exit so the helper can replace the executable.
    /// </summary>
    internal bool Restarting;

    internal UpdateForm()
    {
        Text = "Обновление RR4";
        BackColor = UiTheme.Background;
        ForeColor = UiTheme.Text;
        ClientSize = new(620, 290);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        heading.SetBounds(32, 35, 556, 66);
        detail.SetBounds(32, 110, 556, 55);
        track.SetBounds(32, 178, 556, 8);
        fill.SetBounds(0, 0, 0, 8);
        track.Controls.Add(fill);
        skip.SetBounds(32, 212, 300, 44);
        Controls.AddRange(new Control[] { heading, detail, track, skip });
        // Once finished, the button just closes; before that, it requests cancellation and
        // disables itself so repeated clicks add nothing.
        skip.Click += (_, _) => { if (finished) Close(); else { cancel.Cancel(); skip.Enabled = false; } };
        FormClosing += (_, e) => { if (!finished) { e.Cancel = true; cancel.Cancel(); skip.Enabled = false; } };
        // Run starts on the UI thread, so the Progress created there posts its updates back to the
        // UI thread.
        Shown += async (_, _) => await Run();
    }

    async Task Run()
    {
        try
        {
            var progress = new Progress<double>(value =>
            {
                // The value is the fraction of release.Size received; at 0.25 on the 556-pixel
                // track, the fill becomes 139 pixels wide.
                fill.Width = (int)(track.Width * value);
                detail.Text = $"Загружено {value:P0}";
            });
            Restarting = await LauncherUpdater.CheckAsync(text => heading.Text = text, progress, cancel.Token);
            finished = true;
            Close();
        }
        catch (OperationCanceledException)
        {
            // A cancelled check closes the dialog with Restarting still false, so startup
            // continues with the current version.
            finished = true;
            Close();
        }
        catch (Exception)
        {
            // Any other failure keeps the dialog open with an explanation; finished is already
            // true, so the re-enabled button and the close box both simply close it.
            finished = true;
            heading.Text = "Обновление пока недоступно";
            detail.Text = "Текущая версия сохранена. Можно продолжить работу и повторить обновление при следующем запуске.";
            skip.Enabled = true;
            skip.Text = "Продолжить запуск RR4";
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) cancel.Dispose();
        base.Dispose(disposing);
    }
}

static class LauncherUpdater
{
    /// <summary>
    /// Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode; the infinite
    /// timeout leaves time limits to the linked cancellation sources in CheckAsync.
    /// </summary>
    static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = Timeout.InfiniteTimeSpan
    };

    /// <summary>
    /// Drops build metadata after '+', so "1.4.2+abc" becomes "1.4.2" and compares with release
    /// versions.
    /// </summary>
    internal static string CurrentVersion => Application.ProductVersion.Split('+')[0];

    /// <summary>
    /// An empty path asks Core.Send to check only the envelope against the nonce; the second call
    /// passes new.exe so the downloaded file is included in the update_verify request.
    /// </summary>
    internal static string Verify(JsonElement envelope, string nonce, string path = "")
        => Core.Send(new
        {
            cmd = "update_verify",
            envelope,
            nonce,
            path
        }, true).UpdatePayload;

    static void Bundle(string path) => Core.Send(new { cmd = "update_bundle", path }, true);

    /// <summary>
    /// After VerifyFile, the file's own product version, stripped of build metadata, must equal
    /// release.Version exactly.
    /// </summary>
    static void VerifyCandidate(UpdateRelease release, string path)
    {
        release.VerifyFile(path);
        if (FileVersionInfo.GetVersionInfo(path).ProductVersion?.Split('+')[0] != release.Version)
            throw new InvalidDataException("Версия EXE не совпала с подписанным обновлением.");
    }

    /// <summary>
    /// Both parent and helper derive this session-local event name from the stage folder, so they
    /// open the same event.
    /// </summary>
    internal static string ReadyName(string stage) => "Local\\RR4.Update." + Path.GetFileName(stage);

    internal static async Task<bool> CheckAsync(Action<string> status, IProgress<double> progress, CancellationToken cancel)
    {
        var target = Environment.ProcessPath ?? throw new IOException("Нет пути RR4.");
        // 32 random bytes become 64 lowercase hex characters; they go into the query and back into
        // every Verify call with the envelope.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var baseUrl = Environment.GetEnvironmentVariable("RR4_UPDATE_URL") ?? "https://zallelix.ru";
        var infoUri = $"{baseUrl}/update/info?brand=rr4&signed=1&nonce={nonce}";
        using var checkTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The metadata request gets 12 seconds in total, and user cancellation still applies
        // through the link.
        checkTimeout.CancelAfter(TimeSpan.FromSeconds(12));
        using var response = await Http.GetAsync(infoUri, HttpCompletionOption.ResponseHeadersRead, checkTimeout.Token);
        response.EnsureSuccessStatusCode();
        // The buffer limit rejects a body larger than 64 KiB before any parsing takes place.
        await response.Content.LoadIntoBufferAsync(64 * 1024, checkTimeout.Token);
        using var doc = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(checkTimeout.Token));
        // Clone makes the element independent of doc's buffers, so the background lambdas and the
        // handoff serialisation can keep using it.
        var envelope = doc.RootElement.GetProperty("signed_release").Clone();
        var release = await Task.Run(() => UpdateRelease.ParseVerified(Verify(envelope, nonce)), cancel);
        // An equal or older release returns false before any stage folder is created.
        if (!release.NewerThan(CurrentVersion)) return false;

        var stage = Path.Combine(Path.GetDirectoryName(target)!, ".rr4-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        // Becomes true once the helper process exists; from then on the helper owns the stage, so
        // the finally block must not delete it.
        var handedOff = false;
        try
        {
            status("Обновление до версии " + release.Version);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            timeout.CancelAfter(TimeSpan.FromMinutes(10));
            using var download = await Http.GetAsync($"{baseUrl}/update/download?brand=rr4", HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            download.EnsureSuccessStatusCode();
            // When Content-Length is missing, this check is skipped.
            if (download.Content.Headers.ContentLength is { } size && size != release.Size)
                throw new IOException("На сервере уже другая сборка. Повторите запуск.");
            using (var input = await download.Content.ReadAsStreamAsync(timeout.Token))
            using (var output = new FileStream(Path.Combine(stage, "new.exe"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous))
            {
                // Received bytes become a fraction; 5,000,000 bytes of a 20,000,000-byte release
                // reports 0.25.
                var report = new Progress<long>(n => progress.Report((double)n / release.Size));
                await UpdateTransfer.CopyAsync(input, output, release, report, timeout.Token);
                // Flushing to disk before verification and handoff means the helper reads the
                // complete file.
                output.Flush(true);
            }
            status("Проверяем подлинность обновления…");
            await Task.Run(() =>
            {
                VerifyCandidate(release, Path.Combine(stage, "new.exe"));
                Verify(envelope, nonce, Path.Combine(stage, "new.exe"));
            }, cancel);

            using var parent = Process.GetCurrentProcess();
            // The parent id together with its start time lets the helper tell this process apart
            // from a later one that reuses the same id.
            var handoff = JsonSerializer.Serialize(new
            {
                nonce,
                envelope,
                target,
                parentId = parent.Id,
                parentStarted = parent.StartTime.ToUniversalTime().Ticks
            });
            await File.WriteAllTextAsync(Path.Combine(stage, "release.json"), handoff, cancel);
            // The running executable is copied to become the helper; overwrite is false, so an
            // existing updater.exe makes the copy fail.
            await Task.Run(() => File.Copy(target, Path.Combine(stage, "updater.exe"), false), cancel);
            // This is the last cancellation point; after the helper starts, the user can no longer
            // abort.
            cancel.ThrowIfCancellationRequested();

            status("Перезапускаем RR4. Ключ и настройки сохранятся.");
            // The event is created before the helper starts, so EventWaitHandle.OpenExisting in
            // Apply can find it.
            using (var ready = new EventWaitHandle(false, EventResetMode.ManualReset, ReadyName(stage)))
            {
                var helperStart = new ProcessStartInfo(Path.Combine(stage, "updater.exe"))
                {
                    UseShellExecute = true,
                    WorkingDirectory = stage,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                helperStart.ArgumentList.Add("--apply-update");
                using var helper = Process.Start(helperStart) ?? throw new IOException("Не запустилось обновление.");
                handedOff = true;
                // Polls up to 240 times at 250 ms each, about 60 seconds, and gives up early if
                // the helper exits.
                if (!await Task.Run(() =>
                {
                    for (var i = 0; i < 240; i++)
                    {
                        if (ready.WaitOne(250)) return true;
                        if (helper.HasExited) return false;
                    }
                    return false;
                }))
                    throw new IOException("Обновление не запустилось. Текущая версия сохранена.");
            }
            return true;
        }
        finally
        {
            if (!handedOff) UpdateInstall.DeleteStage(stage, target);
        }
    }

    internal static int Apply(Action<string>? showError = null)
    {
        // The helper runs as updater.exe inside the stage, so its own folder is the stage.
        var stage = Path.GetDirectoryName(Environment.ProcessPath)!;
        var target = "";
        var replaced = false;
        try
        {
            // A release.json larger than 64 KiB is rejected before it is read.
            if (new FileInfo(Path.Combine(stage, "release.json")).Length > 64 * 1024) throw new InvalidDataException();
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(stage, "release.json")));
            var root = doc.RootElement;
            target = Path.GetFullPath(root.GetProperty("target").GetString()!);
            if (!UpdateInstall.IsStage(stage, target) || Path.GetFileName(Environment.ProcessPath!) != "updater.exe")
                throw new InvalidDataException("Некорректная папка обновления.");
            // The same envelope and nonce from the handoff are verified again, this time with
            // new.exe included.
            var release = UpdateRelease.ParseVerified(Verify(root.GetProperty("envelope"), root.GetProperty("nonce").GetString()!, Path.Combine(stage, "new.exe")));
            if (!release.NewerThan(CurrentVersion)) throw new InvalidDataException("Старая версия обновления.");
            VerifyCandidate(release, Path.Combine(stage, "new.exe"));
            Bundle(target);
            // updater.exe was copied from the target, so differing hashes mean the target changed
            // after the copy was made.
            using (var activeHash = File.OpenRead(target))
            using (var stagedHash = File.OpenRead(Environment.ProcessPath!))
                if (!SHA256.HashData(activeHash).SequenceEqual(SHA256.HashData(stagedHash)))
                    throw new InvalidDataException("Исходный RR4 уже изменён.");

            // The process must still have the recorded start time and run from the target path,
            // which rules out a different process that reuses the id.
            using var parent = Process.GetProcessById(root.GetProperty("parentId").GetInt32());
            if (parent.StartTime.ToUniversalTime().Ticks != root.GetProperty("parentStarted").GetInt64() ||
                !string.Equals(parent.MainModule?.FileName, target, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Запуск обновления не подтверждён.");
            using var ready = EventWaitHandle.OpenExisting(ReadyName(stage));
            // Setting the event ends the parent's polling loop with success, after which the
            // parent exits.
            ready.Set();
            // Replacement waits up to 90 seconds for the parent to exit.
            if (!parent.WaitForExit(90_000)) throw new IOException("Закройте RR4 перед обновлением.");
            UpdateInstall.ReplaceAndLaunch(stage, target, release, Bundle, exe =>
            {
                var start = new ProcessStartInfo(exe)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(exe)!
                };
                start.ArgumentList.Add("--after-update");
                // The done marker is written before the new version launches and holds the target
                // path, which CleanupCompleted checks.
                File.WriteAllText(Path.Combine(stage, "done"), target);
                using var _ = Process.Start(start) ?? throw new IOException("Не удалось запустить новую версию.");
            });
            // Set only after ReplaceAndLaunch returns without throwing.
            replaced = true;
            return 0;
        }
        catch (Exception error)
        {
            // Removing the marker keeps CleanupCompleted from deleting a stage after a failed
            // attempt.
            try { File.Delete(Path.Combine(stage, "done")); } catch { }
            var message = "Обновление не завершено. Ваш ключ и настройки сохранены.\n\n" + error.Message + "\n\nЗапустите RR4 ещё раз или скачайте новую версию с zallelix.ru.";
            if (showError is not null)
                showError(message);
            else
                MessageBox.Show(message, "Обновление RR4", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // The exit code is 1 after the message has been shown; success returns 0.
            return 1;
        }
        finally
        {
            // Only delete after an actual swap.
            if (replaced) try { File.Delete(Path.Combine(stage, "previous.exe")); } catch { }
        }
    }

    /// <summary>
    /// Runs in the background without being awaited, so startup continues while old stages are
    /// removed.
    /// </summary>
    internal static void CleanupCompleted()
    {
        var target = Environment.ProcessPath!;
        _ = Task.Run(async () =>
        {
            try
            {
                foreach (var stage in Directory.EnumerateDirectories(Path.GetDirectoryName(target)!, ".rr4-update-*"))
                {
                    if (!UpdateInstall.IsStage(stage, target)) continue;
                    var marker = Path.Combine(stage, "done");
                    // The marker must exist, be at most 4096 bytes, and contain exactly this
                    // executable's path.
                    if (!File.Exists(marker) || new FileInfo(marker).Length > 4096 ||
                        File.ReadAllText(marker) != target) continue;
                    // Up to 15 attempts one second apart give the helper time to exit; the loop
                    // stops as soon as the folder is gone.
                    for (var i = 0; i < 15 && Directory.Exists(stage); i++)
                    {
                        await Task.Delay(1000);
                        UpdateInstall.DeleteStage(stage, target);
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        });
    }
}
