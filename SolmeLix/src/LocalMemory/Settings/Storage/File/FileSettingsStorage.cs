/*
 * Keeps API settings in one JSON file. TryInitialize writes a default settings model only when the
 * file is missing, and ReadSettings then parses the file through the versioned settings converter,
 * returning the result as ISettings.
 */
using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Settings.Storage.Json;
using SolmeLix.LocalMemory.Settings.Storage.Models;
using Newtonsoft.Json;

namespace SolmeLix.LocalMemory.Settings.Storage.File
{
    // Implements ISettingsStorage using Json File Storage
    internal class FileSettingsStorage : ISettingsStorage
    {
        private readonly string _filePath;

        private readonly Utf8JsonFileReader<BaseMemorySettingsModel> _reader;

        #region Constructor

        public FileSettingsStorage(string filePath)
        {
            _filePath = filePath;
            // The reader is built once and reused by every ReadSettings call, and the constructor
            // does not touch the file.
            _reader = new Utf8JsonFileReader<BaseMemorySettingsModel>(filePath,
                new JsonSerializerSettings { Converters = { new BaseMemorySettingsJsonConverter() } });
        }

        #endregion

        // Attempts to turn on basic memory setting and create a settings file
        public void TryInitialize()
        {
            if (System.IO.File.Exists(_filePath))
            {
                // An existing file is kept as is, so settings saved at an older version still
                // reach the versioned converter on read.
                return;
            }

            var writer = new Utf8JsonFileWriter<BaseMemorySettingsModel>(_filePath, useIndentedFormatting: true);
            writer.Write(new BaseMemorySettingsModel());
        }

        public ISettings ReadSettings()
        {
            return _reader.Read();
        }
    }
}
