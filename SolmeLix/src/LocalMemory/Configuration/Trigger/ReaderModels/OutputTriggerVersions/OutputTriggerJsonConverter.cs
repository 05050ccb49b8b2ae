/*
 * Chooses the output-trigger reader model by the version number in stored JSON; version 1 yields
 * an OutputTriggerV1.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.Utils;

namespace SolmeLix.LocalMemory.Configuration.Trigger.ReaderModels.OutputTriggerVersions
{
    internal class OutputTriggerJsonConverter : VersionedJsonReadConverter<OutputTrigger>
    {
        protected override VersionedJsonModel<OutputTrigger> GetVersionedModel(int modelVersion)
        {
            switch (modelVersion)
            {
                case OutputTriggerV1.VERSION:
                    return new OutputTriggerV1();

                default:
                    // Every other version number aborts the read with an unknown-version
                    // exception.
                    throw GetUnknownVersionException(modelVersion);
            }
        }
    }
}
