/*
 * Newtonsoft.Json converter that writes an IdentifierTriple as a bare URN string and a
 * TypedIdTriple as an object with URN and ItemType properties, then reads both shapes back. URNs
 * are built and parsed by the Ddi32 serializer and deserializer. The item type moves between its
 * Guid and a DDI type name through DdiItemType.
 */
using System;
using Newtonsoft.Json;
using Ixvoria.Renbetra.Model.Ddi.Serialization;
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Utility
{
    /// <summary>
    /// Enables JSON deserialization into an IdentifierTriple from DDI-XML tokens.
    /// </summary>
    public class IdentifierConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            IdentifierTriple id = value as IdentifierTriple;
            if (id != null)
            {
                writer.WriteValue(Ddi32Serializer.GetItemUrn(id));
                return;
            }
            // A TypedIdTriple whose ItemType Guid has no DDI type name throws below instead of
            // being written.
            TypedIdTriple tid = value as TypedIdTriple;
            if (tid != null)
            {
                string ddiType;
                if (DdiItemType.TryGetDdiTypeOfObject(tid.ItemType, out ddiType))
                {
                    var jsonValue = new JObject
                    {
                        { "URN", Ddi32Serializer.GetItemUrn(tid.CompositeId) },
                        { "ItemType", ddiType }
                    };
                    serializer.Serialize(writer, jsonValue);
                }
                else
                {
                    throw new InvalidOperationException($"Unknown DDI item type in custom field serialization: {tid.ItemType}");
                }
            }
        }


        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null token yields null for either target type before anything else is read.
            if (reader.TokenType == JsonToken.Null) return null;

            if (objectType == typeof(IdentifierTriple))
            {
                // The cast assumes the current token is a string, which is the form WriteJson
                // emits for this type.
                return Ddi32Deserializer.ParseItemUrn((string)reader.Value);
            }
            else if (objectType == typeof(TypedIdTriple))
            {
                // JObject.Load consumes the whole object, so the reader is left past it for the
                // next property.
                JObject jsonValue = JObject.Load(reader);
                string urn = (string)jsonValue["URN"];
                string ddiType = (string)jsonValue["ItemType"];
                var id = Ddi32Deserializer.ParseItemUrn(urn);
                Guid type;
                // If the URN does not parse or the ItemType name is unknown, null is returned
                // instead of an exception.
                if (id != null && DdiItemType.TryGetDdiNameOfType(ddiType, out type))
                {
                    return new TypedIdTriple(id, type);
                }
            }
            // Any other requested type also ends here with null.
            return null;
        }

        /// <summary>
        /// Only these two exact types are claimed, so derived types are not converted by this
        /// converter.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(IdentifierTriple) || objectType == typeof(TypedIdTriple));
        }
    }
}
