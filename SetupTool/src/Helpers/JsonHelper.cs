using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.IO;
using System.Text;

namespace SetupTool.Helpers
{
    /// <summary>
    /// This class provides functions, which are dedicated of JSON.
    /// </summary>
    public class JsonHelper
    {
        #region Private Data
        private static JsonSerializer serializer;
        #endregion Private Data

        #region Constructor
        /// <summary>
        /// One serializer is shared by every call: enums as strings, nulls omitted, indented output
        /// and camelCase names. Saved server configs use this format too, so changing a setting
        /// here changes stored data.
        /// </summary>
        static JsonHelper()
        {
            serializer = new JsonSerializer();
            serializer.Converters.Add(new StringEnumConverter());
            serializer.NullValueHandling = NullValueHandling.Ignore;
            serializer.Formatting = Formatting.Indented;
            serializer.ContractResolver = new CamelCasePropertyNamesContractResolver();
        }
        #endregion Constructor

        /// <summary>
        /// Function for deserialization
        /// </summary>
        /// <typeparam name="T">Type of class.</typeparam>
        /// <param name="json">JSON represented as string.</param>
        /// <returns>Instance of deserialized class.</returns>
        public static T FromJson<T>(string json) where T : class
        {
            using (var jsonReader = new JsonTextReader(new StringReader(json)))
            {
                return serializer.Deserialize<T>(jsonReader);
            }
        }

        /// <summary>
        /// Function for deserialization
        /// </summary>
        /// <typeparam name="T">Type of class.</typeparam>
        /// <param name="jsonStream">JSON represented as Stream.</param>
        /// <returns>Instance of deserialized class.</returns>
        public static T FromJson<T>(Stream jsonStream) where T : class
        {
            // Disposing the reader also closes the StreamReader and with it jsonStream.
            using (var jsonReader = new JsonTextReader(new StreamReader(jsonStream)))
            {
                return serializer.Deserialize<T>(jsonReader);
            }
        }

        /// <summary>
        /// Function for serialization
        /// </summary>
        /// <param name="value">Instance of class to be serialized.</param>
        /// <returns>JSON represented bu string.</returns>
        public static string ToJson(object value)
        {
            using (var ms = new MemoryStream())
            {
                // The writer must be disposed before ToArray so its buffered text is flushed. Its
                // default encoding is UTF-8 without a byte order mark, which matches the decode
                // below, and ToArray still works on the closed MemoryStream.
                using (var sw = new StreamWriter(ms))
                {
                    serializer.Serialize(sw, value);
                }

                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Updates an existing object from JSON string.
        /// </summary>
        /// <param name="json">JSON representation of the object.</param>
        /// <param name="target">Instance of the object to be updated.</param>
        public static void Populate(string json, object target)
        {
            // Only properties present in json are overwritten; the others on target keep their
            // values.
            using (var jsonReader = new JsonTextReader(new StringReader(json)))
                serializer.Populate(jsonReader, target);
        }

        /// <summary>
        /// Cretes formatted show of JSON.
        /// </summary>
        /// <param name="json">JSON representetion in string form.</param>
        /// <returns>JSON in string form with better original.</returns>
        public static string Prettify(string json)
        {
            // Uses JToken's own formatting, not the shared serializer, so property names keep
            // their original case.
            var parsedJson = JToken.Parse(json);
            return parsedJson.ToString(Formatting.Indented);
        }
    }
}
