namespace ZentaNex.Electron.Services;

/// <summary>
/// Asks the front-end to confirm quitting, when any part of the UI has unsaved changes.
/// One guard is shared by the whole process; the most recently attached circuit holds the
/// confirmation prompt. With no circuit attached the confirmation resolves immediately.
/// </summary>
public sealed class QuitGuard
{
	private readonly object gate = new object();
	private object? owner;
	private Func<Task<bool>>? confirm;

	/// <summary>
	/// Registers the calling circuit as the one holding the confirmation prompt. Registration
	/// is keyed to the owning circuit, so a previous circuit detaching later does not tear it down.
	/// </summary>
	public void Attach(object circuitOwner, Func<Task<bool>> confirmation)
	{
		lock (gate)
		{
			owner = circuitOwner;
			confirm = confirmation;
		}
	}

	/// <summary>Unregisters the prompt if this circuit still owns it.</summary>
	public void Detach(object circuitOwner)
	{
		lock (gate)
		{
			// Reference comparison means a stale circuit detaching after a newer one attached
			// leaves the newer prompt in place.
			if (owner == circuitOwner)
			{
				owner = null;
				confirm = null;
			}
		}
	}

	/// <summary>
	/// Asks the attached circuit to confirm quitting. Returns <c>true</c> — allow the quit —
	/// when the user confirms or there is nothing to confirm (no circuit attached).
	/// </summary>
	public Task<bool> ConfirmQuitAsync()
	{
		Func<Task<bool>>? current;
		lock (gate)
		{
			current = confirm;
		}

		// Invoked outside the lock so a slow or re-entrant prompt never blocks Attach or Detach; a
		// null prompt resolves to true, allowing the quit.
		return current?.Invoke() ?? Task.FromResult(true);
	}
}
