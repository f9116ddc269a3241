using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using ZentaNex.DesktopBlazor.Controls;
using ZentaNex.DesktopBlazor.Services.Licensing;

namespace ZentaNex.DesktopBlazor.Tests;

public class LicenseGateTests
{
    private static IRenderedComponent<DatasetsLicenseGate> RenderGate(DesktopHost host) =>
        host.Render<DatasetsLicenseGate>(parameters => parameters.Add(gate => gate.ChildContent,
            (RenderFragment)(builder => builder.AddMarkupContent(0, "<p id=\"behind\">The program</p>"))));

    [Fact]
    public void Without_a_licence_the_gate_shows_the_activation_page_and_nothing_behind_it()
    {
        using var host = new DesktopHost();
        var gate = RenderGate(host);

        gate.WaitForAssertion(() => Assert.Contains("Activate Renbetra Datasets", gate.Markup));
        Assert.Empty(gate.FindAll("#behind"));
        Assert.Null(host.Services.GetRequiredService<DatasetsLicenseService>().Current);
    }

    [Fact]
    public async Task An_empty_code_is_answered_without_asking_the_store()
    {
        using var store = new RefusingStore("invalidCode");
        using var host = new DesktopHost(store.Url);

        var result = await host.Services.GetRequiredService<DatasetsLicenseService>()
            .ActivateAsync("   ", null, CancellationToken.None);

        Assert.Equal("Enter an activation code.", result.Error);
        Assert.Equal(0, store.Requests);
    }

    [Fact]
    public void A_code_the_store_refuses_shows_the_store_message_and_the_gate_stays_shut()
    {
        using var store = new RefusingStore("invalidCode");
        using var host = new DesktopHost(store.Url);
        var gate = RenderGate(host);
        gate.WaitForAssertion(() => gate.Find("#datasets-activation-code"));

        gate.Find("#datasets-activation-code").Input("ABCD-EFGH-1234");
        gate.Find("form").Submit();

        gate.WaitForAssertion(() => Assert.Equal(
            "The Renbetra Store did not recognize that code. Check it and try again.",
            gate.Find("#datasets-activation-message").TextContent.Trim()), TimeSpan.FromSeconds(60));
        Assert.Equal(1, store.Requests);
        Assert.Empty(gate.FindAll("#behind"));
        Assert.Null(host.Services.GetRequiredService<DatasetsLicenseService>().Current);
        Assert.False(File.Exists(Path.Combine(host.AppData, "Renbetra", "Datasets", "DatasetsLicense.xml")));
    }
}
