/*
 * Base memory flags; IsBaseMemoryReadOnly can be set only within this assembly.
 */
namespace SolmeLix.LocalMemory.Settings
{
    public interface ISettings
    {
        bool IsBaseMemoryEnabled { get; }

        bool IsBaseMemoryReadOnly { get; internal set; }
    }
}
