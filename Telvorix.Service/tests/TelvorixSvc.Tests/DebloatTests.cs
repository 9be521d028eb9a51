using Telvorix.Core;
using Xunit;

namespace Telvorix.Service.Tests;

public class DebloatTests
{
    private static async Task<string[]> Scan() =>
        (await Service.Send("debloat.scan")).Packages.Select(p => p.Id).ToArray();

    [Fact]
    public async Task ScanListsOnlyInstalledAppsFromTheList()
    {
        using var svc = new Service();
        var r = await Service.Send("debloat.scan");
        Assert.True(r.Ok, r.Error);
        Assert.Equal(new[] { "Microsoft.BingNews", "Microsoft.BingWeather", "Microsoft.GetHelp", "Microsoft.ZuneVideo" }, r.Packages.Select(p => p.Id));
        Assert.Equal(("Nachrichten", "4.55.62231.0"), (r.Packages[0].Title, r.Packages[0].Version));
    }

    [Fact]
    public async Task RemoveTakesAnAppOffAndSkipsWhatIsNotListedOrInstalled()
    {
        using var svc = new Service();
        var r = await Service.Send(new IpcRequest { Cmd = "debloat.remove", Ids = new[] { "Microsoft.BingNews", "Microsoft.WindowsCalculator", "Microsoft.People" } });
        Assert.Equal(new[] { "removed", "skipped", "skipped" }, r.Results.Select(x => x.Status));
        Assert.Equal(new[] { "Microsoft.BingWeather", "Microsoft.GetHelp", "Microsoft.ZuneVideo" }, r.Packages.Select(p => p.Id));
        Assert.Equal(r.Packages.Select(p => p.Id), await Scan());
        Assert.NotNull(svc.State("appx.json")["Microsoft.WindowsCalculator"]);
    }
}
