/*
 * JSON models carry a read-only Version with serialization order -1.
 */
using Newtonsoft.Json;

namespace SolmeLix.LocalMemory.Configuration.Json
{
    internal interface IVersionedModel
    {
        [JsonProperty(Order = -1)]
        int Version { get; }
    }
}
