/*
 * Serializes a T to a JSON file with Newtonsoft.Json, indented or compact as chosen at
 * construction, replacing earlier content.
 */
using System.IO;
using Newtonsoft.Json;

namespace SolmeLix.LocalMemory.Configuration.Json;

internal class Utf8JsonFileWriter<T>
{
    private readonly string _filePath;
    private readonly Formatting _jsonFormatting;

    public Utf8JsonFileWriter(string filePath, bool useIndentedFormatting = false)
    {
        _filePath = filePath;
        _jsonFormatting = useIndentedFormatting ? Formatting.Indented : Formatting.None;
    }

    public void Write(T fileData)
    {
        var jsSerializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            Formatting = _jsonFormatting
        });
        using var fileStream = new FileStream(_filePath, FileMode.OpenOrCreate);
        using var streamWriter = new StreamWriter(fileStream);
        using var writer = new JsonTextWriter(streamWriter);
        
        // OpenOrCreate keeps old bytes, so the file is cut to zero first; otherwise shorter new
        // JSON would leave the tail of the old content behind.
        if (fileStream.Length > 0)
        {
            fileStream.SetLength(0);
        }
        jsSerializer.Serialize(writer, fileData);
    }
}
