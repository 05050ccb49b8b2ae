/*
 * Chooses the reader model for a stored Link sensor-info entry by its model version number:
 * version 1 maps to LinkSensorInfoV1, and any other number, including 0 or a negative value,
 * throws the exception built by GetUnknownVersionException.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SensorInfoLocalMem;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.ReaderModels.LinkSensorInfoVersions
{
    internal class LinkSensorInfoJsonConverter : VersionedJsonReadConverter<LinkSensorInfoLocalMemory>
    {
        protected override VersionedJsonModel<LinkSensorInfoLocalMemory> GetVersionedModel(int modelVersion)
        {
            switch (modelVersion)
            {
                case 1:
                    return new LinkSensorInfoV1();
                default:
                    throw GetUnknownVersionException(modelVersion);
            }
        }
    }
}
