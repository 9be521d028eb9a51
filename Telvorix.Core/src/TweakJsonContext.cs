using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telvorix.Core
{
    [JsonSerializable(typeof(List<Tweak>))]
    [JsonSerializable(typeof(List<TweakSnapshot>))]
    public partial class TweakJsonContext : JsonSerializerContext { }
}
