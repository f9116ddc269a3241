using ZentaNex.DesktopBlazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace ZentaNex.Electron.Components;

/// <summary>
/// Headless verification runs only. The native application menu is out of reach there, so this
/// exposes one named entry point through the same coordinator the menu and shortcuts already share.
/// </summary>
public sealed class HeadlessCommandConnector : ComponentBase, IDisposable
{
	private DotNetObjectReference<HeadlessCommandConnector>? reference;

	[Inject]
	public required IJSRuntime JS { get; set; }

	[Inject]
	public required ShellMenuCoordinator Coordinator { get; set; }

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (!firstRender)
			return;

		reference = DotNetObjectReference.Create(this);
		try
		{
			await JS.InvokeVoidAsync("renbetraShell.installHeadlessHook", reference);
		}
		catch (JSException)
		{
		}
	}

	[JSInvokable]
	public Task MenuAsync(string commandId, string? argument)
	{
		// Throws on an unknown name, which surfaces as a rejected promise to the calling script.
		var id = Enum.Parse<MenuCommandId>(commandId, ignoreCase: true);
		// Runs the command on the circuit so it behaves exactly as a menu or shortcut invocation
		// would.
		return InvokeAsync(() => Coordinator.ExecuteAsync(new MenuCommand(id, argument)));
	}

	public void Dispose() => reference?.Dispose();
}
