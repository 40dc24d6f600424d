using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelviVia.Agent.Core.Models.Payload;

namespace TelviVia.Agent.Core.Converters
{
    /// <summary>
    /// Reads an upload reply as a PayloadErrorResult when it carries a RESULT, otherwise as a
    /// PayloadSuccessResult. Other types are left to the default deserialization.
    /// </summary>
    public class PayloadSuccessConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType) => objectType == typeof(PayloadUploadResult);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var json = JObject.Load(reader);
            PayloadUploadResult result = json.ContainsKey("RESULT") ? new PayloadErrorResult() : new PayloadSuccessResult();
            serializer.Populate(json.CreateReader(), result);
            return result;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) =>
            throw new NotSupportedException();
    }
}
