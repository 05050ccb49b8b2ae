/*
 * Reader for version 1 of the stored system state. After it is filled, the sensor list is wrapped
 * unchanged in a TrignoSystemState.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models;
using System.Collections.Generic;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.ReaderModels.TrignoSystemStateVersions
{
    internal class TrignoSystemStateV1 : VersionedJsonModel<TrignoSystemState>
    {
        private const int VERSION = 1;

        public TrignoSystemStateV1() : base(VERSION)
        {
        }

        /// <summary>
        /// Elements are typed as SensorInfo, so each record goes through the sensor converter
        /// registered with the reader settings.
        /// </summary>
        public List<SensorInfo> Sensors { get; set; }

        internal override TrignoSystemState ConvertToLatestModelVersion()
        {
            return new TrignoSystemState(Sensors);
        }
    }
}
