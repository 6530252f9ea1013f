/*
 * Checks the static helpers behind song overlay covers and source detection. These are
 * CreateCoverPayload and ExtractColors on SpotifyWindowsMediaProvider, and MediaSourceCatalog's
 * mapping of a session's app id and title to a source id, with and without an enabled-source set.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Prisalin.Companion.SongOverlay;
using Prisalin.Companion.SongOverlay.Providers;

namespace Prisalin.Companion.Tests;

public sealed class SongOverlayTests
{
    [Fact]
    public void CoverPayload_ShrinksToJpegAndTakesVibrantAndDarkColours()
    {
        // Half pure red and half near-black, so the vibrant colour should come from the left and
        // the background from the right.
        using var image = new Bitmap(1000, 500);
        using (var graphics = Graphics.FromImage(image))
        {
            graphics.FillRectangle(Brushes.Red, 0, 0, 500, 500);
            graphics.FillRectangle(new SolidBrush(Color.FromArgb(20, 20, 20)), 500, 0, 500, 500);
        }
        using var png = new MemoryStream();
        image.Save(png, ImageFormat.Png);

        var cover = SpotifyWindowsMediaProvider.CreateCoverPayload(png.ToArray(), "image/png")!;

        Assert.Equal("image/jpeg", cover.MimeType);
        using var jpeg = new Bitmap(new MemoryStream(Convert.FromBase64String(cover.DataBase64)));
        // The 1000x500 image becomes 512x256: the aspect ratio is kept and the longer side ends at
        // 512.
        Assert.Equal((512, 256), (jpeg.Width, jpeg.Height));
        var vibrant = ColorTranslator.FromHtml(cover.VibrantColor);
        var background = ColorTranslator.FromHtml(cover.BackgroundColor);
        Assert.True(vibrant.R > 230 && vibrant.G < 25 && vibrant.B < 25, cover.VibrantColor);
        Assert.True(background.R < 40 && background.G < 40 && background.B < 40, cover.BackgroundColor);
    }

    [Fact]
    public void CoverPayload_RefusesEmptyOrUndecodableBytes()
    {
        Assert.Null(SpotifyWindowsMediaProvider.CreateCoverPayload([], "image/png"));
        Assert.Null(SpotifyWindowsMediaProvider.CreateCoverPayload([1, 2, 3], "image/png"));
        // Undecodable bytes still yield a fixed fallback colour pair instead of throwing.
        Assert.Equal(("#1f2937", "#111827"), SpotifyWindowsMediaProvider.ExtractColors([1, 2, 3]));
    }

    /// <summary>
    /// An unrecognized browser tab falls back to youtube, but a non-browser app is not matched by
    /// its title alone.
    /// </summary>
    [Theory]
    [InlineData("Spotify.exe", "Song", "spotify")]
    [InlineData("SpotifyMediaPlayer", "Song", "spotify")]
    [InlineData("Microsoft.ZuneMusic_8wekyb3d8bbwe!Microsoft.ZuneMusic", "Song", "wmp")]
    [InlineData("msedge.exe", "Track - SoundCloud", "soundcloud")]
    [InlineData("chrome.exe", "Untagged tab", "youtube")]
    [InlineData("notepad.exe", "youtube", null)]
    public void Detect_MapsSessionsToSources(string appId, string title, string? expected) =>
        Assert.Equal(expected, MediaSourceCatalog.Detect(appId, title, null, null));

    /// <summary>
    /// The comma list becomes the enabled set, with empty entries dropped. The browser's youtube
    /// fallback is swapped for an enabled source (tidal here) or dropped when none is enabled,
    /// while vlc passes unchanged even with an empty set.
    /// </summary>
    [Theory]
    [InlineData("chrome.exe", "youtube", "youtube")]
    [InlineData("chrome.exe", "tidal,qobuz", "tidal")]
    [InlineData("chrome.exe", "", null)]
    [InlineData("vlc.exe", "", "vlc")]
    public void DetectEnabled_ReplacesOnlyADisabledBrowserYouTube(string appId, string enabled, string? expected) =>
        Assert.Equal(expected, MediaSourceCatalog.DetectEnabled(appId, "Untagged tab", null, null, enabled.Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet()));
}
