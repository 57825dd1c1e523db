/*
 * Asks the user to confirm deleting a saved address and shows that address. Delete closes the
 * dialog with true, and Cancel closes it with false. Pressing on the title bar drags the window,
 * except when the press is on a button.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace EvteFen.Desktop;

public partial class ConfirmSavedAddressDeleteWindow : Window
{
    public ConfirmSavedAddressDeleteWindow()
    {
        InitializeComponent();
        EvteFenThemeWindow.ApplyToRoot(this);
    }

    public ConfirmSavedAddressDeleteWindow(string address) : this()
    {
        AddressTextBlock.Text = address;
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }

    private void Delete_Click(object? sender, RoutedEventArgs e)
    {
        Close(true);
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.Source is Control { } source && source.FindAncestorOfType<Button>(true) is not null)
        {
            return;
        }

        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }
}
