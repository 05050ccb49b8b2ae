namespace SolmeLix.LocalMemory.Settings.Storage
{
    internal interface ISettingsStorage
    {
        /// <summary>
        /// The name suggests it may not succeed. ReadSettings returns null rather than throwing.
        /// </summary>
        void TryInitialize();

        /// <summary>
        /// Does not throw exceptions.
        /// </summary>
        /// <returns>Null when deserialization fails.</returns>
        ISettings ReadSettings();
    }
}
