/*
 * Reads, writes and deletes a stored array of sensor info, or creates it when blank; the type
 * parameter fixes which SensorInfo subtype is stored.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SensorInfoLocalMem;
using SolmeLix.Utils.Trigno.MemoryManager;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem
{
    internal interface ISystemStateSerializer<SensorInfoApi> where SensorInfoApi : SensorInfo
    {
        SensorInfoApi[] Read();

        void Write(SensorInfoApi[] sensors);

        void Delete();

        void CreateIfBlank();
    }
}
