using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Ixvoria.Renbetra.Model.Ddi.Utility
{
    /// <summary>
    /// Deserializes a Dictionary of IdentifierTriple to string, where the string is a different type, such as in Segment Notes.
    /// </summary>
    public class IdentifierPlusStringDictionaryConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Writing emits each entry as a property named by the key's string form.
            var dictionary = (Dictionary<IdentifierTriple, string>)value;
            writer.WriteStartObject();
            foreach (var kvp in dictionary)
            {
                writer.WritePropertyName(kvp.Key.ToString());
                writer.WriteValue(kvp.Value);
            }
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (objectType == typeof(Dictionary<IdentifierTriple, string>))
            {
                var result = new Dictionary<IdentifierTriple, string>();

                var jObject = JObject.Load(reader);
                // Keys that fail to parse are skipped silently. A duplicate parsed key throws from
                // Add.
                foreach(var kvp in jObject)
                {
                    IdentifierTriple key = null;
                    if (IdentifierTriple.TryParse(kvp.Key, out key))
                    {
                        result.Add(key, kvp.Value.ToString());
                    }
                }
                return result;
            }

            return null;
        }

        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(Dictionary<IdentifierTriple, string>));
        }
    }
}
