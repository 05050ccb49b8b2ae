using SolmeLix.DataSources;

namespace SolmeLix.LocalMemory.BaseMemory
{
    /// <summary>
    /// This interface is used to interact with
    /// Trigno system memory, i.e.
    /// save/load, purge, etc.
    /// </summary>
    internal interface IBaseMemoryLocalStorage
    {
        /// <summary>
        /// Flag to let clients of this class know
        /// that our system has memory available
        /// </summary>
        bool IsMemoryEnabled { get; }

        /// <summary>
        /// Takes a datasource and stors off
        /// all the relevant information about it
        /// i.e. pairings, offsets, analog mapping
        /// gains, DL2 links etc
        /// </summary>
        void SaveSystemStateToStorage(TrignoRfDataSource rfds);

        /// <summary>
        /// Populates a datasource with all info from
        /// the previously stored datasource
        /// this includes pairings, offsets gain mapping
        /// DL2 links etc...
        /// </summary>
        void LoadSystemStateFromStorage(TrignoRfDataSource rfds);
    }
}
