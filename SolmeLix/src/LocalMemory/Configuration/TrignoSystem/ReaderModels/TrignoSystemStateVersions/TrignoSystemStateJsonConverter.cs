/*
 * Maps a stored Trigno system-state model version to its reader model: only version 1 is known and
 * yields TrignoSystemStateV1, and any other version throws. DeviceSystemStateStorage adds this
 * converter for every sensor-info type it stores.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SystemStateLocalMem;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.ReaderModels.TrignoSystemStateVersions
{
    internal class TrignoSystemStateJsonConverter : VersionedJsonReadConverter<TrignoSystemStateLocalMemory>
    {
        protected override VersionedJsonModel<TrignoSystemStateLocalMemory> GetVersionedModel(int modelVersion)
        {
            switch (modelVersion)
            {
                case 1:
                    return new ReaderModels.TrignoSystemStateV1();
                default:
                    throw GetUnknownVersionException(modelVersion);
            }
        }
    }
}
