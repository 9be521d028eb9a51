// Stand-in support (Linux only, not part of the product): where the Windows stand-ins keep
// their state. One folder, TELVORIX_STUBS (default /tmp/telvorix-stubs); each file in it is
// seeded on first use from the data file of the same name in stubs/windows.
namespace Telvorix.Stubs;

internal static class StubState
{
    public static readonly object Gate = new();

    public static string Folder =>
        Environment.GetEnvironmentVariable("TELVORIX_STUBS") is { Length: > 0 } folder ? folder : "/tmp/telvorix-stubs";

    public static string Path(string name)
    {
        Directory.CreateDirectory(Folder);
        var path = System.IO.Path.Combine(Folder, name);
        if (!File.Exists(path))
            File.Copy(System.IO.Path.Combine(AppContext.BaseDirectory, "stubs", name), path);
        return path;
    }

    public static void Write(string name, string text)
    {
        var path = Path(name);
        File.WriteAllText(path + ".tmp", text);
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
