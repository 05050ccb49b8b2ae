using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Configuration.Trigger.ReaderModels.BeaconSyncVersions;
using SolmeLix.LocalMemory.Configuration.Trigger.ReaderModels.ChannelSettingsVersions;
using SolmeLix.LocalMemory.Configuration.Trigger.ReaderModels.InputTriggerVersions;
using SolmeLix.LocalMemory.Configuration.Trigger.ReaderModels.OutputTriggerVersions;
using SolmeLix.LocalMemory.Configuration.Trigger.ReaderModels.TriggerConfigurationVersions;
using SolmeLix.LocalMemory.Configuration.Trigger.WriterModels;
using SolmeLix.LocalMemory.Triggers;
using Newtonsoft.Json;

namespace SolmeLix.LocalMemory.Configuration.Trigger
{
    /// <summary>
    /// Class to responsible for reading/writing <see cref="CentroTriggerConfiguration"/> object
    /// from/to its json text configuration file.
    /// </summary>
    public class TriggerStorage
    {
        /// <summary>
        /// Indented output keeps the file readable and editable by hand.
        /// </summary>
        private const bool USE_INDENTED_FORMATTING = true;

        private readonly string _filePath;

        /// <summary>
        /// Constructor for <see cref="TriggerStorage"/> class.
        /// </summary>
        /// <param name="filePath">File path for the trigger configuration text file.</param>
        public TriggerStorage(string filePath) => _filePath = filePath;

        /// <summary>
        /// Writes <see cref="CentroTriggerConfiguration"/> object into text json file.
        /// </summary>
        /// <param name="triggerConfiguration">Trigger configuration to write to file.</param>
        public void Write(CentroTriggerConfiguration triggerConfiguration) =>
            new Utf8JsonFileWriter<WriterTriggerConfiguration>(_filePath, USE_INDENTED_FORMATTING).Write(
                new WriterTriggerConfiguration(triggerConfiguration));

        /// <summary>
        /// Reads <see cref="CentroTriggerConfiguration"/> object from text json file.
        /// </summary>
        /// <returns>The Trigger configuration in the text file, or a default <see cref="CentroTriggerConfiguration"/>
        /// object if the file is not found or not in the correct format.</returns>
        public CentroTriggerConfiguration Read()
        {
            // Each versioned part of the file has its own converter, so nested objects are read
            // through their version too.
            var settings = new JsonSerializerSettings();
            settings.Converters.Add(new BeaconSyncJsonConverter());
            settings.Converters.Add(new ChannelSettingsJsonConverter());
            settings.Converters.Add(new InputTriggerJsonConverter());
            settings.Converters.Add(new OutputTriggerJsonConverter());
            settings.Converters.Add(new TriggerConfigurationJsonConverter());

            // Per the summary above, a missing or malformed file gives a default configuration
            // instead of an exception.
            return new Utf8JsonFileReader<CentroTriggerConfiguration>(_filePath, settings).Read();
        }
    }
}
