namespace ZentaNex.Electron.Services;

/// <summary>
/// Presentation boundary for the update state machine. The native main process drives state; the Blazor
/// circuit owns actual UI controls. A presenter is attached only while some circuit is available, so
/// every method must degrade to a no-op when nothing is attached.
/// </summary>
public interface IUpdatePresenter
{
	/// <summary>Shows or advances a download-progress indicator; percent is 0..100.</summary>
	void ShowDownloadProgress(string? version, int percent);

	/// <summary>
	/// Must be harmless when no progress indicator is currently shown.
	/// </summary>
	void HideDownloadProgress();

	/// <summary>
	/// Announces that a downloaded update awaits a restart. A fresh notice is presented each time rather
	/// than reusing one silently, so the user always has the restart action in view when it matters.
	/// </summary>
	void ShowReadyToRestart(string? version);
}
