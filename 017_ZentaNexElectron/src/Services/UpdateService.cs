/*
 * Keeps one update state under a lock and moves it through check, download and ready-to-restart by
 * calling named hooks on the Electron host and mapping their JSON replies into that state. A
 * delayed startup check runs at most once and downloads silently, while the interactive check
 * talks to the user through message boxes and shows download progress. TryBeginFlow and EndFlow
 * bracket both flows, so only one runs at a time. Whenever SetState lands on ReadyToRestart, the
 * attached presenter is offered a restart. ApplyAndRestartAsync then goes through the license
 * service and the quit guard before asking the host to apply the update.
 */
using System.Text.Json;
using Renbetra.Data.CommandContracts.Options;
using ZentaNex.Blazor.Interaction;
using ZentaNex.DesktopBlazor.Services;
using ZentaNex.DesktopBlazor.Services.Licensing;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.Extensions.Configuration;

namespace ZentaNex.Electron.Services;

using Electron = ElectronNET.API.Electron;

/// <summary>
/// A snapshot of the update lifecycle: status, offered version, download progress and the
/// last error.
/// </summary>
public sealed record UpdateState(
	UpdateStatus Status,
	string? AvailableVersion = null,
	int ProgressPercent = 0,
	string? Error = null)
{

	/// <summary>The not-yet-started state every service instance begins in.</summary>
	public static readonly UpdateState Initial = new UpdateState(UpdateStatus.Idle);
}

/// <summary>
/// The update lifecycle: check → download → restartable, driven through the Electron host hook.
/// </summary>
/// <remarks>
/// The feed URL comes from the <c>Updates:FeedUrl</c> configuration value; without one the
/// service stays <see cref="UpdateStatus.Disabled"/>. <c>Updates:Channel</c> overrides the
/// channel otherwise taken from the user's settings or the build's version.
/// </remarks>
public sealed class UpdateService
{
	/// <summary>
	/// Case-insensitive matching lets the hook's lower-case keys such as "status" and
	/// "availableVersion" bind to the PascalCase record properties.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
	{
		PropertyNameCaseInsensitive = true
	};

	/// <summary>
	/// Limit for every hook call except the download, which passes an infinite timeout.
	/// </summary>
	private static readonly TimeSpan HookCallTimeout = TimeSpan.FromSeconds(30);
	private static readonly TimeSpan StartupCheckDelay = TimeSpan.FromSeconds(15);
	/// <summary>
	/// How often progress is polled while the download hook is still pending.
	/// </summary>
	private static readonly TimeSpan DownloadPollInterval = TimeSpan.FromMilliseconds(500);

	private readonly IInteractionService interactionService;
	private readonly QuitGuard quitGuard;
	private readonly DatasetsLicenseService licenses;
	/// <summary>
	/// Delay, host call and dialog are injected; the public constructor wires Task.Delay, the
	/// Electron host hook and Electron dialogs.
	/// </summary>
	private readonly Func<TimeSpan, Task> delayStartup;
	private readonly Func<string, string?, Task<string>> callHost;
	private readonly Func<MessageBoxOptions, Task<MessageBoxResult>> showMessage;
	/// <summary>
	/// Null or whitespace puts the service in Disabled; otherwise ResolveChannelFeedUrl appends a
	/// channel folder to it.
	/// </summary>
	private readonly string? feedUrl;
	private readonly string? channelOverride;

	private readonly object gate = new object();
	private UpdateState state = UpdateState.Initial;

	// The restart offer can happen before the user interface exists, in which case it waits
	// for the first presenter.
	private IUpdatePresenter? presenter;
	/// <summary>
	/// The presenter that already got the restart offer, compared by reference so one page is not
	/// offered twice; cleared on detach, on a failed show and when a new version becomes ready.
	/// </summary>
	private IUpdatePresenter? offeredTo;
	/// <summary>
	/// Set by DismissRestartNotice for the ready version; SetState clears it when another version
	/// becomes ready.
	/// </summary>
	private bool noticeDismissed;

	// At most one check/download flow at a time, and at most one automatic startup check.
	private bool flowRunning;
	/// <summary>
	/// Set when any flow begins, so an interactive check started first suppresses the automatic
	/// one.
	/// </summary>
	private bool startupCheckSatisfied;
	/// <summary>
	/// 0/1 flag switched with Interlocked.Exchange; becomes 1 on the first entry into
	/// RunStartupCheckAsync.
	/// </summary>
	private int startupScheduled;
	/// <summary>
	/// 1 while ApplyAndRestartAsync runs; reset in its finally block.
	/// </summary>
	private int restartRunning;

	/// <summary>Raised when the update status changes.</summary>
	public event Action<UpdateState>? StateChanged;

	public UpdateService(
		IConfiguration configuration,
		IInteractionService interactionService,
		QuitGuard quitGuard,
		DatasetsLicenseService licenses)
		: this(
			configuration,
			interactionService,
			quitGuard,
			licenses,
			Task.Delay,
			CallElectronHostAsync,
			ShowMessageBoxAsync)
	{
	}

	internal UpdateService(
		IConfiguration configuration,
		IInteractionService interactionService,
		QuitGuard quitGuard,
		DatasetsLicenseService licenses,
		Func<TimeSpan, Task> delayStartup,
		Func<string, string?, Task<string>> callHost,
		Func<MessageBoxOptions, Task<MessageBoxResult>> showMessage)
	{
		this.interactionService = interactionService;
		this.quitGuard = quitGuard;
		this.licenses = licenses;
		this.delayStartup = delayStartup;
		this.callHost = callHost;
		this.showMessage = showMessage;

		feedUrl = configuration["Updates:FeedUrl"];
		channelOverride = configuration["Updates:Channel"];

		// Both flow entry points return early on Disabled.
		if (string.IsNullOrWhiteSpace(feedUrl))
		{
			state = new UpdateState(UpdateStatus.Disabled);
		}
	}

	/// <summary>The current lifecycle state.</summary>
	public UpdateState State
	{
		get { lock (gate) { return state; } }
	}

	/// <summary>Registers the presenter for the current circuit/page lifecycle.</summary>
	public void AttachPresenter(IUpdatePresenter updatePresenter)
	{
		lock (gate)
		{
			presenter = updatePresenter;
		}

		// An update may already be ready before any page exists, so the offer is made as soon as a
		// presenter attaches.
		OfferRestartIfReady();
	}

	/// <summary>Unregisters the presenter if this page owns it.</summary>
	public void DetachPresenter(IUpdatePresenter updatePresenter)
	{
		lock (gate)
		{
			// The reference check stops a late detach from an old page clearing a newer page's
			// registration.
			if (ReferenceEquals(presenter, updatePresenter))
			{
				presenter = null;
				// Clearing the offer marker means a later attach of the same presenter is offered
				// the restart again.
				offeredTo = null;
			}
		}
	}

	internal async Task RunStartupCheckAsync()
	{
		// The flag is set before the delay, so a second call returns even while the first is still
		// waiting; a Disabled service consumes the flag as well.
		if (Interlocked.Exchange(ref startupScheduled, 1) != 0 || State.Status == UpdateStatus.Disabled)
		{
			return;
		}

		await delayStartup(StartupCheckDelay);

		// During the delay an interactive check may have started; a startup flow is refused once
		// any check has begun.
		if (!TryBeginFlow(startup: true))
		{
			return;
		}

		try
		{
			var status = await CheckCoreAsync();

			if (status == UpdateStatus.UpdateAvailable)
			{
				// Downloads without progress UI; a successful download reaches ReadyToRestart and
				// SetState makes the offer.
				await DownloadCoreAsync(showProgress: false);
			}
		}
		catch (Exception ex)
		{
			Serilog.Log.Warning(ex, "Startup update check failed");
			// Failures end in the Error state rather than escaping to the caller.
			SetState(new UpdateState(UpdateStatus.Error, Error: ex.Message));
		}
		finally
		{
			EndFlow();
		}
	}

	/// <summary>
	/// Check now, always, with user-visible dialogs.
	/// </summary>
	public async Task CheckForUpdatesInteractiveAsync()
	{
		var current = State;

		if (current.Status is UpdateStatus.Disabled or UpdateStatus.Unsupported)
		{
			await ShowInfoAsync("Updates are available only in installed builds.");
			return;
		}

		// Once downloaded, the check command applies the update instead of checking again.
		if (current.Status == UpdateStatus.ReadyToRestart)
		{
			await ApplyAndRestartAsync();
			return;
		}

		if (!TryBeginFlow(startup: false))
		{
			return; // a flow is already running in the background
		}

		try
		{
			var status = await CheckCoreAsync();

			switch (status)
			{
				case UpdateStatus.Unsupported:
					await ShowInfoAsync("Updates are available only in installed builds.");
					break;
				case UpdateStatus.Idle:
					await ShowInfoAsync($"ZentaNex is up to date ({ThisAppVersion()}).");
					break;
				case UpdateStatus.Error:
					await ShowInfoAsync($"Could not check for updates.\n\n{State.Error}");
					break;
				default:
					// Handles UpdateAvailable and any other status the hook reply maps to.
					var available = State.AvailableVersion!;
					var answer = await ShowQuestionAsync(
						$"Version {available} is available. Download and install it?",
						confirmLabel: "Download",
						cancelLabel: "Cancel");

					// Index 0 is the Download button; Cancel, closing the dialog and headless runs
					// all give CancelId 1.
					if (answer.Response != 0)
					{
						break;
					}

					status = await DownloadCoreAsync(showProgress: true);

					// On success the restart offer already went out through SetState, so only
					// failure needs a dialog.
					if (status != UpdateStatus.ReadyToRestart)
					{
						await ShowInfoAsync($"The update could not be downloaded.\n\n{State.Error}");
					}
					break;
			}
		}
		catch (Exception ex)
		{
			Serilog.Log.Warning(ex, "Interactive update check failed");
			SetState(new UpdateState(UpdateStatus.Error, Error: ex.Message));
			await ShowInfoAsync($"Could not check for updates.\n\n{ex.Message}");
		}
		finally
		{
			EndFlow();
		}
	}

	/// <summary>
	/// Applies the downloaded update and restarts, once the license service has prepared and
	/// the quit guard has confirmed the quit.
	/// </summary>
	public async Task ApplyAndRestartAsync()
	{
		// The exchange makes concurrent calls return at once while a restart is in progress.
		if (State.Status != UpdateStatus.ReadyToRestart || Interlocked.Exchange(ref restartRunning, 1) != 0)
		{
			return;
		}

		try
		{
			// The license service gets two callbacks: one asking what to do with a license that
			// was not saved, one performing the quit; it returns optional notice text.
			var notice = await licenses.PrepareAndRestartAsync(
				ChoosePendingLicenseAsync,
				async () =>
				{
					// A declined quit returns false, so the host is never asked to apply.
					if (!await quitGuard.ConfirmQuitAsync())
					{
						return false;
					}

					var reply = await CallHookAsync("update-apply-restart");

					if (reply.Status == "error")
					{
						// An error reply is thrown so the outer catch shows it to the user.
						throw new InvalidOperationException(reply.Error);
					}

					return true;
				});

			if (notice is not null)
			{
				await ShowInfoAsync(notice);
			}
		}
		catch (Exception ex)
		{
			Serilog.Log.Warning(ex, "Applying the downloaded update failed");
			await ShowInfoAsync($"The update could not be applied.\n\n{ex.Message}");
		}
		finally
		{
			// Released even after failure or a declined quit, so the user can try again.
			Interlocked.Exchange(ref restartRunning, 0);
		}
	}

	private async Task<PendingLicenseRestartChoice> ChoosePendingLicenseAsync()
	{
		var options = new MessageBoxOptions(
$"The Store issued a license that could not be saved. Restarting now will discard the newly issued license. You can retry saving it on this computer.")
		{
			Title = "ZentaNex",
			Type = MessageBoxType.warning,
			Buttons = new[] { "Retry save and restart", "Restart anyway", "Cancel" },
			DefaultId = 0,
			CancelId = 2
		};

		var result = await showMessage(options);

		// Maps button indexes; closing the dialog or a headless run returns CancelId 2, which
		// becomes Cancel.
		return result.Response switch
		{
			0 => PendingLicenseRestartChoice.RetrySave,
			1 => PendingLicenseRestartChoice.RestartAnyway,
			_ => PendingLicenseRestartChoice.Cancel
		};
	}

	private async Task<UpdateStatus> CheckCoreAsync()
	{
		// Checking is published before awaiting the host so listeners see the check start.
		SetState(new UpdateState(UpdateStatus.Checking));

		var hook = await CallHookAsync("update-check", ResolveChannelFeedUrl());
		SetState(MapHookState(hook));
		return State.Status;
	}

	/// <summary>
	/// The feed directory updates come from: the configured channel override, else the
	/// user's update channel setting, else the default channel for this build's version.
	/// </summary>
	private string ResolveChannelFeedUrl()
	{
		// TryParse fails on a null, empty or unknown override, falling back to the settings value
		// and then to the build's default channel.
		if (!Enum.TryParse<UpdateChannel>(channelOverride, ignoreCase: true, out var channel))
		{
			channel = interactionService.GetSettings().UpdateChannel
				?? UpdateChannels.DefaultForVersion(UpdateChannels.BuildVersion(typeof(UpdateService).Assembly));
		}

		// Trailing slashes are trimmed, so a feed of "F/" or "F//" and a channel both give "F/"
		// plus the lower-cased channel name plus "/".
		return feedUrl!.TrimEnd('/') + "/" + channel.ToString().ToLowerInvariant() + "/";
	}

	private async Task<UpdateStatus> DownloadCoreAsync(bool showProgress)
	{
		// The with-expression keeps the AvailableVersion found by the check.
		SetState(State with { Status = UpdateStatus.Downloading, ProgressPercent = 0 });

		var version = State.AvailableVersion!;
		// Starts at -1 so the first report of 0 percent is not skipped as a duplicate.
		var lastShownPercent = -1;

		try
		{
			if (showProgress)
			{
				PublishProgress(version, 0, ref lastShownPercent);
			}

			// Started without a timeout and left running while the loop below polls for progress.
			var download = CallHookAsync("update-download", timeout: Timeout.InfiniteTimeSpan);

			// WhenAny returns the download task only once it completes; until then each 500 ms
			// tick polls the host.
			while (await Task.WhenAny(download, Task.Delay(DownloadPollInterval)) != download)
			{
				try
				{
					var snapshot = await CallHookAsync("update-get-state");

					lock (gate)
					{
						// Written directly because the status is unchanged and SetState would
						// raise no event anyway.
						state = state with { ProgressPercent = snapshot.Progress };
					}

					if (showProgress)
					{
						PublishProgress(version, snapshot.Progress, ref lastShownPercent);
					}
				}
				catch (Exception ex)
				{
					// Polling errors are only logged; the download keeps going.
					Serilog.Log.Debug(ex, "Polling update download progress failed");
				}
			}

			// The final reply decides the status; an exception from the download goes to the
			// caller's catch.
			SetState(MapHookState(await download));
			return State.Status;
		}
		finally
		{
			if (showProgress)
			{
				// Runs even on failure, so the progress UI never stays up; -1 removes the window's
				// progress bar.
				CurrentPresenter?.HideDownloadProgress();
				SetWindowProgress(-1);
			}
		}
	}

	private void PublishProgress(string version, int percent, ref int lastShownPercent)
	{
		// Out-of-range values are clamped, so 130 shows as 100, and a repeated value skips both
		// updates.
		var clamped = Math.Clamp(percent, 0, 100);

		if (clamped == lastShownPercent)
		{
			return;
		}

		lastShownPercent = clamped;
		CurrentPresenter?.ShowDownloadProgress(version, clamped);
		// The window bar takes a fraction: 45 percent becomes 0.45.
		SetWindowProgress(clamped / 100d);
	}

	private IUpdatePresenter? CurrentPresenter
	{
		get { lock (gate) { return presenter; } }
	}

	private static void SetWindowProgress(double value)
	{
		try
		{
			// No main window means nothing happens; errors are logged because the window may be
			// closing.
			MainWindowProvider.MainWindow?.SetProgressBar(value);
		}
		catch (Exception ex)
		{
			Serilog.Log.Debug(ex, "Setting the window progress bar failed");
		}
	}

	/// <summary>
	/// Offers the ready-to-restart notice once per presenter, unless it was dismissed.
	/// </summary>
	private void OfferRestartIfReady()
	{
		IUpdatePresenter? target;
		string version;

		lock (gate)
		{
			if (state.Status != UpdateStatus.ReadyToRestart || noticeDismissed || presenter is null
				|| ReferenceEquals(offeredTo, presenter))
			{
				return;
			}

			target = presenter;
			version = state.AvailableVersion!;
			// Marked inside the lock before showing outside it, so two concurrent callers cannot
			// both show the offer.
			offeredTo = target;
		}

		try
		{
			target.ShowReadyToRestart(version);
		}
		catch (Exception ex)
		{
			// The window may be gone mid-attach; the next attach retries the offer.
			Serilog.Log.Debug(ex, "Could not show the update notification");

			lock (gate)
			{
				// Cleared only if no newer offer has replaced this one.
				if (ReferenceEquals(offeredTo, target))
				{
					offeredTo = null;
				}
			}
		}
	}

	internal void DismissRestartNotice(string version)
	{
		lock (gate)
		{
			// A dismissal for another version, or while not ready, is ignored.
			if (state.Status == UpdateStatus.ReadyToRestart && state.AvailableVersion == version)
			{
				noticeDismissed = true;
			}
		}
	}

	// The host hook replies with a JSON snapshot
	// (status / currentVersion / availableVersion / progress / error).

	private async Task<HookState> CallHookAsync(
		string eventName,
		string? arg = null,
		TimeSpan? timeout = null)
	{
		var call = callHost(eventName, arg);
		var effectiveTimeout = timeout ?? HookCallTimeout;

		if (effectiveTimeout != Timeout.InfiniteTimeSpan)
		{
			// The timeout does not cancel the host call; it only stops waiting and throws.
			var winner = await Task.WhenAny(call, Task.Delay(effectiveTimeout));

			if (winner != call)
			{
				throw new TimeoutException(
					$"The Electron host hook did not answer '{eventName}'.");
			}
		}

		var raw = await call;
		// A JSON "null" reply becomes the exception below; malformed JSON throws from the
		// serializer.
		return JsonSerializer.Deserialize<HookState>(raw, JsonOptions)
			?? throw new InvalidOperationException($"Empty reply from the host hook for '{eventName}'.");
	}

	/// <summary>
	/// A null argument is left out of the host call entirely rather than sent.
	/// </summary>
	private static Task<string> CallElectronHostAsync(string eventName, string? arg)
		=> arg is null
			? ElectronNET.API.Electron.HostHook.CallAsync<string>(eventName)
			: ElectronNET.API.Electron.HostHook.CallAsync<string>(eventName, arg);

	private static UpdateState MapHookState(HookState hook)
	{
		// Any status string not listed maps to Idle.
		var status = hook.Status switch
		{
			"unsupported" => UpdateStatus.Unsupported,
			"checking" => UpdateStatus.Checking,
			"available" => UpdateStatus.UpdateAvailable,
			"downloading" => UpdateStatus.Downloading,
			"downloaded" => UpdateStatus.ReadyToRestart,
			"noUpdate" => UpdateStatus.Idle,
			"error" => UpdateStatus.Error,
			_ => UpdateStatus.Idle
		};

		// Empty strings from the host become null, so callers only test for null.
		var version = string.IsNullOrEmpty(hook.AvailableVersion) ? null : hook.AvailableVersion;
		var error = string.IsNullOrEmpty(hook.Error) ? null : hook.Error;

		return new UpdateState(status, version, hook.Progress, error);
	}

	private static string ThisAppVersion()
		=> UpdateChannels.BuildVersion(typeof(UpdateService).Assembly) ?? "unknown";

	private Task<MessageBoxResult> ShowQuestionAsync(string message, string confirmLabel, string cancelLabel)
	{
		var options = new MessageBoxOptions(message)
		{
			Title = "ZentaNex",
			Type = MessageBoxType.info,
			Buttons = new[] { confirmLabel, cancelLabel },
			DefaultId = 0,
			CancelId = 1
		};

		// CancelId 1 makes closing the dialog count as the cancel button.
		return showMessage(options);
	}

	private async Task ShowInfoAsync(string message)
	{
		var options = new MessageBoxOptions(message)
		{
			Title = "ZentaNex",
			Type = MessageBoxType.info,
			Buttons = new[] { "OK" }
		};

		await showMessage(options);
	}

	private static Task<MessageBoxResult> ShowMessageBoxAsync(MessageBoxOptions options)
	{
		// Headless runs answer with CancelId, so questions resolve as declined.
		if (HeadlessMode.IsEnabled)
		{
			Serilog.Log.Debug("Headless run; suppressing dialog: {Message}", options.Message);
			return Task.FromResult(new MessageBoxResult { Response = options.CancelId });
		}

		var window = MainWindowProvider.MainWindow;

		// The box is modal to the main window when one exists.
		return window is not null
			? ElectronNET.API.Electron.Dialog.ShowMessageBoxAsync(window, options)
			: ElectronNET.API.Electron.Dialog.ShowMessageBoxAsync(options);
	}

	private bool TryBeginFlow(bool startup)
	{
		lock (gate)
		{
			// Once a restart is available there is nothing left to check; and once any check
			// has begun, no automatic startup check follows.
			if (flowRunning || state.Status == UpdateStatus.ReadyToRestart || (startup && startupCheckSatisfied))
			{
				return false;
			}

			// Set for interactive flows too, so a later startup check finds nothing to do.
			startupCheckSatisfied = true;

			flowRunning = true;
			return true;
		}
	}

	private void EndFlow()
	{
		lock (gate)
		{
			flowRunning = false;
		}
	}

	private void SetState(UpdateState newState)
	{
		bool changed;

		lock (gate)
		{
			// Only status changes log and raise StateChanged; a change in version, progress or
			// error alone does not.
			changed = state.Status != newState.Status;

			if (newState.Status == UpdateStatus.ReadyToRestart
				&& (changed || state.AvailableVersion != newState.AvailableVersion))
			{
				// A newly downloaded version may be offered even if the previous notice
				// was dismissed; the dismissal belonged to the older version.
				noticeDismissed = false;
				offeredTo = null;
			}

			state = newState;
		}

		if (changed)
		{
			Serilog.Log.Debug(
				"Update state: {Status} (version={Version}, error={Error})",
				newState.Status, newState.AvailableVersion, newState.Error);
			StateChanged?.Invoke(newState);
		}

		// Called on every ReadyToRestart, including repeats; OfferRestartIfReady makes the offer
		// only once per presenter.
		if (newState.Status == UpdateStatus.ReadyToRestart)
		{
			OfferRestartIfReady();
		}
	}

	/// <summary>The electron host hook's reply, deserialized.</summary>
	private sealed record HookState(
		string Status,
		string? CurrentVersion,
		string? AvailableVersion,
		int Progress,
		string? Error);
}
