/*
 * Contract shared by the per-source managers: events report component lifecycle changes and scans,
 * and the members select, deselect and rename components and their channels.
 */
using SolmeLix.Events;
using SolmeLix.Utils;    //For the ENUM storage of the dataSourceErros

namespace SolmeLix.Contracts
{
    public interface IManager
    {
        event EventHandler<ComponentAddedEventArgs> ComponentAdded;
        event EventHandler<ComponentRemovedEventArgs> ComponentRemoved;
        event EventHandler<ComponentLostEventArgs> ComponentLost;
        event EventHandler<ComponentDebuggingStuff> ComponentDebugging;
        event EventHandler<ComponentScanCompletedEventArgs> ComponentScanComplete;
        event EventHandler<ComponentNotRespondingArgs> ComponentNotResponding;
        event EventHandler<ComponentPropChangedEventArgs> ComponentPropChanged;

        Task<bool> SelectComponentAsync(Components.Component component);

        Task<bool> DeselectComponentAsync(Components.Component component);

        bool IgnoreFirmwareRequirements { get; set; }

        void ChangeComponentName(Guid guid, string name);

        /// <summary>
        /// The simulated implementation renames the first channel matching sensorId and
        /// internalName and returns true, or returns false when none matches or the name is already
        /// the same.
        /// </summary>
        bool ChangeChannelName(int sensorId, string internalName, string name);

        void UpdateMemoryComponentInfo(int sid);

        void UpdateSystemStateLocalStorage();

        List<DataSourceError> GetDataSourceErrorStrings();
    }
}
