/*
 * Read-only Newtonsoft.Json converter for models stored in several versions. It loads the JSON
 * object, reads its Version field, asks the subclass for the matching model class, fills that
 * model from the same JSON and returns its conversion to the latest type.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolmeLix.LocalMemory.Configuration.Json;

internal abstract class VersionedJsonReadConverter<TLatestModel> : JsonConverter<TLatestModel>
{
    protected abstract VersionedJsonModel<TLatestModel> GetVersionedModel(int modelVersion);

    public override TLatestModel ReadJson(JsonReader reader, Type objectType, TLatestModel existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        // A part the writer left out is stored as null and reads back as null.
        if (reader.TokenType == JsonToken.Null)
        {
            return default;
        }
        JObject jObject = JObject.Load(reader);
        // Example: {"Version":1,...} gives 1, which BeaconSyncJsonConverter maps to BeaconSyncV1.
        var modelVersion = (int)jObject["Version"];
        var modelClass = GetVersionedModel(modelVersion);
        serializer.Populate(jObject.CreateReader(), modelClass);

        return modelClass.ConvertToLatestModelVersion();
    }

    public override void WriteJson(JsonWriter writer, TLatestModel value, JsonSerializer serializer)
    {
        // Writing is not supported; this converter only reads.
        throw new NotSupportedException();
    }

    protected JsonException GetUnknownVersionException(int modelVersion)
    {
        return new JsonException($"Unknown model version: '{modelVersion}'");
    }
}
