/*
 * Lets a source raise collection data as it becomes ready.
 */
using SolmeLix.Events;

namespace SolmeLix.DataConverters
{
    public interface ICustomDataReadySource
    {
        event EventHandler<ComponentDataReadyEventArgs> CollectionDataReady;
    }
}
