/*
 * Chooses the reader model for a stored Trigno sensor-info entry by its model version number: 1, 2
 * and 3 map to TrignoSensorInfoV1, V2 and V3, and any other number throws the exception from
 * GetUnknownVersionException. Each of these reader models converts itself to the current
 * TrignoSensorInfoLocalMemory.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SensorInfoLocalMem;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.ReaderModels.TrignoSensorInfoVersions
{
    internal class TrignoSensorInfoJsonConverter : VersionedJsonReadConverter<TrignoSensorInfoLocalMemory>
    {
        protected override VersionedJsonModel<TrignoSensorInfoLocalMemory> GetVersionedModel(int modelVersion)
        {
            switch (modelVersion)
            {
                case 1:
                    return new TrignoSensorInfoV1();
                case 2: 
                    return new TrignoSensorInfoV2();
                case 3:
                    return new TrignoSensorInfoV3();
                default:
                    throw GetUnknownVersionException(modelVersion);
            }
        }
    }
}
