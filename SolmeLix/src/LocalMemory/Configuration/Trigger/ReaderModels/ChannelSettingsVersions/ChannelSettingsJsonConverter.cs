/*
 * Maps the version number found in stored JSON to the reader model that can parse channel settings
 * saved in that layout.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.Utils;

namespace SolmeLix.LocalMemory.Configuration.Trigger.ReaderModels.ChannelSettingsVersions
{
    internal class ChannelSettingsJsonConverter : VersionedJsonReadConverter<TriggerChannelSettings>
    {
        protected override VersionedJsonModel<TriggerChannelSettings> GetVersionedModel(int modelVersion)
        {
            switch (modelVersion)
            {
                case ChannelSettingsV1.VERSION:
                    return new ChannelSettingsV1();

                default:
                    // Any number other than 1 ends the read by throwing the exception built for
                    // that version.
                    throw GetUnknownVersionException(modelVersion);
            }
        }
    }
}
