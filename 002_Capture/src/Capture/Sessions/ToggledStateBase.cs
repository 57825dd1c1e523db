namespace Capture.Sessions;

internal abstract class ToggledStateBase : Capture2.ICaptureBackend, IDisposable
{
	private readonly HashSet<string> activeNames = new();
	private readonly object sync = new();

	public abstract string? Problem { get; }

	public abstract void SetPosition(double x, double y);

	public abstract void SetPixelSize(int width, int height);

	public abstract void SetName(string name);

	protected abstract void OnValueChanged(string name, bool value);

	public void SetValue(string name, bool value)
	{
		lock (sync)
		{
			// Add or Remove returns false when the state is already as asked, so a repeat call
			// raises no callback.
			if (value ? !activeNames.Add(name) : !activeNames.Remove(name))
				return;
		}
		// Runs outside the lock, so a slow handler does not hold up other SetValue callers.
		OnValueChanged(name, value);
	}

	protected virtual void Reset() { }

	/// <summary>Forgets every switched-on state and resets the back end.</summary>
	public void Dispose()
	{
		lock (sync)
			activeNames.Clear();
		Reset();
	}

}
