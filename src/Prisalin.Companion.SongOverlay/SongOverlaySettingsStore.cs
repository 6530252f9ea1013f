/*
 * Reads and writes the overlay settings as a JSON file and keeps the last loaded or saved object
 * in Current. Save and SaveAsync share a one-slot semaphore, so only one write runs at a time.
 * Each write goes to a temporary file first and is then moved over the target. LoadAsync does not
 * take the semaphore.
 */
using System.Text.Json;

namespace Prisalin.Companion.SongOverlay;

internal sealed class SongOverlaySettingsStore
{
    private readonly string _path;
    private readonly SemaphoreSlim _gate;

    public SongOverlaySettingsStore(string path)
    {
        _path = path;
        _gate = new SemaphoreSlim(1, 1);
        Current = new SongOverlaySettings();
    }

    public SongOverlaySettings Current { get; private set; }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // If the file is missing, Current keeps its previous value, which is the defaults after
        // construction.
        if (!File.Exists(_path)) return;
        try
        {
            var raw = await File.ReadAllBytesAsync(_path, cancellationToken);
            // A file holding the JSON literal null also gives defaults.
            Current = JsonSerializer.Deserialize<SongOverlaySettings>(raw, SongOverlayJson.Options) ?? new SongOverlaySettings();
        }
        catch (JsonException)
        {
            Current = new SongOverlaySettings();
        }
    }

    public void Save(SongOverlaySettings settings)
    {
        _gate.Wait();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The process id in the name keeps two processes from writing the same temporary file.
            var tempPath = $"{_path}.{Environment.ProcessId}.tmp";
            try
            {
                File.WriteAllBytes(tempPath, JsonSerializer.SerializeToUtf8Bytes(settings, SongOverlayJson.Options));
                // The target is replaced in one move, so readers never see a half-written file.
                File.Move(tempPath, _path, overwrite: true);
            }
            finally
            {
                // After a successful move the temporary file is already gone, so this only removes
                // one left behind by a failed write.
                File.Delete(tempPath);
            }

            // Current changes only after the file was written.
            Current = settings;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(SongOverlaySettings settings, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tempPath = $"{_path}.{Environment.ProcessId}.tmp";
            try
            {
                await File.WriteAllBytesAsync(tempPath, JsonSerializer.SerializeToUtf8Bytes(settings, SongOverlayJson.Options), cancellationToken);
                File.Move(tempPath, _path, overwrite: true);
            }
            finally
            {
                File.Delete(tempPath);
            }

            Current = settings;
        }
        finally
        {
            _gate.Release();
        }
    }
}
