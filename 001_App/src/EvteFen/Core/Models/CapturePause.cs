namespace EvteFen.Core.Models;

/// <summary>
/// One download's ask-time pause state, shared between the queue that owns the download and the
/// capture working on it across retry attempts.
///
/// <para>
/// The pause question is asked only upon cancelling the first time, and every retry attempt that
/// follows runs off that same answer - so the intermediate folders and the resume flag live here,
/// on the request itself, rather than being looked up per download: a download's progress key is
/// its URL, which pause deliberately leaves on the list, so two pauses of the same URL (and retries
/// spanning a pause) could otherwise never be told apart.
/// </para>
///
/// <para>
/// <see cref="CanResume"/> starts false and should only turn true once the capture has proven that
/// byte-for-byte continuation would actually deliver the full media. <see cref="Changed"/> is
/// raised on that transition so a queue holding the download's UI can expose or hide the Resume
/// action without polling.
/// </para>
/// </summary>
public sealed class CapturePause
{
    // Written by the UI thread and read by the capture worker thread, so the backing fields are volatile.
    private volatile bool _requested;
    private volatile bool _canResume;
    private volatile string? _ytDlpFolder;
    private volatile string? _directFolder;

    public bool Requested
    {
        get => _requested;
        set => _requested = value;
    }

    public bool CanResume
    {
        get => _canResume;
        set
        {
            // Compare before writing so Changed fires only on a real transition; assigning the
            // same value twice raises nothing.
            if (_canResume != value)
            {
                _canResume = value;
                // Copy of the delegate is read once here; handlers run synchronously on the
                // setter's thread, so a slow handler delays the capture worker.
                Changed?.Invoke();
            }
        }
    }

    public string? YtDlpFolder
    {
        get => _ytDlpFolder;
        set => _ytDlpFolder = value;
    }

    /// <summary>
    /// Kept alongside YtDlpFolder because either route may own intermediate data for the same
    /// pause.
    /// </summary>
    public string? DirectFolder
    {
        get => _directFolder;
        set => _directFolder = value;
    }

    /// <summary>Invoked whenever <see cref="CanResume"/> changes, on the thread that changed it.</summary>
    public Action? Changed { get; set; }

    /// <summary>Every intermediate folder this pause still needs, either growing right now or waiting for a resume.</summary>
    public IEnumerable<string> KeptFolders => new[] { _ytDlpFolder, _directFolder }
        .Where(folder => !string.IsNullOrEmpty(folder))!;
}
