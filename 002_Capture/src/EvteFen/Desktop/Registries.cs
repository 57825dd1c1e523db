using App.Runtime;
using Avalonia.Controls;
using EvteFen.Core.Abstractions;
using EvteFen.Desktop.Streaming;

namespace EvteFen.Desktop;

/// <summary>The program's open top-level windows.</summary>
public static class WindowRegistry
{
    private static readonly List<Window> OpenWindows = [];

    public static IReadOnlyList<Window> Windows => OpenWindows.ToArray();

    public static void Initialize() => OpenWindows.Clear();

    /// <summary>Keeps the window until it closes.</summary>
    public static void Register(Window window)
    {
        OpenWindows.Add(window);
        window.Closed += (_, _) => OpenWindows.Remove(window);
    }
}

/// <summary>The service implementations that the program's parts look up by their interface.</summary>
public static class ServiceRegistry
{
    private static readonly Dictionary<Type, object> Services = [];

    public static void Register()
    {
        Services[typeof(IExternalToolLocator)] = new ExternalToolLocator();
    }

    public static T Get<T>() where T : class => (T)Services[typeof(T)];
}

/// <summary>What must happen before the program ends.</summary>
public static class SessionCleanup
{
    /// <summary>Stops clip intake from calling a window that is going away.</summary>
    public static void NotifyShutdownRequested()
    {
        ClipIntake.ShowProvider = null;
    }
}
