/*
 * Renders MainLayout to check the ribbon. Tabs come one per screen in a set order, the active tab
 * follows the current address, and clicking a tab navigates. A warning from mMessageBox shows in
 * the layout once a CurveMessageHandler routes it through the dispatch service.
 */
using BootstrapBlazor.Components;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Pelbenor.Components.Core;
using PelbenorWeb.App.Components.Layout;
using PelteTor.Common;

namespace Pelbenor.Tests;

public class LayoutTests
{
    [Fact]
    public void Layout_ShowsOneRibbonTabPerScreen()
    {
        using var ctx = new PelbenorTestContext();
        var navigation = ctx.Services.GetRequiredService<NavigationManager>();
        // Starting at /data/compare makes Compare the one active tab.
        navigation.NavigateTo("/data/compare");
        var cut = ctx.Render<MainLayout>();
        // Add-ons that other tests loaded follow the screens' tabs.
        var tabs = cut.FindAll(".ribbon-tab .tabs-item").Take(8);
        Assert.Equal(["Status", "Method", "Sequence", "Data", "Compare", "History", "Report", "System"], tabs.Select(t => t.TextContent.Trim()));
        Assert.Equal(["Compare"], cut.FindAll(".ribbon-tab .tabs-item-wrap.active").Select(t => t.TextContent.Trim()));
        foreach (var (text, url) in new[] { ("Status", "/"), ("Data", "/data"), ("History", "/history"), ("System", "/system") })
        {
            cut.FindAll(".ribbon-tab .tabs-item").Single(t => t.TextContent.Trim() == text).Click();
            // The address is compared base-relative with a leading slash added, so the Status tab
            // maps to /.
            cut.WaitForAssertion(() => Assert.Equal(url, "/" + navigation.ToBaseRelativePath(navigation.Uri)));
        }
    }

    [Fact]
    public void Layout_ShowsMessagesOfTheMessageBox()
    {
        using var ctx = new PelbenorTestContext();
        var cut = ctx.Render<MainLayout>();
        // ShowWarning reaches the layout through this handler and the dispatch service, so it is
        // set before the warning.
        mMessageBox.Handler = new CurveMessageHandler(ctx.Services.GetRequiredService<IDispatchService<CurveMessage>>());
        mMessageBox.ShowWarning("Column over temperature");
        cut.WaitForAssertion(() => Assert.Contains("Column over temperature", cut.Markup));
    }
}
