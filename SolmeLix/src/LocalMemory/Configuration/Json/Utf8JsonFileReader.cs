/*
 * Reads a whole JSON file into a T with Newtonsoft.Json, using given or default serializer
 * settings. Any failure, such as a missing file or bad JSON, is traced and becomes a new T(), so
 * callers get an object rather than an exception.
 */
using System;
using System.IO;
using SolmeLix.Utils;
using Newtonsoft.Json;

namespace SolmeLix.LocalMemory.Configuration.Json;

internal class Utf8JsonFileReader<T>
    where T : new()
{
    private readonly string _filePath;
    private readonly JsonSerializerSettings _jsonSerializerOptions;

    public Utf8JsonFileReader(string filePath)
        : this(filePath, new JsonSerializerSettings())
    { }

    public Utf8JsonFileReader(string filePath, JsonSerializerSettings jsonSerializerOptions)
    {
        _filePath = filePath;
        _jsonSerializerOptions = jsonSerializerOptions;
    }

    public T Read()
    {
        try
        {
            var jsSerializer = JsonSerializer.Create(_jsonSerializerOptions);

            // The file opens read-only; the using declarations close reader, stream reader and
            // stream when Read returns.
            using var fileStream = new FileStream(_filePath, FileMode.Open, FileAccess.Read);
            using var streamReader = new StreamReader(fileStream);
            using var reader = new JsonTextReader(streamReader);

            return jsSerializer.Deserialize<T>(reader);
        }
        catch (Exception ex)
        {
            ApiTrace.Message($"Could not read JSON file '{_filePath}'\n{ex}");
            return new T();
        }
    }
}
