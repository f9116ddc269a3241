/*
 * Lets a receiver handle menu commands and decide whether quitting proceeds.
 */
namespace ZentaNex.DesktopBlazor.Services;

public interface IMenuCommandTarget
{
    Task HandleMenuCommandAsync(MenuCommand command);
    Task<bool> ConfirmQuitAsync();
}
