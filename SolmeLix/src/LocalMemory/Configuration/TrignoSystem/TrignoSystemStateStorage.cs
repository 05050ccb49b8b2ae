using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.ReaderModels.SensorInfoVersions;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.ReaderModels.TrignoSystemStateVersions;
using Newtonsoft.Json;
using System.IO;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem
{
    internal class TrignoSystemStateStorage
    {
        private const bool USE_INDENTED_FORMATTING = true;

        private readonly string _filePath;

        /// <summary>
        /// Writes an empty state if no file exists, so Read always has a file and never has to
        /// supply a default in code.
        /// </summary>
        public TrignoSystemStateStorage(string filePath)
        {
            _filePath = filePath;

            // If there is no file at the specified path, write the default.
            // Otherwise, clients are forced to keep track of a default
            // object in code that's not guaranteed to be serialized/deserialized.
            if (!File.Exists(_filePath))
            {
                // we don't have any past memory
                Write(new TrignoSystemState());
            }
        }

        public void Write(TrignoSystemState systemState)
        {
            var writer = new Utf8JsonFileWriter<TrignoSystemState>(_filePath, USE_INDENTED_FORMATTING);
            writer.Write(systemState);
        }

        /// <summary>
        /// The converters pick a versioned reader model from each object's version number, so files
        /// written in older formats still load.
        /// </summary>
        public TrignoSystemState Read()
        {
            var settings = new JsonSerializerSettings();
            settings.Converters.Add(new SensorInfoJsonConverter());
            settings.Converters.Add(new TrignoSystemStateJsonConverter());

            var reader = new Utf8JsonFileReader<TrignoSystemState>(_filePath, settings);
            return reader.Read();
        }
    }
}
