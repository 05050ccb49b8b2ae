/*
 * Interfaces for a device pipeline's identifier, source types, license and key, a factory that
 * resolves one by SourceType and pipeline identifier, and file saving.
 */
using EventData = SolmeLix.Transforms.EventData;

namespace SolmeLix.EvrelixDevices
{
    public interface IEvrelixDevice
    {
        public string PipelineIdentifier { get; }
        public object SourceTemplate { get; }

        public List<SourceType> CurrentSourceTypes { get; }
        public string License { get; set; }

        public string Key { get; set; }
    }

    public interface IDeviceSource
    {
        IEvrelixDevice GetDataSource(SourceType type, string uniquePipelineIdentifier);
    }

    /// <summary>
    /// Values are pinned at 0 to 4, so reordering members keeps their numbers; the simulated source
    /// sets its DSType to SIMULATED.
    /// </summary>
    public enum SourceType
    {
        SIMULATED = 0,
        TRIGNO_BT = 1,
        TRIGNO_RF = 2,
        TRIGNO_LINK = 3,
        UNDEFINED = 4,
    }

    public interface IFileThing
    {
        void SaveFile(string path);
        void SaveBytes(byte[,] data);

        void SaveBytes(byte[] data, string checksum);
    }
}
