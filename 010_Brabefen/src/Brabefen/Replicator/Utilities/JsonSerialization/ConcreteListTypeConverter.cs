using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Brabefen.Replicator.Utilities.JsonSerialization
{
    /// <summary>
    /// Handles the deserialization of collections for which the item type is an interface by forcing a specific concrete implementation 
    /// </summary>
    /// <typeparam name="TInterface">The destined type for the collection</typeparam>
    /// <typeparam name="TImplementation">The concrete implementation of the collection's item</typeparam>
    public class ConcreteListTypeConverter<TInterface, TImplementation> : JsonConverter where TImplementation : TInterface
    {
        /// <summary>
        /// Determines whether this instance can convert the specified type.
        /// </summary>
        /// <param name="objectType">The object type.</param>
        /// <returns>A bool value indicating whether this instance can convert the specified type.</returns>
        public override bool CanConvert(Type objectType)
        {
            // Claims every type, so it must be attached only to the intended member; added to the
            // serializer's global converters it would take over all deserialization.
            return true;
        }

        /// <summary>
        /// Reads the specified reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="objectType">Type of the object.</param>
        /// <param name="existingValue">The existing value.</param>
        /// <param name="serializer">The serializer.</param>
        /// <returns>System.Object.</returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null gives null; otherwise the result is a List<TInterface>, so the target
            // member must accept that type.
            return serializer.Deserialize<List<TImplementation>>(reader)?.ConvertAll(x => (TInterface)x);   //so this will deserialize with TImplementation, 
            //it will then iterated through the collection conversion each item to TInterface
        }

        /// <summary>
        /// Writes the specified writer.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="value">The value.</param>
        /// <param name="serializer">The serializer.</param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
}
