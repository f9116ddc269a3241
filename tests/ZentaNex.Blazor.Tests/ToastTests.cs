using Bunit;
using Microsoft.Extensions.DependencyInjection;
using ZentaNex.Blazor.Components;
using ZentaNex.Blazor.Services;

namespace ZentaNex.Blazor.Tests;

/// <summary>The shell's toast host over the registered toast service.</summary>
public class ToastTests
{
    [Fact]
    public async Task Toasts_show_dismiss_expire_and_run_their_actions()
    {
        using var host = new BlazorHost();
        var toasts = host.Services.GetRequiredService<IToastService>();
        var cut = host.Render<RenbetraToastHost>();

        // A timed toast shows, then goes when its time is up.
        await cut.InvokeAsync(() => toasts.ShowSuccess("Saved", "survey.parquet", timeout: 300));
        Assert.Contains("survey.parquet", cut.Find(".renbetra-toast-success").TextContent);
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".renbetra-toast")), TimeSpan.FromSeconds(5));

        // A dismissable toast goes on its dismiss button.
        await cut.InvokeAsync(() => toasts.ShowError("Could not save", timeout: 0));
        await cut.Find(".renbetra-toast-error .renbetra-toast-dismiss").ClickAsync(new());
        Assert.Empty(toasts.Messages);

        // A progress toast moves its bar and has no dismiss button.
        ToastMessage? progress = null;
        await cut.InvokeAsync(() => progress = toasts.ShowProgress("Exporting"));
        await cut.InvokeAsync(() => toasts.UpdateProgress(progress!, 40, "2 of 5 files"));
        Assert.Equal("40", cut.Find("[role=progressbar]").GetAttribute("aria-valuenow"));
        Assert.Empty(cut.FindAll(".renbetra-toast-dismiss"));
        await cut.InvokeAsync(() => toasts.Remove(progress!));

        // An action removes its toast and runs.
        var undone = false;
        await cut.InvokeAsync(() => toasts.ShowActions("Label removed", "age", ToastLevel.Info,
            new ToastAction("Undo", () => { undone = true; return Task.CompletedTask; }, Primary: true)));
        await cut.Find(".renbetra-toast-action.primary").ClickAsync(new());
        Assert.True(undone);
        Assert.Empty(cut.FindAll(".renbetra-toast"));
    }
}
