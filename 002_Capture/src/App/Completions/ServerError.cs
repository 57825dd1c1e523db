namespace App.Completions;

/// <summary>What a completion failed on: loading the backend, or dispatching the request to it.</summary>
public enum ServerError
{
    BackendLoad,
    Request,
}
