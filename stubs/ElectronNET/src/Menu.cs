// Stand-in for ElectronNET's application menu: there is no native menu bar, so the template is
// kept as it was set, and can be read back (a test finds an item there and calls its Click).
using ElectronNET.API.Entities;

namespace ElectronNET.API;

public sealed class Menu
{
    private volatile MenuItem[] applicationMenu = [];

    /// <summary>The template last installed.</summary>
    public IReadOnlyList<MenuItem> ApplicationMenu => applicationMenu;

    public void SetApplicationMenu(MenuItem[] menuItems)
    {
        applicationMenu = menuItems ?? [];
        // Electron carries out a quit role itself; here its item quits the app when clicked.
        foreach (var item in Flatten(applicationMenu))
            if (item.Role == MenuRole.quit && item.Click is null)
                item.Click = () => Electron.App.Quit();
    }

    private static IEnumerable<MenuItem> Flatten(IEnumerable<MenuItem> items)
        => items.SelectMany(item => new[] { item }.Concat(Flatten(item.Submenu ?? [])));
}
