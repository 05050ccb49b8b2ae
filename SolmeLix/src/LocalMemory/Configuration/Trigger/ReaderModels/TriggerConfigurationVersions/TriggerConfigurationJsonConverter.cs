/*
 * Entry point for reading a whole trigger configuration: the version number in stored JSON selects
 * the reader model, and only version 1 is supported.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Triggers;

namespace SolmeLix.LocalMemory.Configuration.Trigger.ReaderModels.TriggerConfigurationVersions
{
    internal class TriggerConfigurationJsonConverter : VersionedJsonReadConverter<CentroTriggerConfiguration>
    {
        protected override VersionedJsonModel<CentroTriggerConfiguration> GetVersionedModel(int modelVersion)
        {
            switch (modelVersion)
            {
                case TriggerConfigurationV1.VERSION:
                    return new TriggerConfigurationV1();

                default:
                    // An unrecognised number throws instead of returning a model.
                    throw GetUnknownVersionException(modelVersion);
            }
        }
    }
}
