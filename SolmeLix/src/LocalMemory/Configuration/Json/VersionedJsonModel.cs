/*
 * Base for versioned JSON models: each stores its fixed Version and converts itself to the latest
 * model.
 */
namespace SolmeLix.LocalMemory.Configuration.Json;

internal abstract class VersionedJsonModel<TLatestModel> : IVersionedModel
{
    public int Version { get; }
    internal abstract TLatestModel ConvertToLatestModelVersion();

    public VersionedJsonModel(int version)
    {
        Version = version;
    }
}
