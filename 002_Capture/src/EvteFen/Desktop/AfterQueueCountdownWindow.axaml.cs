/*
 * Shows a countdown window whose dialog result is true when the user picks the immediate button
 * and false when they cancel. A dispatcher timer drives Tick from the moment the window opens
 * until it closes, with the fixed 60-second Countdown and the _deadline field as the shared timing
 * state. The title bar can be dragged to move the window.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using EvteFen.Desktop.Localization;
using EvteFen.Desktop.Models;
using Avalonia.Threading;

namespace EvteFen.Desktop;

/// <summary>
/// キュー完了後のスリープ/シャットダウン/休止を確定する60秒のカウントダウン。
/// </summary>
public partial class AfterQueueCountdownWindow : Window
{
    private readonly AfterQueueAction _action;
    /// <summary>
    /// Same fixed length for every instance, because it is static.
    /// </summary>
    private static readonly TimeSpan Countdown = TimeSpan.FromSeconds(60);
    private readonly DispatcherTimer _timer;
    private DateTime _deadline;

    /// <summary>
    /// Chains to the two-argument constructor with the Sleep action and true.
    /// </summary>
    public AfterQueueCountdownWindow() : this(AfterQueueAction.Sleep, true)
    {
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        Tick();
    }

    private void Window_Opened(object? sender, EventArgs e)
    {
        // Ticks once before starting the timer, so the first value is set as soon as the window
        // opens rather than after one timer interval.
        Tick();
        _timer.Start();
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        // Stopping here means no further ticks reach a closed window.
        _timer.Stop();
    }

    [SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static",
        Justification = "Required by AXAML implicit event handler binding.")]
    private void Now_Click(object? _, Avalonia.Interactivity.RoutedEventArgs __)
    {
        Close(true);
    }

    [SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static",
        Justification = "Required by AXAML implicit event handler binding.")]
    private void Cancel_Click(object? _, Avalonia.Interactivity.RoutedEventArgs __)
    {
        Close(false);
    }

    /// <summary>
    /// ダーク/ライトのテーマバリアントを切り替える。
    /// </summary>
    private void ApplyThemeResources(bool dark)
    {
        RequestedThemeVariant = dark
            ? Avalonia.Styling.ThemeVariant.Dark
            : Avalonia.Styling.ThemeVariant.Light;
    }

    private void TitleBar_PointerPressed(object? _, Avalonia.Input.PointerPressedEventArgs e)
    {
        // A press on a button, or on anything inside one, must not start a drag, so the button
        // still gets its click. Passing true lets the source itself count as the button.
        if (e.Source is Control source
            && source.FindAncestorOfType<Button>(true) is not null)
        {
            return;
        }

        // Only the left button starts a window move.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }
}
