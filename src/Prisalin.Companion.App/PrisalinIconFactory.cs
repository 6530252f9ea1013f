using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Prisalin.Companion.App;

/// <summary>
/// Draws the tray icon for each health in code, so the app ships no image files and the colours
/// stay those of App.axaml's palette.
/// </summary>
public static class PrisalinIconFactory
{
    // Large enough for high-DPI trays, which scale it down; small trays still read the colour.
    private const int Size = 64;

    public static WindowIcon Create(TrayHealth health)
    {
        using var bitmap = new RenderTargetBitmap(new PixelSize(Size, Size), new Vector(96, 96));
        using (var context = bitmap.CreateDrawingContext())
        {
            var center = new Point(Size / 2.0, Size / 2.0);
            context.DrawEllipse(new SolidColorBrush(ColorFor(health)), null, center, Size / 2.0 - 2, Size / 2.0 - 2);
            DrawMark(context, health);
        }

        // WindowIcon reads the image from the stream. The stream is not disposed because
        // WindowIcon does not promise to have copied it, and a MemoryStream holds only managed
        // memory.
        var stream = new MemoryStream();
        bitmap.Save(stream);
        stream.Position = 0;
        return new WindowIcon(stream);
    }

    private static Color ColorFor(TrayHealth health) => health switch
    {
        TrayHealth.Operating => Color.Parse("#23845B"),
        TrayHealth.Ready => Color.Parse("#176B75"),
        TrayHealth.Degraded => Color.Parse("#A96612"),
        TrayHealth.Failed => Color.Parse("#BD4D4D"),
        _ => throw new ArgumentOutOfRangeException(nameof(health), health, null)
    };

    /// <summary>
    /// Each health also gets its own white mark, so the states can be told apart without relying
    /// on colour alone (colour-blind users, monochrome tray themes).
    /// </summary>
    private static void DrawMark(DrawingContext context, TrayHealth health)
    {
        var pen = new Pen(Brushes.White, 6, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        switch (health)
        {
            case TrayHealth.Operating:
                // Three level bars: transcription is active.
                context.DrawLine(pen, new Point(21, 36), new Point(21, 28));
                context.DrawLine(pen, new Point(32, 42), new Point(32, 22));
                context.DrawLine(pen, new Point(43, 38), new Point(43, 26));
                break;
            case TrayHealth.Ready:
                // A check mark: ready.
                var check = new StreamGeometry();
                using (var geometry = check.Open())
                {
                    geometry.BeginFigure(new Point(20, 33), false);
                    geometry.LineTo(new Point(28, 41));
                    geometry.LineTo(new Point(44, 24));
                    geometry.EndFigure(false);
                }
                context.DrawGeometry(null, pen, check);
                break;
            case TrayHealth.Degraded:
                // A bar: setup incomplete, offline or only partly ready.
                context.DrawLine(pen, new Point(20, 32), new Point(44, 32));
                break;
            case TrayHealth.Failed:
                // An exclamation mark: needs attention.
                context.DrawLine(pen, new Point(32, 18), new Point(32, 35));
                context.DrawEllipse(Brushes.White, null, new Point(32, 45), 3.5, 3.5);
                break;
        }
    }
}
