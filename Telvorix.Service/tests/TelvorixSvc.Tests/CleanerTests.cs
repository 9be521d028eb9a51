using Telvorix.Core;
using Xunit;

namespace Telvorix.Service.Tests;

public class CleanerTests
{
    private static string Put(Service svc, string relative, int bytes)
    {
        var path = Path.Combine(svc.Home, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    private static Task<IpcResponse> Clean(bool toRecycleBin, params string[] ids) =>
        Service.Send(new IpcRequest { Cmd = "cleaner.clean", Ids = ids, ToRecycleBin = toRecycleBin });

    [Fact]
    public async Task ScanListsFilledTargetsLargestFirst()
    {
        using var svc = new Service();
        Put(svc, "AppData/Local/Temp/a.tmp", 2000);
        Put(svc, "AppData/Local/Temp/sub/b.tmp", 1000);
        Put(svc, "AppData/Roaming/discord/Cache/data_1", 1500);
        Put(svc, "AppData/Local/D3DSCache/shader.bin", 100);
        // Only *cache*.db in the Explorer folder itself counts.
        Put(svc, "AppData/Local/Microsoft/Windows/Explorer/thumbcache_256.db", 700);
        Put(svc, "AppData/Local/Microsoft/Windows/Explorer/iconcache_32.db", 50);
        Put(svc, "AppData/Local/Microsoft/Windows/Explorer/ExplorerStartupLog.etl", 5000);
        Put(svc, "AppData/Local/Microsoft/Windows/Explorer/alt/thumbcache_96.db", 5000);
        // A subfolder the service may not read is left out, not the end of the scan.
        var gesperrt = Path.GetDirectoryName(Put(svc, "AppData/Local/Temp/gesperrt/c.tmp", 400))!;
        File.SetUnixFileMode(gesperrt, UnixFileMode.None);

        var r = await Service.Send("cleaner.scan");
        Assert.True(r.Ok, r.Error);
        Assert.Equal(new[] { "temp.user", "discord.cache", "win.thumbs", "gpu.shadercache" }, r.Targets.Select(t => t.Id));
        Assert.Equal((3000L, 2), (r.Targets[0].SizeBytes, r.Targets[0].FileCount));
        Assert.Equal((750L, 2), (r.Targets[2].SizeBytes, r.Targets[2].FileCount));
        Assert.False(r.Targets[3].DefaultOn);
    }

    [Fact]
    public async Task CleanToTheRecycleBinFreesTheBytesAndEmptyingItRemovesThem()
    {
        using var svc = new Service();
        var a = Put(svc, "AppData/Local/Temp/a.tmp", 2000);
        var b = Put(svc, "AppData/Local/Temp/sub/b.tmp", 1000);

        var r = await Clean(true, "temp.user");
        Assert.True(r.Ok, r.Error);
        Assert.Equal(3000, r.FreedBytes);
        Assert.False(File.Exists(a) || File.Exists(b));
        Assert.False(Directory.Exists(Path.GetDirectoryName(b)));
        var bin = Assert.Single((await Service.Send("cleaner.scan")).Targets);
        Assert.Equal(("win.recyclebin", 3000L, 2), (bin.Id, bin.SizeBytes, bin.FileCount));

        Assert.Equal(3000, (await Clean(true, "win.recyclebin")).FreedBytes);
        Assert.Empty((await Service.Send("cleaner.scan")).Targets);
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(svc.Stubs, "recyclebin")));
    }

    [Fact]
    public async Task CleanWithoutRecycleBinDeletesOutrightAndAnUnknownIdNothing()
    {
        using var svc = new Service();
        var a = Put(svc, "AppData/Local/Temp/a.tmp", 2000);
        var cache = Put(svc, "AppData/Roaming/discord/Cache/data_1", 1500);

        var r = await Clean(true, "discord.data", "../../Temp");
        Assert.Equal(0, r.FreedBytes);
        Assert.True(File.Exists(a) && File.Exists(cache));

        r = await Clean(false, "temp.user");
        Assert.Equal(2000, r.FreedBytes);
        Assert.False(File.Exists(a));
        Assert.Equal("discord.cache", Assert.Single((await Service.Send("cleaner.scan")).Targets).Id);
    }
}
