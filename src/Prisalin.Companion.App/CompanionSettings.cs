/*
 * Keeps one in-memory settings record and mirrors it to a JSON file. LoadAsync replaces Current
 * from disk, and SaveAsync writes a new record before replacing Current. Both raise Changed with
 * the new value; a save that throws leaves Current as it was and raises nothing.
 */
using System.Text.Json;
using Prisalin.Companion.Protocol;

namespace Prisalin.Companion.App;

/// <summary>Immutable companion settings, persisted as JSON.</summary>
public sealed record CompanionSettings(
    bool AutoStartWithWindows = false,
    bool StartWithObs = true,
    bool TranscriptionEnabled = true,
    bool AdvancedMode = false,
    string? PrimarySourceUuid = null,
    string? PrimarySourceName = null,
    DateTimeOffset? PathTestPassedAt = null,
    string? PathTestFingerprint = null,
    int LastObsProcessId = 0,
    bool StreamTestObsRestartRequired = false);

/// <summary>Reads and writes settings using an atomic rename and a small in-process lock.</summary>
public sealed class CompanionSettingsStore
{
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public CompanionSettings Current { get; private set; } = new();

    public event Action<CompanionSettings>? Changed;

    public CompanionSettingsStore(string path) => _path = path;

    /// <summary>Loads settings from disk, falling back to defaults when the file is malformed.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // A missing file keeps the defaults and raises no Changed event.
        if (!File.Exists(_path)) return;
        try
        {
            var bytes = await File.ReadAllBytesAsync(_path, cancellationToken);
            // A JSON null literal deserializes to null, so it also falls back to defaults; I/O
            // errors other than malformed JSON propagate to the caller.
            Current = JsonSerializer.Deserialize<CompanionSettings>(bytes, ProtocolV1.JsonOptions) ?? new CompanionSettings();
        }
        catch (JsonException)
        {
            Current = new CompanionSettings();
        }
        Changed?.Invoke(Current);
    }

    /// <summary>Writes the settings through a temporary file and makes them current.</summary>
    public async Task SaveAsync(CompanionSettings settings, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The process id in the name keeps two processes saving the same path from sharing one
            // temporary file.
            var temporary = $"{_path}.{Environment.ProcessId}.tmp";
            try
            {
                await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(settings, ProtocolV1.JsonOptions), cancellationToken);
                File.Move(temporary, _path, overwrite: true);
            }
            finally { File.Delete(temporary); }
            Current = settings;
        }
        finally { _gate.Release(); }
        // Raised after the gate is released, so a handler may call SaveAsync without blocking on
        // the semaphore it would otherwise still hold.
        Changed?.Invoke(settings);
    }
}
