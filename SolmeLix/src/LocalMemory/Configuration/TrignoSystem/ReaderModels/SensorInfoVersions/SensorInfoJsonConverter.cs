/*
 * Chooses the reader for a stored sensor record by its version: 1 gives SensorInfoV1, 2 gives
 * SensorInfoV2, and any other number throws the base class's unknown-version exception.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.ReaderModels.SensorInfoVersions
{
    internal class SensorInfoJsonConverter : VersionedJsonReadConverter<SensorInfo>
    {
        protected override VersionedJsonModel<SensorInfo> GetVersionedModel(int modelVersion)
        {
            switch (modelVersion)
            {
                case 1:
                    return new SensorInfoV1();
                case 2:
                    return new SensorInfoV2();
                default:
                    throw GetUnknownVersionException(modelVersion);
            }
        }
    }
}
