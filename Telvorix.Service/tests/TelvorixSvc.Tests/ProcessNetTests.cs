using System.Diagnostics;
using Telvorix.Core;
using Xunit;

namespace Telvorix.Service.Tests;

public class ProcessNetTests
{
    /// <summary>
    /// The second argument travels in Priority whatever the command is: a priority class name, or
    /// an affinity mask such as "0x1".
    /// </summary>
    private static Task<IpcResponse> Proc(string cmd, int pid, string? priority = null) =>
        Service.Send(new IpcRequest { Cmd = cmd, Pid = pid, Priority = priority });

    [Fact]
    public async Task ProcessIsListedChangedAndEnded()
    {
        using var svc = new Service();
        // A 60-second sleep outlives the test. The service ends it through proc.kill, and the
        // using only releases the handle.
        using var sleeper = Process.Start("sleep", "60");

        // Assert.Single both finds the sleeper in the list and fails if its PID appears more than
        // once.
        var info = Assert.Single((await Service.Send("proc.list")).Processes, p => p.Pid == sleeper.Id);
        Assert.Equal(("sleep", "Normal", false), (info.Name, info.Priority, info.Protected));
        // FullName normalises both paths before comparing them.
        Assert.Equal(new FileInfo("/usr/bin/sleep").FullName, new FileInfo(info.Path!).FullName);

        Assert.True((await Proc("proc.priority", sleeper.Id, "BelowNormal")).Ok);
        Assert.True((await Proc("proc.affinity", sleeper.Id, "0x1")).Ok);
        // Refresh drops the cached process details, so PriorityClass and ProcessorAffinity are
        // read again after the service changed them.
        sleeper.Refresh();
        Assert.Equal(ProcessPriorityClass.BelowNormal, sleeper.PriorityClass);
        Assert.Equal(1, (long)sleeper.ProcessorAffinity);

        Assert.True((await Proc("proc.kill", sleeper.Id)).Ok);
        // WaitForExit(5000) returns false if the process is still running after five seconds.
        Assert.True(sleeper.WaitForExit(5000));
    }

    [Fact]
    public async Task ProcessesThatEndDuringTheListAreLeftOut()
    {
        using var svc = new Service();
        // Five sleeps of 0.1 s end around the time of the listing. The reply must still be Ok and
        // hold none of their PIDs, so a process vanishing mid-list must not fail the command.
        var brief = Enumerable.Range(0, 5).Select(_ => Process.Start("sleep", "0.1")).ToList();

        var r = await Service.Send("proc.list");
        Assert.True(r.Ok, r.Error);
        Assert.DoesNotContain(r.Processes, p => brief.Any(b => b.Id == p.Pid));
        brief.ForEach(b => b.Dispose());
    }

    [Fact]
    public async Task ProtectedAndMissingProcessesAreRefused()
    {
        using var svc = new Service();
        // The service's own process must be listed and flagged protected. Killing it is refused
        // with an error containing "ist geschützt", and the process keeps running.
        var self = Assert.Single((await Service.Send("proc.list")).Processes, p => p.Pid == svc.Process.Id);
        Assert.True(self.Protected);
        var r = await Proc("proc.kill", svc.Process.Id);
        Assert.False(r.Ok);
        Assert.Contains("ist geschützt", r.Error);
        Assert.False(svc.Process.HasExited);

        // A PID that does not exist is refused with the German message "process 999999 does not
        // exist".
        r = await Proc("proc.priority", 999_999, "High");
        Assert.Equal("Prozess 999999 gibt es nicht", r.Error);
    }

    [Fact]
    public async Task AdaptersIncludeLoopback()
    {
        using var svc = new Service();
        Assert.Contains((await Service.Send("net.adapters")).Adapters, a => a.Type == "Loopback" && a.Name == "lo");
    }

    [Fact]
    public async Task PingsReachThisMachine()
    {
        using var svc = new Service();
        var scan = (await Service.Send("net.scan")).Pings;
        // net.scan pings the configured targets in Env order, and each is labelled with its
        // configured name. Both hosts are loopback addresses, so every ping succeeds with no loss.
        Assert.Equal(new[] { ("Cloudflare", "127.0.0.1"), ("Google", "127.0.0.2") }, scan.Select(p => (p.Target, p.Host)));
        Assert.All(scan, p => Assert.True(p.Ok && p.LossPercent == 0));

        var ping = Assert.Single((await Service.Send(new IpcRequest { Cmd = "net.ping", Name = "127.0.0.1" })).Pings);
        Assert.True(ping.Ok && ping.LossPercent == 0);

        // Only the count and the ordering are checked, with the lower median first.
        var plan = (await Service.Send("net.plan")).Pings;
        Assert.Equal(2, plan.Count);
        Assert.True(plan[0].MedianMs <= plan[1].MedianMs);
    }

    [Fact]
    public async Task DnsServersAreSetAndReset()
    {
        using var svc = new Service();
        Assert.True((await Service.Send(new IpcRequest { Cmd = "net.dns", Name = "Ethernet", Priority = "127.0.0.1, 127.0.0.2" })).Ok);
        Assert.Equal("[\"127.0.0.1\",\"127.0.0.2\"]", svc.State("dns.json")["Ethernet"]!.ToJsonString());
        // "auto" removes the adapter's entry from dns.json entirely.
        Assert.True((await Service.Send(new IpcRequest { Cmd = "net.dns", Name = "Ethernet", Priority = "auto" })).Ok);
        Assert.Null(svc.State("dns.json")["Ethernet"]);
    }
}
