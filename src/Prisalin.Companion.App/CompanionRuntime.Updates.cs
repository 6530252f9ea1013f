/*
 * Checks the paired Prisalin for a newer companion and later downloads and starts it.
 * CheckForUpdatesAsync sends the version and file hashes through the plugin transport, keeps the
 * answer in _update only when an update is offered, and mirrors the outcome in the state.
 * ApplyUpdateAsync needs that kept answer, so it works only after a check that found an update. It
 * verifies the download before launching it and then raises UpdateRestartRequested.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace Prisalin.Companion.App;

/// <summary>Update check against the paired Prisalin, and applying a verified download.</summary>
public sealed partial class CompanionRuntime
{
    private LegacyCompanionUpdate? _update;

    public async Task CheckForUpdatesAsync()
    {
        // UpdateCheckRunning stays set until the finally block clears it, whether the check
        // succeeds or throws.
        UpdateState(state => state with { UpdateCheckRunning = true, UpdateDetail = "Checking for updates…" });
        try
        {
            // The running build and each component are identified by their SHA-256, so Prisalin can tell a changed build of the same version.
            var components = Directory.GetFiles(AppContext.BaseDirectory, "Prisalin.Companion.*.dll").Order()
                .ToDictionary(path => Path.GetFileName(path), path => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))));
            // The component files are sorted before hashing, so the map is built in the same order
            // on each run.
            var check = new CompanionUpdateCheck(CompanionVersion, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(typeof(CompanionRuntime).Assembly.Location))), components, true);
            var response = await CreatePluginTransport("prisalin_transcription").PostJsonAsync("companion/update", check, _lifetime.Token);
            // A non-success status, a null body and an answer with Ok false all end in the
            // exception below.
            var update = response.IsSuccessStatusCode ? JsonSerializer.Deserialize<LegacyCompanionUpdate>(response.Body) : null;
            if (update is not { Ok: true }) throw new InvalidOperationException($"Prisalin could not check for updates: {response.Body}");
            // Only an offered update is kept, so a later check that finds none makes
            // ApplyUpdateAsync refuse.
            _update = update.UpdateAvailable ? update : null;
            Log("update_checked", update.UpdateAvailable ? $"Update {update.Version} is available." : "The companion is up to date.");
            UpdateState(state => state with { UpdateAvailable = update.UpdateAvailable, AvailableVersion = update.UpdateAvailable ? update.Version : null, UpdateDetail = update.UpdateAvailable ? update.ReleaseNotes : $"Prisalin Companion {CompanionVersion} is up to date." });
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or JsonException)
        {
            // Only these three failure kinds get a message in the state, and all of them are still
            // rethrown.
            UpdateState(state => state with { UpdateDetail = $"The update check failed: {exception.Message}" });
            throw;
        }
        finally
        {
            UpdateState(state => state with { UpdateCheckRunning = false });
        }
    }

    /// <summary>
    /// Downloads the artifact into UpdatesDirectory and starts it only when its size and SHA-256
    /// match; the caller has already asked whether quitting is fine.
    /// </summary>
    public async Task ApplyUpdateAsync()
    {
        if (_update?.Artifact is not { } artifact) throw new InvalidOperationException("No update is available.");
        Directory.CreateDirectory(_paths.UpdatesDirectory);
        // The name is the last segment of the URL path without its query, so
        // ".../dl/setup.exe?sig=1" is saved as "setup.exe".
        var target = Path.Combine(_paths.UpdatesDirectory, Path.GetFileName(new Uri(artifact.Url).LocalPath));
        // A file under the final name exists only after the download passed the checks below.
        var partial = target + ".partial";
        try
        {
            await using (var file = File.Create(partial))
            await using (var download = await Http.GetStreamAsync(artifact.Url, _lifetime.Token))
            {
                await download.CopyToAsync(file, _lifetime.Token);
            }
            // The using block has closed both streams, so these bytes are the whole written file.
            // Size is checked before the hash, and the hash comparison ignores letter case.
            var bytes = await File.ReadAllBytesAsync(partial);
            if (bytes.Length != artifact.Size || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(artifact.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"The downloaded update {_update.Version} does not match its published size and SHA-256; it was discarded.");
            }
            File.Move(partial, target, overwrite: true);
        }
        catch (Exception exception)
        {
            // Any failure, including a cancelled download or a mismatch, removes the partial file,
            // reports the message and rethrows.
            File.Delete(partial);
            Log("update_failed", exception.Message);
            UpdateState(state => state with { UpdateDetail = exception.Message });
            throw;
        }
        // Outside Windows the owner's execute bit is added so the file can be started directly.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(target, File.GetUnixFileMode(target) | UnixFileMode.UserExecute);
        Log("update_started", $"Starting the installer for {_update.Version}.");
        // Shell execution is used only on Windows. The process handle is released at once and not
        // waited on.
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = OperatingSystem.IsWindows() })?.Dispose();
        UpdateRestartRequested?.Invoke();
    }
}
