/*
 * Tests the tweak commands: the catalog, the per-tweak state, marking and reading previous values,
 * the server address, unknown commands, and the persistence of applied state. Each test uses a
 * fresh Service, whose constructor deletes the state file and its .bak. Start and Restart leave
 * those files alone, so state carries over a restart within one test.
 */
using Telvorix.Core;
using Xunit;

namespace Telvorix.Service.Tests;

public class TweakCommandTests
{
    [Fact]
    public async Task CatalogComesFromTheBundledFile()
    {
        using var svc = new Service();
        var r = await Service.Send("tweaks.catalog");
        Assert.True(r.Ok, r.Error);
        // Service.Send puts the command name into Id as well, and the reply echoes it back.
        Assert.Equal("tweaks.catalog", r.Id);
        // Env sets no Server__Url by default, so the catalog comes from the bundled file, reported
        // as "lokal".
        Assert.Equal("lokal", r.KatalogHerkunft);
        Assert.Contains(r.Catalog, t => t.Id == "sysmain.off" && t.Apply[0].Type == "service");
        // The count of 12 tracks the bundled catalog and must change along with it.
        Assert.Equal(12, r.Catalog.Count);
    }

    [Fact]
    public async Task StateTellsAppliedSatisfiedUncheckedAndNotApplicable()
    {
        using var svc = new Service();
        var r = await Service.Send("tweaks.state");
        Assert.True(r.Ok, r.Error);
        // Nothing is applied on a fresh state, so every State value is false.
        Assert.All(r.State.Values, Assert.False);
        Assert.False(r.Satisfied["sysmain.off"]);
        Assert.False(r.Satisfied["svchost.split"]);
        // No display session behind the service: the refresh probe cannot answer.
        Assert.Contains("xbox.save.off", r.Unverifiable);
        // The stand-in machine has 16 GB.
        Assert.Equal("Braucht mindestens 32 GB Arbeitsspeicher, eingebaut sind 16 GB", r.NotApplicable["svchost.split"]);
        // svchost.split is the only tweak that does not apply.
        Assert.Single(r.NotApplicable);
        Assert.False(r.StateLost);
    }

    [Fact]
    public async Task MarkRecordsASessionTweakAndPreviousReadsItBack()
    {
        using var svc = new Service();
        var r = await Service.Send(new IpcRequest { Cmd = "tweaks.mark", TweakIds = new[] { "display.maxhz" }, Applied = true, Previous = "60" });
        Assert.True(r.Ok, r.Error);
        Assert.True(r.State["display.maxhz"]);
        Assert.Equal("60", (await Service.Send("tweaks.previous", "display.maxhz")).Previous);

        r = await Service.Send(new IpcRequest { Cmd = "tweaks.mark", TweakIds = new[] { "display.maxhz" }, Applied = false });
        Assert.False(r.State["display.maxhz"]);
        Assert.Null((await Service.Send("tweaks.previous", "display.maxhz")).Previous);
    }

    [Fact]
    public async Task ServerInfoGivesTheConfiguredAddress()
    {
        using var svc = new Service();
        // With no Server__Url the address is empty. After a restart with the new Env, the trailing
        // slash is trimmed.
        Assert.Equal("", (await Service.Send("server.info")).ServerUrl);
        svc.Env["Server__Url"] = "http://127.0.0.1:5999/";
        svc.Restart();
        Assert.Equal("http://127.0.0.1:5999", (await Service.Send("server.info")).ServerUrl);
    }

    [Fact]
    public async Task UnknownCommandIsRefused()
    {
        using var svc = new Service();
        var r = await Service.Send("tweaks.frobnicate");
        Assert.False(r.Ok);
        // The German message reads "Unknown command:" followed by the command.
        Assert.Equal("Unbekannter Befehl: tweaks.frobnicate", r.Error);
    }

    [Fact]
    public async Task StateSurvivesARestartAndIsReportedLostWhenUnreadable()
    {
        using var svc = new Service();
        await Service.Send(new IpcRequest { Cmd = "tweaks.mark", TweakIds = new[] { "display.maxhz" }, Applied = true, Previous = "60" });
        // The state file holds indented camelCase JSON, as the space after the colon shows.
        Assert.Contains("\"tweakId\": \"display.maxhz\"", File.ReadAllText(Service.StateFile));
        // Restart does not delete the state file, so the mark must be read back from disk.
        svc.Restart();
        Assert.True((await Service.Send("tweaks.state")).State["display.maxhz"]);

        svc.Stop();
        // Both the main file and the backup are corrupt. The service must still start, report
        // StateLost, and treat every tweak as not applied.
        File.WriteAllText(Service.StateFile, "{ kaputt");
        File.WriteAllText(Service.StateFile + ".bak", "[ kaputt");
        svc.Start();
        var r = await Service.Send("tweaks.state");
        Assert.True(r.StateLost);
        Assert.False(r.State["display.maxhz"]);
    }
}
