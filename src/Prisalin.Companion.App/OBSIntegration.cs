using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Prisalin.Companion.Core;

namespace Prisalin.Companion.App;

public sealed record ObsSource(string Uuid, string Name, bool Active, bool Missing)
{
    /// <summary>
    /// Missing takes precedence over Active, so a missing source never shows as active.
    /// </summary>
    public override string ToString() => Missing ? $"{Name} (missing)" : Active ? $"{Name} (active)" : Name;
}

/// <summary>
/// Modal confirm dialog that closes with true from the confirm button and false from cancel.
/// </summary>
internal sealed class DecisionWindow : Window
{
    public DecisionWindow(string title, string message, string confirmLabel)
    {
        Title = title;
        Width = 470;
        // Width stays fixed at 470 while the height grows to fit wrapped message text.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var cancel = new Button { Content = "Cancel" };
        cancel.Classes.Add("secondary");
        var confirm = new Button { Content = confirmLabel };
        confirm.Classes.Add("primary");
        // Closing through the title bar instead of a button returns no result rather than false.
        cancel.Click += (_, _) => Close(false);
        confirm.Click += (_, _) => Close(true);
        var titleBlock = new TextBlock { Text = title };
        titleBlock.Classes.Add("sectionTitle");
        var messageBlock = new TextBlock { Text = message };
        messageBlock.Classes.Add("muted");
        messageBlock.TextWrapping = TextWrapping.Wrap;
        Content = new StackPanel
        {
            Margin = new Thickness(28),
            Spacing = 18,
            Children =
            {
                titleBlock,
                messageBlock,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 10,
                    Children = { cancel, confirm },
                },
            },
        };
    }
}
