using Bunit;
using PelbenorWeb.App.Components.Layout;

namespace Pelbenor.Tests;

public class LayoutTests
{
    [Fact]
    public void Layout_ShowsOneRibbonTabPerScreen()
    {
        using var ctx = new PelbenorTestContext();
        var cut = ctx.Render<MainLayout>();
        foreach (var tab in new[] { "Status", "Method", "Sequence", "Data", "History", "Report", "System" })
        {
            Assert.Contains(tab, cut.Markup);
        }
    }
}
