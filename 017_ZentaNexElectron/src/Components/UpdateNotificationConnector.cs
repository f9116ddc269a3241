using ZentaNex.Blazor.Services;
using ZentaNex.Electron.Services;
using Microsoft.AspNetCore.Components;
using Serilog;

namespace ZentaNex.Electron.Components;

/// <summary>
/// Presents update state through the shared toast service rather than Electron's native notification
/// center, which can briefly reopen the window. One progress toast is reused while a download is in
/// flight; each new update produces a fresh restart notice so the user can act reliably.
/// </summary>
public sealed class UpdateNotificationConnector : ComponentBase, IUpdatePresenter, IDisposable
{
	private ToastMessage? progressToast;
	private ToastMessage? restartToast;

	[Inject]
	public required UpdateService UpdateService { get; set; }

	[Inject]
	public required IToastService ToastService { get; set; }

	protected override void OnAfterRender(bool firstRender)
	{
		if (firstRender)
		{
            UpdateService.AttachPresenter(this);
        }
	}

	public void ShowDownloadProgress(string? version, int percent)
	{
		Dispatch(() =>
		{
			var title = version is null ? "Downloading ZentaNex update" : $"Downloading ZentaNex {version}";
			// Only the first progress call creates a toast; the title is fixed then, so a version
			// reported later does not retitle it.
			progressToast ??= ToastService.ShowProgress(title);
			ToastService.UpdateProgress(progressToast, percent);
		});
	}

	public void HideDownloadProgress()
	{
		Dispatch(() =>
		{
			if (progressToast is not null)
			{
				ToastService.Remove(progressToast);
				progressToast = null;
			}
		});
	}

	public void ShowReadyToRestart(string? version)
	{
		Dispatch(() =>
		{
			// An earlier restart notice is removed so at most one is ever shown, matching the
			// fresh-notice rule of the presenter interface.
			if (restartToast is not null)
				ToastService.Remove(restartToast);

			var title = version is null ? "A ZentaNex update has been downloaded." : $"ZentaNex {version} has been downloaded.";
			restartToast = ToastService.ShowActions(
				title,
				"Restart to apply the update. You can also restart later from the Help menu.",
				ToastLevel.Info,
				new ToastAction("Restart Now", RestartAsync, Primary: true),
				new ToastAction("Later", () =>
				{
					UpdateService.DismissRestartNotice(version);
					// Clearing the field keeps a later ShowReadyToRestart from removing a toast
					// the user already dismissed.
					restartToast = null;
					return Task.CompletedTask;
				}));
		});
	}

	/// <summary>Ensures native event threads participate in the component's Blazor synchronization context.</summary>
	private void Dispatch(Action action)
	{
		// Failures are only logged because a detached or disconnected circuit is an expected state
		// for a presenter.
		_ = InvokeAsync(action).ContinueWith(
			t => Log.Debug(t.Exception, "Update notification could not reach the circuit"),
			TaskContinuationOptions.OnlyOnFaulted);
	}

	private Task RestartAsync()
	{
		// Cleared before restarting so a repeated notice does not try to remove this toast.
		restartToast = null;
		return UpdateService.ApplyAndRestartAsync();
	}

	public void Dispose() => UpdateService.DetachPresenter(this);
}
