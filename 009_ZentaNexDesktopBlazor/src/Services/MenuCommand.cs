namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// A command for the host to perform on behalf of the desktop menu.
/// </summary>
/// <param name="Id">The command to run.</param>
/// <param name="Argument">
/// A string argument, when the command takes one: the folder for
/// <see cref="MenuCommandId.OpenRecentFolder"/> or the path for
/// <see cref="MenuCommandId.OpenRecentFile"/>.
/// </param>
/// <param name="EntityId">
/// The entity identifier, when the command takes one: the variable for
/// <see cref="MenuCommandId.ShowCharts"/>, whose figures are filtered to
/// that variable.
/// </param>
public readonly record struct MenuCommand(
    MenuCommandId Id,
    string? Argument = null,
    Guid? EntityId = null);
