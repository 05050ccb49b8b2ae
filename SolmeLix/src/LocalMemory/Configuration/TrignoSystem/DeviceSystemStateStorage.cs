/*
 * Persists one device system-state model as a JSON file whose path is fixed at construction from a
 * directory and a file name. Callers can create the file with a default model only when it is
 * missing, overwrite it with indented JSON, read it back through versioned converters chosen by
 * the sensor-info type parameter, or delete it. For the Trigno sensor-info type, a read that
 * yields no sensors falls back to system-state.json in the same directory.
 */
using System.IO;
using Newtonsoft.Json;

using SolmeLix.LocalMemory.Configuration.TrignoSystem.Models.SystemStateLocalMem;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.ReaderModels.TrignoSystemStateVersions;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.ReaderModels.TrignoSensorInfoVersions;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.ReaderModels.LinkSystemStateVersions;
using SolmeLix.LocalMemory.Configuration.TrignoSystem.ReaderModels.LinkSensorInfoVersions;
using SolmeLix.LocalMemory.Configuration.Json;

namespace SolmeLix.LocalMemory.Configuration.TrignoSystem
{
    // This class uses LocalMemory methods to interact with the local memory file
    internal class DeviceSystemStateStorage<SensorInfoLocal>
    {
        // All changes to TrignoSystemState must be additive unless the system is versioned.  
        //      If non-additive changes need to be made, the model version should be incremented
        //      and the reading code should know how to interpret older versions
        private static readonly bool USE_INDENTED_FORMATTING = true;

        /// <summary>
        /// Kept alongside the full path so Read can find system-state.json in the same directory.
        /// </summary>
        private readonly string _directory;
        private readonly string _filePath;
        public DeviceSystemStateStorage(string directory, string fileName)
        {
            _directory = directory;
            _filePath = Path.Combine(directory, fileName);
        }

        public void CreateIfBlank() 
        {
            // An existing file is left untouched, even if it is empty or unreadable; only a
            // missing file gets a default model.
            if (!File.Exists(_filePath))
            {
                Write(new SystemStateLocalMemory<SensorInfoLocal>());
            }
        }

        public void Write(SystemStateLocalMemory<SensorInfoLocal> systemState)
        {
            var writer = new Utf8JsonFileWriter<SystemStateLocalMemory<SensorInfoLocal>>(_filePath, USE_INDENTED_FORMATTING);
            writer.Write(systemState);
        }

        public SystemStateLocalMemory<SensorInfoLocal> Read()
        {
            var reader = new Utf8JsonFileReader<SystemStateLocalMemory<SensorInfoLocal>>(_filePath, GetJsonSettings());
            SystemStateLocalMemory<SensorInfoLocal> ssm = reader.Read();
            
            // Fallback example: with directory D and file a.json holding no sensors, the Trigno
            // type reads D/system-state.json instead and returns that result even if it is empty
            // too; other types return the empty state.
            if (ssm.Sensors.Count == 0)
            {
                if (typeof(SensorInfoLocal) == typeof(Models.SensorInfoLocalMem.TrignoSensorInfoLocalMemory))
                {
                    ssm = new Utf8JsonFileReader<SystemStateLocalMemory<SensorInfoLocal>>(
                        Path.Combine(_directory, "system-state.json"),
                        GetJsonSettings()).Read();
                }
            }
            return ssm;
        }

        public void Delete()
        {
            File.Delete(_filePath);
        }

        /// <summary>
        /// The system-state converter is added for every type parameter, while a sensor-info
        /// converter is added only for the Trigno and Link types.
        /// </summary>
        private static JsonSerializerSettings GetJsonSettings()
        {
            var jsonSettings = new JsonSerializerSettings();

            // TrignoSystemState Versions
            jsonSettings.Converters.Add(new TrignoSystemStateJsonConverter());

            // TrignoSensorInfo Versions
            if (typeof(SensorInfoLocal) == typeof(Models.SensorInfoLocalMem.TrignoSensorInfoLocalMemory))
            {
                jsonSettings.Converters.Add(new TrignoSensorInfoJsonConverter());
            }else if (typeof(SensorInfoLocal) == typeof(Models.SensorInfoLocalMem.LinkSensorInfoLocalMemory))
            {
                jsonSettings.Converters.Add(new LinkSensorInfoJsonConverter());
            }
            return jsonSettings;
        }
    }
}
