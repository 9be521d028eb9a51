// Stand-in for the signed-in Windows user (System.Security.Principal.WindowsIdentity) on Linux,
// not part of the product: the user running the service is S-1-5-21-1000-1000-1000-1001, whose
// ProfileList entry in the registry stand-in points at %HOME%.
namespace System.Security.Principal;

internal sealed class WindowsIdentity
{
    public sealed record Sid(string Value);

    public Sid? User { get; } = new("S-1-5-21-1000-1000-1000-1001");

    public static WindowsIdentity GetCurrent() => new();
}
