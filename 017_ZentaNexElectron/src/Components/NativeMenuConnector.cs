using ZentaNex.Electron.Services;
using ZentaNex.DesktopBlazor.Services;
using Microsoft.AspNetCore.Components;

namespace ZentaNex.Electron.Components;

/// <summary>
/// Bridges the shared Blazor shell commands to Electron's native per-window application menu. The
/// component itself owns no UI: it forwards enablement and invokes verbs.
/// </summary>
public sealed class NativeMenuConnector : ComponentBase, IMenuCommandDispatcher, IDisposable
{
	[Inject]
	public required ElectronMenuService MenuService { get; set; }

	[Inject]
	public required ShellMenuCoordinator Coordinator { get; set; }

	protected override void OnAfterRender(bool firstRender)
	{
		if (!firstRender)
        {
            return;
        }

        // Subscribing before attaching ensures no state change between the snapshot and the
        // subscription is lost.
        Coordinator.StateChanged += OnStateChanged;
		// The initial snapshot lets the native menu show correct enablement before any state
		// change fires.
		MenuService.AttachCircuit(this, Coordinator.GetSnapshot());
	}

	/// <summary>
	/// Electron should always invoke named verbs on the owning Blazor Server circuit. Reconciling on that
	/// circuit ensures opening a dataset creates its shell tab with the normal component lifetime.
	/// </summary>
	public Task DispatchAsync(MenuCommand command) => InvokeAsync(() => Coordinator.ExecuteAsync(command));

	private void OnStateChanged(MenuStateSnapshot snapshot) => MenuService.UpdateState(this, snapshot);

	public void Dispose()
	{
		Coordinator.StateChanged -= OnStateChanged;
		MenuService.DetachCircuit(this);
	}
}
