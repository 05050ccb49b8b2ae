/*
 * Maps a stored Link system-state model version to its reader model: only version 1 is known and
 * yields LinkSystemStateV1, and any other number throws. Supporting a new version means adding a
 * case here that returns its reader model.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SystemStateLocalMem;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem.ReaderModels.LinkSystemStateVersions
{
    internal class LinkSystemStateJsonConverter : VersionedJsonReadConverter<LinkSystemStateLocalMemory>
    {
        protected override VersionedJsonModel<LinkSystemStateLocalMemory> GetVersionedModel(int modelVersion)
        {
            switch (modelVersion)
            {
                case 1:
                    return new LinkSystemStateV1();
                default:
                    throw GetUnknownVersionException(modelVersion);
            }
        }
    }
}
