using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Brabefen.Replicator.Utilities.JsonSerialization
{
    /// <summary>
    /// Creates the converter.
    /// </summary>
    /// <typeparam name="T">typeof added to serializer</typeparam>
    public abstract class JsonCreationConverter<T> : JsonConverter
    {
        /// <summary>
        /// Creates the specified object type.
        /// </summary>
        /// <param name="objectType">Type of the object.</param>
        /// <param name="jObject">The j object.</param>
        /// <returns>T.</returns>
        protected abstract T Create(Type objectType, JObject jObject);

        /// <summary>
        /// System.Object.
        /// </summary>
        public override bool CanWrite
        {
            // False so the serializer writes these objects itself and WriteJson is never called.
            get { return false; }
        }

        /// <summary>
        /// Determines whether this instance can convert the specified object type.
        /// </summary>
        /// <param name="objectType">The object type.</param>
        /// <returns>A bool value indicating whether this instance can convert the specified object type.</returns>
        public override bool CanConvert(Type objectType)
        {
            // Applies to T and every type assignable to it.
            return typeof(T).IsAssignableFrom(objectType);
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
            // A JSON null returns null without calling Create. Create sees the whole object, so it
            // can pick the concrete type from any property. It must return a non-null instance,
            // because Populate then fills it from a fresh reader over the same JObject, the
            // original reader having been consumed by Load.
            if (reader.TokenType == JsonToken.Null)
                return null;

            // Load the JSON for the Result into a JObject
            JObject jo = JObject.Load(reader);

            // Create the T
            T target = Create(objectType, jo);

            // Populate the properties of the T. Required to set what fields were used to create.
            serializer.Populate(jo.CreateReader(), target);

            return target;
        }

        /// <summary>
        /// Writes the specified writer.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="value">The value.</param>
        /// <param name="serializer">The serializer.</param>
        /// <exception cref="System.NotImplementedException"></exception>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }
    }
}
