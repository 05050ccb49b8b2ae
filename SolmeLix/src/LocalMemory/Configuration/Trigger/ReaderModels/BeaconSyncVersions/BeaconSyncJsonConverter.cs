/*
 * Picks the BeaconSync reader model from the stored Version: 1 gives BeaconSyncV1, and any other
 * number throws a JsonException naming it.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.Utils;
using Newtonsoft.Json;

namespace SolmeLix.LocalMemory.Configuration.Trigger.ReaderModels.BeaconSyncVersions;

internal class BeaconSyncJsonConverter : VersionedJsonReadConverter<BeaconSync>
{
    protected override VersionedJsonModel<BeaconSync> GetVersionedModel(int modelVersion) => modelVersion switch
    {
        1 => new BeaconSyncV1(),
        _ => throw GetUnknownVersionException(modelVersion)
    };
}
