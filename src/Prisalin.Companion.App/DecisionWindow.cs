/*
 * Builds a fixed-width confirmation window that shows a title, a wrapped message and a
 * right-aligned Cancel and confirm button pair, and each button closes the window with false or
 * true as its result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Prisalin.Companion.App;

internal sealed class DecisionWindow : Window
{
    public DecisionWindow(string title, string message, string confirmLabel)
    {
        Title = title;
        Width = 470;
        // The width stays at 470 while the height follows the content, so a long message wraps and
        // makes the window taller.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var cancel = new Button { Content = "Cancel" };
        cancel.Classes.Add("secondary");
        var confirm = new Button { Content = confirmLabel };
        confirm.Classes.Add("primary");
        // Calling Close with a value hands that value back as the result of a ShowDialog call
        // awaiting this window.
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
