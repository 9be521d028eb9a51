/*
 * Shared request and response shapes for inter-process messages, with reply payloads in small
 * record-like classes. Each type is a bag of settable properties with no behaviour of its own.
 * Strings start empty and collections start as empty instances, so an object built without setting
 * them still has non-null values. Nullable properties are the only ones left null by default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telvorix.Core;

/// <summary>
/// One request type serves every command: Cmd holds the command text and the remaining properties
/// are arguments that a given command may or may not read.
/// </summary>
public sealed class IpcRequest
{
    public string? Name { get; set; }
    /// <summary>
    /// Both arrays start as Array.Empty, so iterating them never needs a null check, even when a
    /// request never assigns them.
    /// </summary>
    public string[] TweakIds { get; set; } = Array.Empty<string>();
    public string[] Ids { get; set; } = Array.Empty<string>();
    public string Id { get; set; } = "";
    public string Cmd { get; set; } = "";
    public string? PlanToken { get; set; }
    public bool Applied { get; set; }
    public string? Previous { get; set; }
    public int Pid { get; set; }
    public string? Priority { get; set; }
    /// <summary>
    /// Defaults to true, so a request has to set it to false explicitly to get the other behaviour.
    /// </summary>
    public bool ToRecycleBin { get; set; } = true;
}

/// <summary>
/// One response type carries fields for every kind of reply. Any field that isn't set keeps its
/// empty collection, empty string, false or zero rather than null, except the nullable members.
/// </summary>
public sealed class IpcResponse
{
    public string Id { get; set; } = "";
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public List<TweakResult> Results { get; set; } = new();
    public Dictionary<string, bool> State { get; set; } = new();
    public Dictionary<string, bool> Satisfied { get; set; } = new();
    public List<string> Unverifiable { get; set; } = new();
    public Dictionary<string, string> NotApplicable { get; set; } = new();
    public bool StateLost { get; set; }
    public string? KatalogHerkunft { get; set; }
    public List<Tweak> Catalog { get; set; } = new();
    public List<PackageInfo> Packages { get; set; } = new();
    public List<CleanTarget> Targets { get; set; } = new();
    /// <summary>
    /// Typed long because a byte total can pass int's limit of about 2 GiB.
    /// </summary>
    public long FreedBytes { get; set; }
    public BiosInfo? Bios { get; set; }
    public List<ProcessInfo> Processes { get; set; } = new();
    public List<AdapterInfo> Adapters { get; set; } = new();
    public List<PingResult> Pings { get; set; } = new();
    public List<Finding> Findings { get; set; } = new();
    public List<RestorePointInfo> RestorePoints { get; set; } = new();
    public string? ServerUrl { get; set; }
    public string? Previous { get; set; }
}

public sealed class BiosInfo
{
    public string Board { get; set; } = "";
    public string BoardVendor { get; set; } = "";
    public string BiosVersion { get; set; } = "";
    public string BiosDate { get; set; } = "";
    public string Cpu { get; set; } = "";
    public bool SecureBoot { get; set; }
    public bool TpmPresent { get; set; }
    public bool UefiMode { get; set; }
    /// <summary>
    /// Both RAM speeds are plain ints and stay 0 when not filled in.
    /// </summary>
    public int RamConfiguredMhz { get; set; }
    public int RamRatedMhz { get; set; }
    public List<string> RamModules { get; set; } = new();
}

public sealed class ProcessInfo
{
    public int Pid { get; set; }
    public string Name { get; set; } = "";
    public string? Title { get; set; }
    public string Priority { get; set; } = "";
    public long MemoryBytes { get; set; }
    public double CpuPercent { get; set; }
    public bool IsGame { get; set; }
    public bool Protected { get; set; }
    public string? Path { get; set; }
}

public sealed class PingResult
{
    public string Target { get; set; } = "";
    public string Host { get; set; } = "";
    /// <summary>
    /// MedianMs, JitterMs and LossPercent all default to 0. Ok is a separate flag, so zeros alone
    /// don't tell a measured result from an unset one.
    /// </summary>
    public int MedianMs { get; set; }
    public int JitterMs { get; set; }
    public int LossPercent { get; set; }
    public bool Ok { get; set; }
}

public sealed class TweakResult
{
    public string TweakId { get; set; } = "";
    public string Status { get; set; } = "";
    public string? Message { get; set; }
}

public sealed class CleanTarget
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Group { get; set; } = "";
    public string Risk { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> Paths { get; set; } = new();
    /// <summary>
    /// A target built without setting this flag counts as on.
    /// </summary>
    public bool DefaultOn { get; set; } = true;
    /// <summary>
    /// SizeBytes and FileCount start at 0 until assigned.
    /// </summary>
    public long SizeBytes { get; set; }
    public int FileCount { get; set; }
}

public sealed class PackageInfo
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Version { get; set; } = "";
}

public sealed class AdapterInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Type { get; set; } = "";
    public bool Up { get; set; }
    /// <summary>
    /// Kept as long, in line with the other size-like counters in this file.
    /// </summary>
    public long SpeedMbps { get; set; }
    public List<string> DnsServers { get; set; } = new();
}

public sealed class Finding
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
}

public sealed class RestorePointInfo
{
    public int Sequence { get; set; }
    public string Description { get; set; } = "";
    /// <summary>
    /// Left unassigned, this holds default(DateTime), which is DateTime.MinValue.
    /// </summary>
    public DateTime Created { get; set; }
}
