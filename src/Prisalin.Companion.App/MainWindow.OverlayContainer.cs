using Avalonia.Controls;

namespace Prisalin.Companion.App;

public partial class MainWindow : Window
{
    private void OnPrisalinOverlayContainerSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_renderingPrisalinOverlay) return;
        SaveEditingContainerDraft();
        _editingOverlayContainer = SelectedPrisalinOverlayContainer();
        RenderPrisalinOverlayContainer();
    }

    private void SaveEditingContainerDraft()
    {
        // Saves the draft under the old container before the caller switches the key, so the
        // edits stay with the container they were made for.
        if (_prisalinOverlayDraft is not null) CapturePrisalinOverlayContainer(OverlayContainer(_editingOverlayContainer, _prisalinOverlayDraft));
    }

    // A selection that has no tag, or isn't a ComboBoxItem, falls back to "unified".
    private string SelectedPrisalinOverlayContainer() => PrisalinOverlayContainerPicker.SelectedItem is ComboBoxItem item ? item.Tag?.ToString() ?? "unified" : "unified";
}
