using Telvorix.Core;
using Xunit;

namespace Telvorix.Service.Tests;

public class SystemScanTests
{
    [Fact]
    public async Task RestorePointIsCreatedAndListedNewestFirst()
    {
        using var svc = new Service();
        Assert.Empty((await Service.Send("restore.list")).RestorePoints);
        var created = await Service.Send(new IpcRequest { Cmd = "restore.create", Name = "Vor Telvorix" });
        Assert.True(created.Ok, created.Error);
        created = await Service.Send(new IpcRequest { Cmd = "restore.create", Name = "Zweiter" });
        Assert.True(created.Ok, created.Error);

        var points = (await Service.Send("restore.list")).RestorePoints;
        // The list comes back newest first: the second point leads, with sequence 2 before 1.
        Assert.Equal(new[] { "Zweiter", "Vor Telvorix" }, points.Select(p => p.Description));
        Assert.Equal(new[] { 2, 1 }, points.Select(p => p.Sequence));
        // The window runs from five minutes before to one minute after now in UTC, which allows
        // for slow runs and small clock differences.
        Assert.InRange(points[0].Created, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(1));
    }

    [Fact]
    public async Task BiosInfoIsFilledFromTheMachine()
    {
        using var svc = new Service();
        var b = (await Service.Send("bios.info")).Bios!;
        Assert.Equal(("B550 AORUS ELITE", "Gigabyte Technology Co., Ltd."), (b.Board, b.BoardVendor));
        Assert.Equal(("F15", "15.05.2023"), (b.BiosVersion, b.BiosDate));
        Assert.Equal("AMD Ryzen 7 5800X 8-Core Processor", b.Cpu);
        // The configured speed is 3200 MHz against a rated 3600, matching the 3600 MT/s in the
        // module string.
        Assert.Equal((3200, 3600), (b.RamConfiguredMhz, b.RamRatedMhz));
        Assert.Equal(2, b.RamModules.Count);
        Assert.Equal("Kingston KF436C17BB/8 · 8 GB · 3600 MT/s", b.RamModules[0]);
        Assert.True(b.TpmPresent && b.SecureBoot && b.UefiMode);
    }

    [Fact]
    public async Task FixesScanListsAnAppliedTweakThatFellBack()
    {
        using var svc = new Service();
        // Both tweaks are applied first, so the scan finds nothing while the registry still
        // matches them.
        var applied = await Service.Send("tweaks.apply", "net.throttling", "sysmain.off");
        Assert.All(applied.Results, r => Assert.Equal("applied", r.Status));
        Assert.Empty((await Service.Send("fixes.scan")).Findings);

        var registry = svc.State("registry.json");
        // Setting NetworkThrottlingIndex to "10" undoes net.throttling alone. The scan must then
        // report exactly that tweak, titled "network throttling off", while sysmain.off stays in
        // place.
        registry["keys"]![@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile"]!["NetworkThrottlingIndex"]!["data"] = "10";
        svc.SetState("registry.json", registry);
        var finding = Assert.Single((await Service.Send("fixes.scan")).Findings);
        Assert.Equal(("net.throttling", "Netzwerk-Drosselung aus"), (finding.Id, finding.Title));
    }
}
