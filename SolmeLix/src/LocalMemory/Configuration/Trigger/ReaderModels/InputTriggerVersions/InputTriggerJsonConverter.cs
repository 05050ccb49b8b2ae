/*
 * Resolves the version number read from stored JSON to the input-trigger reader model for that
 * layout; version 1 is the only one handled.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.Utils;

namespace SolmeLix.LocalMemory.Configuration.Trigger.ReaderModels.InputTriggerVersions
{
    internal class InputTriggerJsonConverter : VersionedJsonReadConverter<InputTrigger>
    {
        protected override VersionedJsonModel<InputTrigger> GetVersionedModel(int modelVersion)
        {
            switch (modelVersion)
            {
                case InputTriggerV1.VERSION:
                    return new InputTriggerV1();

                default:
                    // Any other number throws, so the read fails.
                    throw GetUnknownVersionException(modelVersion);
            }
        }
    }
}
