/*
 * Exercises the workstation's service listing and restart, the shell helper's answer to a waiting
 * prompt, network card reading with alias add and reset, and the upgrade view run end to end,
 * using xUnit and bUnit. Tests that touch ip or systemctl get their PelbenorTestContext from
 * StandIns, which first checks that `command -v ip` resolves under the StandIns/shell folder of
 * the test output. Several tests append to files under TestRoot.Path, so later reads in the same
 * test see the changed contents. Upgrade packages are written as zip files into TestRoot.Path's
 * Upgrade folder and read back through IUpgradeService.
 */
using System.IO.Compression;
using BootstrapBlazor.Components;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Pelbenor.Components.Core;
using PelteTor.Service;

namespace Pelbenor.Tests;

/// <summary>
/// Upgrade, system services and network settings, against the stand-ins the program's settings name.
/// </summary>
public class SystemTests
{
    /// <summary>
    /// The assertion throws before any test step runs if ip resolves anywhere else; Trim drops the
    /// newline that the command prints.
    /// </summary>
    private static PelbenorTestContext StandIns()
    {
        var ctx = new PelbenorTestContext();
        // Nothing below may reach this machine's real ip or systemctl.
        Assert.StartsWith(Path.Combine(AppContext.BaseDirectory, "StandIns", "shell"), ShellUtility.GetResult("command -v ip").Trim());
        return ctx;
    }

    [Fact]
    public void ServiceManager_ListsAndRestartsTheWorkstationServices()
    {
        using var ctx = StandIns();
        var manager = new PelbenorServiceManager();
        var services = manager.GetPelbenorServices();
        // Index 2 in this order is PelbenorUpdate.service, which the next check expects to be dead
        // and disabled.
        Assert.Equal(["PelbenorAdmin.service", "PelbenorLite.service", "PelbenorUpdate.service"], services.Select(s => s.UNIT));
        Assert.Equal(("dead", "disabled"), (services[2].SUB, services[2].STATE));

        Assert.True(manager.RestartService("PelbenorUpdate.service").Result);
        // The manager's own pelbenorServices list already shows the restarted unit as running,
        // with no fresh GetPelbenorServices call.
        Assert.Equal("running", manager.pelbenorServices!.Single(s => s.UNIT == "PelbenorUpdate.service").SUB);

        var unknown = manager.RestartService("Nothing.service");
        Assert.False(unknown.Result);
        Assert.Contains("not found", unknown.Info);
        // A name containing a semicolon gets a different Info text than an unknown but well-formed
        // name.
        Assert.Equal("Invalid service name", manager.RestartService("a;reboot").Info);

        // A failed unit is listed with systemd's marker in front of its name.
        File.AppendAllText(Path.Combine(TestRoot.Path, "StandIns", "services"), "PelbenorFail.service enabled failed\n");
        Assert.Equal("failed", manager.GetPelbenorServices().Single(s => s.UNIT == "PelbenorFail.service").SUB);
    }

    [Fact]
    public async Task ShellUtility_AnswersAYesNoPromptWhileTheScriptWaits()
    {
        // The script prints the prompt with no newline and then blocks on read, so the output
        // completes only if "y" is fed in while it waits; Task.Run keeps that blocking call off
        // the test thread.
        var answered = Task.Run(() => ShellUtility.GetResult("echo -n 'Continue (y|n)'; read a; echo answered $a", "y"));
        // WaitAsync turns a hang into a failure after ten seconds.
        Assert.Equal("Continue (y|n)answered y\n", await answered.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void IPSetter_ReadsBothCardsAndAddsAndResetsAnAlias()
    {
        using var ctx = StandIns();
        var cards = IPSetter.GetNetWorkCardConfigs();
        Assert.Equal(["eth0", "wlan0"], cards.Select(c => c.NCName));
        var eth0 = cards[0];
        Assert.Equal(("192.168.1.20", "255.255.255.0", "192.168.1.1", 202, "192.168.1.1", "UP"), (eth0.Ip, eth0.NetworkMask, eth0.NetGate, eth0.Metric, eth0.DNS, eth0.State));
        Assert.Equal(("255.255.0.0", "10.0.0.1", "DOWN"), (cards[1].NetworkMask, cards[1].DNS, cards[1].State));
        Assert.True(eth0.DHCP);

        IPSetter.SetIPv4([new IPConfig { NCName = "eth0", IP = "192.168.1.77", NetworkMask = "255.255.255.0" }], "eth0");
        // The alias is looked for only after cmd() has run.
        IPSetter.cmd();
        var alias = Assert.Single(IPSetter.GetNetWorkCardConfigs()[0].IPCfgList, c => c.IP == "192.168.1.77");
        Assert.Equal("255.255.255.0", alias.NetworkMask);

        // A static ip_address block for eth0 is enough to make DHCP read false.
        File.AppendAllText(IPSetter.DhcpcdConf, "interface eth0\nstatic ip_address=192.168.1.20/24\n");
        Assert.False(IPSetter.GetNetWorkCardConfigs()[0].DHCP);
        Assert.True(IPSetter.ResetNetWork());
        Assert.Null(IPSetter.GetIP());
        // After the reset, the file ends with a fallback marker line for eth0 followed by a blank
        // line, and DHCP reads true again.
        Assert.EndsWith("#fallback static_eth0\n\n", File.ReadAllText(IPSetter.DhcpcdConf));
        Assert.True(IPSetter.GetNetWorkCardConfigs()[0].DHCP);
    }

    /// <summary>
    /// Writes Module_2.1.zip holding an optional ReleaseNote.md and five bin entries, then returns
    /// the one matching UpgradeInfo; Single throws if none or several match.
    /// </summary>
    private static UpgradeInfo Package(IUpgradeService service, string module, string? note)
    {
        var folder = Path.Combine(TestRoot.Path, "Upgrade");
        Directory.CreateDirectory(folder);
        using (var zip = ZipFile.Open(Path.Combine(folder, $"{module}_2.1.zip"), ZipArchiveMode.Create))
        {
            if (note != null) using (var w = new StreamWriter(zip.CreateEntry("ReleaseNote.md").Open())) w.Write(note);
            for (int i = 0; i < 5; i++) using (var w = new StreamWriter(zip.CreateEntry($"bin/part{i}.dat").Open())) w.Write(i);
        }
        // The zip is closed by the using block before the service reads it.
        return service.GetUpgradeInfos().Single(i => i.ModuleName == module);
    }

    [Fact]
    public void UpgradeView_ShowsTheReleaseNoteAndRunsTheUpgradeToItsEnd()
    {
        using var ctx = new PelbenorTestContext();
        var service = ctx.Services.GetRequiredService<IUpgradeService>();
        var item = Package(service, "Detector", "# Detector 2.1\n- faster *flame* check");
        var cut = ctx.Render<BootstrapBlazorRoot>(r => r.AddChildContent<PelbenorViewUpgradeContent>(p => p.Add(x => x.Item, item).Add(x => x.UpgradeService, service).Add(x => x.OnClose, () => Task.CompletedTask)));
        // The release note's markdown is rendered, so *flame* becomes an em element.
        Assert.Contains("<em>flame</em>", cut.Find(".pelbenor-upg-md").InnerHtml);

        // Stopped while the progress is polled, the view offers Start again.
        cut.Find("button").Click();
        // Non-empty status text shows that polling has begun before the second click stops it.
        cut.WaitForAssertion(() => Assert.NotEmpty(cut.Find(".pelbenor-process-status").TextContent));
        cut.Find("button").Click();
        cut.WaitForAssertion(() => Assert.Equal("Start", cut.Find("button").TextContent.Trim()));
        // Waits up to 15 seconds for the stopped run to clear IsUpdating before starting again.
        Assert.True(SpinWait.SpinUntil(() => !service.GetProcess("Detector").IsUpdating, 15000));

        cut.Find("button").Click();
        Assert.True(SpinWait.SpinUntil(() => !service.GetProcess("Detector").IsUpdating, 15000));
        cut.WaitForAssertion(() => Assert.Equal("Upgrade finished", cut.Find(".pelbenor-process-status").TextContent));
        // A full run leaves the Progress component's value at 100.
        Assert.Equal(100, cut.FindComponent<Progress>().Instance.Value);
    }
}
