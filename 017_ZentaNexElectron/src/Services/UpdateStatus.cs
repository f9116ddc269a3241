/*
 * Lists the update states, from disabled or unsupported through ready-to-restart and error.
 */
namespace ZentaNex.Electron.Services;

/// <summary>Update states.</summary>
public enum UpdateStatus
{
	Disabled,
	Unsupported,
	Idle,
	Checking,
	UpdateAvailable,
	Downloading,
	ReadyToRestart,
	Error,
}
