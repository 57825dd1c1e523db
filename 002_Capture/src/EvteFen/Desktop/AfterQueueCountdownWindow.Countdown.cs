using Avalonia.Threading;
using EvteFen.Desktop.Models;

namespace EvteFen.Desktop;

public partial class AfterQueueCountdownWindow
{
    /// <param name="action">What runs when the countdown ends or Now is chosen.</param>
    /// <param name="darkTheme">Whether the window takes the dark theme.</param>
    public AfterQueueCountdownWindow(AfterQueueAction action, bool darkTheme)
    {
        _action = action;
        // Subscribed before InitializeComponent, so the deadline is set before Window_Opened's first tick.
        Opened += (_, _) => _deadline = DateTime.UtcNow + Countdown;
        InitializeComponent();
        ApplyThemeResources(darkTheme);
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _timer.Tick += Timer_Tick;
    }

    /// <summary>Shows the seconds left, and closes with true when they have run out.</summary>
    private void Tick()
    {
        var left = _deadline - DateTime.UtcNow;
        if (left <= TimeSpan.Zero)
        {
            _timer.Stop();
            Close(true);
            return;
        }

        var verb = _action switch
        {
            AfterQueueAction.Shutdown => "shut down",
            AfterQueueAction.Hibernate => "hibernate",
            _ => "sleep",
        };
        CountdownTextBlock.Text = $"The queue is done. The computer will {verb} in {(int)Math.Ceiling(left.TotalSeconds)} seconds.";
    }
}
