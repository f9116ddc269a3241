/*
 * Links the window's native close to the same exit flow as File > Exit. After the first render, it
 * installs the page's `beforeunload` guard, subscribes to edit history and attaches to
 * `QuitGuard`. Each history change pushes `Edits.HasAnyChanges` into the page, so a close is
 * blocked only while changes exist. When the page blocks a close, it calls `CloseRequestedAsync`,
 * which runs the exit command on this circuit.
 */
using ZentaNex.Blazor.Edits;
using ZentaNex.DesktopBlazor.Services;
using ZentaNex.Electron.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace ZentaNex.Electron.Components;

/// <summary>
/// Keeps Electron's native window-close requests tied to the same save/discard state machine as the
/// menu command. The window itself owns close cancellation through <c>beforeunload</c>.
/// </summary>
public sealed class CloseGuardConnector : ComponentBase, IDisposable
{
	private DotNetObjectReference<CloseGuardConnector>?	reference;
	private bool exiting;

	[Inject]
	public required IJSRuntime JS { get; set; }

	[Inject]
	public required EditService Edits { get; set; }

	[Inject]
	public required ShellMenuCoordinator Coordinator { get; set; }

	[Inject]
	public required QuitGuard Guard { get; set; }

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (!firstRender)
			return;

		reference = DotNetObjectReference.Create(this);
		try
		{
			await JS.InvokeVoidAsync("renbetraShell.installCloseGuard", reference);
		}
		catch (JSException)
		{
			// If installing the guard fails, nothing is subscribed or attached, and closes are
			// never blocked for this window.
			return;
		}

		Edits.HistoryChanged += OnHistoryChanged;
		Guard.Attach(this, ConfirmQuitAsync);
		// The first sync sends the current dirty state, so changes made before the connector
		// rendered are still guarded.
		await SyncAsync();
	}

	/// <summary>Called by the page when Electron cancels its close request because changes are unsaved.</summary>
	[JSInvokable]
	public async Task CloseRequestedAsync()
	{
		// Another close attempt while the exit flow is open would start a second flow, so it is
		// ignored until the first one finishes.
		if (exiting)
			return;

		exiting = true;
		try
		{
			await InvokeAsync(() => Coordinator.ExecuteAsync(new MenuCommand(MenuCommandId.AppExit)));
		}
		finally
		{
			exiting = false;
		}
	}

	private async Task<bool> ConfirmQuitAsync()
	{
		var confirmed = false;
		await InvokeAsync(async () =>
		{
			confirmed = await Coordinator.ConfirmQuitAsync();
			if (confirmed)
				await JS.InvokeVoidAsync("renbetraShell.allowClose");
        });
		return confirmed;
	}

	/// <summary>
	/// The handler may fire off the circuit's thread, so the sync is marshalled through
	/// `InvokeAsync` and not awaited.
	/// </summary>
	private void OnHistoryChanged(object? sender, EventArgs e) => _ = InvokeAsync(SyncAsync);

	private async Task SyncAsync()
	{
		try
		{
			await JS.InvokeVoidAsync("renbetraShell.setUnsavedChanges", Edits.HasAnyChanges);
		}
		catch (JSDisconnectedException)
		{
		}
	}

	public void Dispose()
	{
		Edits.HistoryChanged -= OnHistoryChanged;
		Guard.Detach(this);
		reference?.Dispose();
	}
}
