/*
 * Data shapes for tweak definitions and for snapshots of what a tweak replaced. A Tweak carries
 * optional requirements and a list of actions, and a TweakSnapshot pairs a tweak id, an apply time
 * and a hash with the previous values it captured. Initializers keep the strings and lists
 * non-null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telvorix.Core
{
    public sealed class Tweak
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public string Category { get; set; } = "Performance";
        public string Tab { get; set; } = "Recommended";
        public string Evidence { get; set; } = "";
        public string Plan { get; set; } = "free";
        public bool NeedsRestart { get; set; }
        public int ScoreWeight { get; set; } = 10;
        /// <summary>
        /// This is the only nullable reference member of Tweak, so missing requirements stay null
        /// rather than becoming an empty object.
        /// </summary>
        public TweakRequires? Requires { get; set; }
        public List<TweakAction> Apply { get; set; } = new();
    }

    public sealed class TweakRequires
    {
        public int? MinRamGb { get; set; }
        public string? SystemDrive { get; set; }
        public int? MinBuild { get; set; }
    }

    public sealed class TweakAction
    {
        /// <summary>
        /// Every member besides Type is nullable, and nothing here checks which of them are set for
        /// a given Type.
        /// </summary>
        public string Type { get; set; } = "";

        public string? Hive { get; set; }
        public string? Key { get; set; }
        public string? Where { get; set; }
        public string? Name { get; set; }
        public string? Kind { get; set; }
        public string? Value { get; set; }

        public string? Args { get; set; }
        public double? Ms { get; set; }
    }

    public sealed class PreviousValue
    {
        /// <summary>
        /// This defaults to "reg" when not assigned, while TweakAction.Type defaults to empty.
        /// </summary>
        public string Type { get; set; } = "reg";
        public string? Hive { get; set; }
        public string? Key { get; set; }
        public string? Name { get; set; }
        public string? Kind { get; set; }
        public string? Value { get; set; }
        public bool KeyExisted { get; set; }
    }

    public sealed class TweakSnapshot
    {
        public string TweakId { get; set; } = "";
        public System.DateTimeOffset AppliedAt { get; set; }
        public string ActionsHash { get; set; } = "";
        public List<PreviousValue> Previous { get; set; } = new();
    }
}
