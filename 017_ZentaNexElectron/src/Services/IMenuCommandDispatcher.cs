using ZentaNex.DesktopBlazor.Services;

namespace ZentaNex.Electron.Services;

/// <summary>The connector-side operation Electron's menu service invokes on its owning window.</summary>
public interface IMenuCommandDispatcher
{
	/// <summary>
	/// Implementations must run the command on their own circuit's synchronization context.
	/// </summary>
	Task DispatchAsync(MenuCommand command);
}
