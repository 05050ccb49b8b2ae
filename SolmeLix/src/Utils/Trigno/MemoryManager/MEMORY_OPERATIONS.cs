namespace SolmeLix.Utils.Trigno.MemoryManager
{
    /// <summary>
    /// This will determine which 
    /// type of memory operation we will
    /// take when saving/loading
    /// </summary>
    internal enum MEMORY_OPERATIONS
    {
        /// <summary>
        /// When trying to get the Base Memory system state, IF the 
        /// operation occurs successfully, return the value that was read from the device and do
        /// not write to the device. In the event of an unsuccessful load operation (failure to read from device completely),
        /// enable online memory and save to the device
        /// </summary>
        On,

        /// <summary>
        /// When trying to get the Base Memory system state, just return whatever is
        /// stored in the local .xml file
        /// 
        /// When saving the state, do so as normal. If the load operation is unsuccessful, the device will have no 
        /// memory saved to it. (i.e. it will assume it does not have memory enabled until
        /// a successful save is completed)
        /// </summary>
        Hybrid,

        /// <summary>
        /// When trying to get the Base Memory system state, ALWAYS
        /// read from the .xml file, do not attempt to read from
        /// the device, regardless of memory state
        /// 
        /// When saving the state, do the following: 
        ///     1) If the device memory state SHOWS memory is disabled, 
        ///        save to the .xml file only
        ///     2) If the device memory state is UNCLEAR or memory is ENABLED OR
        ///        the read failed, save to the .XML file AND the device
        /// </summary>
        Off
    }
}
