using Telvorix.Core;
using Xunit;

namespace Telvorix.Service.Tests;

public class KatalogSyncTests
{
    private const string Good = """{ "id": "server.nagle", "title": "Vom Server", "apply": [ { "type": "registry", "hive": "HKLM", "key": "SOFTWARE\\Telvorix", "name": "Nagle", "kind": "dword", "value": "1" } ] }""";

    private static Task<IpcResponse> Sync() =>
        Service.Send(new IpcRequest { Id = "sync", Cmd = "katalog.sync", PlanToken = "plan-token" });

    [Fact]
    public async Task SignedCatalogueReplacesTheBundledOne()
    {
        using var server = new Server($"[{Good}]");
        using var svc = server.StartService();
        var r = await Sync();
        Assert.True(r.Ok, r.Error);
        Assert.Equal("server", r.KatalogHerkunft);
        Assert.Equal("server.nagle", Assert.Single(r.Catalog).Id);
        Assert.Equal("server", (await Service.Send("tweaks.catalog")).KatalogHerkunft);
    }

    [Fact]
    public async Task ChangedBytesOrNoKeyLeaveTheBundledCatalogue()
    {
        using var server = new Server($"[{Good}]");
        using (server.StartService(withKey: false))
        {
            var r = await Sync();
            Assert.Equal("lokal", r.KatalogHerkunft);
            Assert.Equal(12, r.Catalog.Count);
        }

        File.WriteAllText(server.Katalog, $"[{Good.Replace("\"1\"", "\"0\"")}]");
        using var svc = server.StartService();
        var changed = await Sync();
        Assert.Equal("lokal", changed.KatalogHerkunft);
        Assert.Equal(12, changed.Catalog.Count);
        Assert.True(svc.Logged("Signatur des Server-Katalogs stimmt nicht"));
    }

    [Fact]
    public async Task RowsThatFailVettingAreDroppedAndTheRestTaken()
    {
        var rows = new[]
        {
            Good,
            Good.Replace("Vom Server", "Doppelt"),
            """{ "id": "bad.type", "title": "Typ", "apply": [ { "type": "format", "args": "C:" } ] }""",
            """{ "id": "bad.field", "title": "Feld", "apply": [ { "type": "service", "name": "SysMain" } ] }""",
            """{ "id": "bad.hive", "title": "Hive", "apply": [ { "type": "registry", "hive": "HKCR", "key": "x", "name": "y", "kind": "dword", "value": "1" } ] }""",
            """{ "id": "server.timer", "title": "Timer", "apply": [ { "type": "timerres", "ms": 1 } ] }""",
        };
        using var server = new Server("[" + string.Join(",", rows) + "]");
        using var svc = server.StartService();
        var r = await Sync();
        Assert.Equal("server", r.KatalogHerkunft);
        Assert.Equal(new[] { "server.nagle", "server.timer" }, r.Catalog.Select(t => t.Id));
        Assert.Equal("Vom Server", r.Catalog[0].Title);
        Assert.True(svc.Logged("4 von 6 Tweaks waren fehlerhaft"));
    }
}
