// Stand-in for the Windows media session API (Windows.Media.Control, Windows.Storage.Streams and
// the AsTask extension), with only the members SpotifyWindowsMediaProvider calls. The sessions are
// read from the JSON file that PRISALIN_MEDIA_SESSIONS_FILE names: an array of objects with
// app_id, title, artist, album, status (playing, paused, stopped, closed), position_ms,
// duration_ms, rate and thumbnail (an image path, relative to the file's folder). When the file
// changes, the events fire as Windows would raise them. Linked as source into the Song Overlay.
using System.Text.Json;
using System.Text.Json.Serialization;
using Windows.Storage.Streams;

namespace System
{
    internal static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// Unlike the WinRT AsTask, which cancels the operation itself, cancelling the token here
        /// only stops the wait, and the wrapped task keeps running.
        /// </summary>
        public static Task<T> AsTask<T>(this Task<T> operation, CancellationToken cancellationToken) => operation.WaitAsync(cancellationToken);
    }
}

namespace Windows.Media.Control
{
    internal delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    internal enum GlobalSystemMediaTransportControlsSessionPlaybackStatus
    {
        Closed,
        Opened,
        Changing,
        Stopped,
        Playing,
        Paused,
    }

    internal sealed class MediaPropertiesChangedEventArgs;
    internal sealed class PlaybackInfoChangedEventArgs;
    internal sealed class TimelinePropertiesChangedEventArgs;

    internal sealed record GlobalSystemMediaTransportControlsSessionPlaybackInfo(GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus, double? PlaybackRate);
    internal sealed record GlobalSystemMediaTransportControlsSessionTimelineProperties(TimeSpan EndTime, TimeSpan Position, DateTimeOffset LastUpdatedTime);
    internal sealed record GlobalSystemMediaTransportControlsSessionMediaProperties(string Title, string Artist, string AlbumTitle, IRandomAccessStreamReference? Thumbnail);

    /// <summary>One entry of the sessions file.</summary>
    internal sealed record MediaSessionRecord(
        [property: JsonPropertyName("app_id")] string AppId,
        [property: JsonPropertyName("title")] string? Title,
        [property: JsonPropertyName("artist")] string? Artist,
        [property: JsonPropertyName("album")] string? Album,
        [property: JsonPropertyName("status")] string? Status,
        [property: JsonPropertyName("position_ms")] long PositionMs,
        [property: JsonPropertyName("duration_ms")] long DurationMs,
        [property: JsonPropertyName("rate")] double? Rate,
        [property: JsonPropertyName("thumbnail")] string? Thumbnail);

    internal sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        private static readonly Lazy<GlobalSystemMediaTransportControlsSessionManager> Shared = new(() => new(Environment.GetEnvironmentVariable("PRISALIN_MEDIA_SESSIONS_FILE")));
        private readonly object _gate = new();
        private readonly string? _path;
        private readonly FileSystemWatcher? _watcher;
        private List<GlobalSystemMediaTransportControlsSession> _sessions = [];

        private GlobalSystemMediaTransportControlsSessionManager(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            _path = Path.GetFullPath(path);
            Reload();
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(_path)!, Path.GetFileName(_path));
            _watcher.Changed += (_, _) => Reload();
            _watcher.Created += (_, _) => Reload();
            _watcher.Deleted += (_, _) => Reload();
            _watcher.Renamed += (_, _) => Reload();
            _watcher.EnableRaisingEvents = true;
        }

        public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() => Task.FromResult(Shared.Value);

        public event TypedEventHandler<GlobalSystemMediaTransportControlsSessionManager, object>? CurrentSessionChanged;
        public event TypedEventHandler<GlobalSystemMediaTransportControlsSessionManager, object>? SessionsChanged;

        public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions()
        {
            lock (_gate) return _sessions.ToArray();
        }

        private void Reload()
        {
            MediaSessionRecord[] records;
            try
            {
                records = File.Exists(_path) ? JsonSerializer.Deserialize<MediaSessionRecord[]>(File.ReadAllBytes(_path)) ?? [] : [];
            }
            catch (Exception exception) when (exception is IOException or JsonException)
            {
                // A file caught halfway through a write is read again on its next change.
                return;
            }
            var changed = new List<Action>();
            bool listChanged, currentChanged;
            lock (_gate)
            {
                var previous = _sessions;
                _sessions = records.Select(record =>
                {
                    var session = previous.FirstOrDefault(item => item.SourceAppUserModelId == record.AppId);
                    if (session is null) return new GlobalSystemMediaTransportControlsSession(record, Path.GetDirectoryName(_path)!);
                    changed.AddRange(session.Apply(record));
                    return session;
                }).ToList();
                listChanged = !previous.SequenceEqual(_sessions);
                // The first entry counts as the current session here, whereas Windows chooses the
                // current session itself.
                currentChanged = !ReferenceEquals(previous.FirstOrDefault(), _sessions.FirstOrDefault());
            }
            foreach (var raise in changed) raise();
            if (listChanged) SessionsChanged?.Invoke(this, new object());
            if (currentChanged) CurrentSessionChanged?.Invoke(this, new object());
        }
    }

    internal sealed class GlobalSystemMediaTransportControlsSession
    {
        private readonly string _folder;
        private MediaSessionRecord _record;
        private DateTimeOffset _updatedAt = DateTimeOffset.UtcNow;

        internal GlobalSystemMediaTransportControlsSession(MediaSessionRecord record, string folder)
        {
            _record = record;
            _folder = folder;
        }

        public string SourceAppUserModelId => _record.AppId;
        public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, MediaPropertiesChangedEventArgs>? MediaPropertiesChanged;
        public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, PlaybackInfoChangedEventArgs>? PlaybackInfoChanged;
        public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, TimelinePropertiesChangedEventArgs>? TimelinePropertiesChanged;

        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() => new(
            Enum.TryParse<GlobalSystemMediaTransportControlsSessionPlaybackStatus>(_record.Status, true, out var status) ? status : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Opened,
            _record.Rate);

        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties() =>
            new(TimeSpan.FromMilliseconds(_record.DurationMs), TimeSpan.FromMilliseconds(_record.PositionMs), _updatedAt);

        public Task<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync() => Task.FromResult(
            new GlobalSystemMediaTransportControlsSessionMediaProperties(
                _record.Title ?? "",
                _record.Artist ?? "",
                _record.Album ?? "",
                string.IsNullOrWhiteSpace(_record.Thumbnail) ? null : new FileStreamReference(Path.Combine(_folder, _record.Thumbnail))));

        /// <summary>Takes the new entry and returns the events it calls for, raised after the lock.</summary>
        internal IEnumerable<Action> Apply(MediaSessionRecord record)
        {
            var previous = _record;
            _record = record;
            if (previous.PositionMs != record.PositionMs || previous.DurationMs != record.DurationMs) _updatedAt = DateTimeOffset.UtcNow;
            if (previous.Title != record.Title || previous.Artist != record.Artist || previous.Album != record.Album || previous.Thumbnail != record.Thumbnail)
                yield return () => MediaPropertiesChanged?.Invoke(this, new MediaPropertiesChangedEventArgs());
            if (previous.Status != record.Status || previous.Rate != record.Rate)
                yield return () => PlaybackInfoChanged?.Invoke(this, new PlaybackInfoChangedEventArgs());
            if (previous.PositionMs != record.PositionMs || previous.DurationMs != record.DurationMs)
                yield return () => TimelinePropertiesChanged?.Invoke(this, new TimelinePropertiesChangedEventArgs());
        }
    }
}

namespace Windows.Storage.Streams
{
    internal interface IRandomAccessStreamReference
    {
        Task<IRandomAccessStreamWithContentType> OpenReadAsync();
    }

    internal interface IInputStream : IDisposable
    {
        Stream Stream { get; }
    }

    internal interface IRandomAccessStreamWithContentType : IDisposable
    {
        ulong Size { get; }
        string ContentType { get; }
        IInputStream GetInputStreamAt(ulong position);
    }

    internal sealed class FileStreamReference(string path) : IRandomAccessStreamReference
    {
        public async Task<IRandomAccessStreamWithContentType> OpenReadAsync()
        {
            var contentType = Path.GetExtension(path).ToLowerInvariant() switch { ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", _ => "" };
            return new ByteStream(await File.ReadAllBytesAsync(path), contentType);
        }

        private sealed class ByteStream(byte[] bytes, string contentType) : IRandomAccessStreamWithContentType
        {
            public ulong Size => (ulong)bytes.Length;
            public string ContentType => contentType;
            public IInputStream GetInputStreamAt(ulong position) => new InputStream(new MemoryStream(bytes, (int)position, bytes.Length - (int)position));
            /// <summary>
            /// Disposing does nothing here, unlike the WinRT stream, which is closed by Dispose.
            /// </summary>
            public void Dispose() { }
        }

        private sealed class InputStream(Stream stream) : IInputStream
        {
            public Stream Stream => stream;
            public void Dispose() => stream.Dispose();
        }
    }

    internal sealed class DataReader(IInputStream input) : IDisposable
    {
        private byte[] _loaded = [];

        public async Task<uint> LoadAsync(uint count)
        {
            // Each load replaces the bytes loaded before, whereas the WinRT DataReader adds them
            // to its unconsumed buffer.
            _loaded = new byte[count];
            var read = await input.Stream.ReadAtLeastAsync(_loaded, (int)count, throwOnEndOfStream: false);
            Array.Resize(ref _loaded, read);
            return (uint)read;
        }

        /// <summary>
        /// Each call copies from the start of the last load and consumes nothing, so a second call
        /// returns the same bytes, unlike the WinRT DataReader, which advances past what it reads.
        /// </summary>
        public void ReadBytes(byte[] buffer) => _loaded.AsSpan(0, buffer.Length).CopyTo(buffer);

        public void Dispose() => input.Dispose();
    }
}
