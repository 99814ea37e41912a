/*
 * Converts between JSON strings and data-contract objects with DataContractJsonSerializer, using
 * UTF-8 bytes throughout and building a new serializer on each call. Deserialize throws on a null
 * string and returns the type's default when the JSON is the literal null.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace CalneTo.Launcher.Services
{
    internal static class JsonService
    {
        public static T Deserialize<T>(string json)
        {
            if (json == null)
            {
                throw new ArgumentNullException("json");
            }

            // Wraps the string's UTF-8 bytes in a non-writable stream for the serializer to read.
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json), false))
            {
                DataContractJsonSerializer serializer = CreateSerializer(typeof(T));
                object value = serializer.ReadObject(stream);
                return value == null ? default(T) : (T)value;
            }
        }

        public static string Serialize<T>(T value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                DataContractJsonSerializer serializer = CreateSerializer(typeof(T));
                serializer.WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static DataContractJsonSerializer CreateSerializer(Type type)
        {
            // Lifts the object-graph size limit. UseSimpleDictionaryFormat writes dictionaries as
            // plain JSON objects keyed by their keys, not as arrays of key/value pairs.
            DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings
            {
                MaxItemsInObjectGraph = int.MaxValue,
                UseSimpleDictionaryFormat = true
            };

            return new DataContractJsonSerializer(type, settings);
        }
    }
}
