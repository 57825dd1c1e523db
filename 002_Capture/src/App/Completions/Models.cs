namespace App.Completions;

/// <summary>
/// IsLoaderFailure is not a constructor parameter, so it is set only through an object initializer
/// and stays false otherwise.
/// </summary>
public sealed class CompletionException : Exception
{
    /// <summary>
    /// Whether the failure came from loading the backend rather than from dispatching a request.
    /// </summary>
    internal bool IsLoaderFailure { get; init; }

    /// <summary>
    /// Builds the failure, keeping the tail of the backend's own console output as
    /// <see cref="ServerOutput"/>.
    /// </summary>
    public CompletionException(ServerError failure, string message, string? serverOutput = null, Exception? innerException = null) : base(message, innerException)
    {
        this.failure = failure;
        // Stored exactly as passed, with null kept as null. Any trimming down to the tail of the
        // output has to happen before this constructor is called.
        this.serverOutput = serverOutput;
    }

    /// <summary>
    /// What the request (or the backend load) failed on.
    /// </summary>
    public ServerError Failure => failure;

    /// <summary>
    /// The tail of the backend's console output, or <see langword="null"/> when it produced
    /// none.
    /// </summary>
    public string? ServerOutput
    {
        get
        {
            return this.serverOutput;
        }
    }

    /// <summary>
    /// Both fields are assigned only in the constructor, so Failure and ServerOutput never change
    /// after creation.
    /// </summary>
    private readonly ServerError failure;

    private readonly string? serverOutput;
}


/// <summary>
/// The outcome of a completion.
/// </summary>
public sealed record CompletionResult(
    /// <summary>
    /// Text the model wrote.
    /// </summary>
    string Content,
    /// <summary>
    /// Whether generation stopped because it ran out of room rather than finishing.
    /// </summary>
    bool Truncated,
    /// <summary>
    /// Tokens taken from the prompt.
    /// </summary>
    int PromptTokens,
    /// <summary>
    /// Tokens produced.
    /// </summary>
    int CompletionTokens,
    /// <summary>
    /// Generation speed in tokens per second.
    /// </summary>
    double TokensPerSecond);
