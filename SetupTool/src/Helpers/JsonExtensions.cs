using System.IO;

namespace SetupTool.Helpers
{
    /// <summary>
    /// Extension forms of the JsonHelper functions, with the same serializer settings.
    /// </summary>
    public static class JsonExtensions
    {
        public static string ToJson(this object value)
        {
            return JsonHelper.ToJson(value);
        }

        public static T FromJson<T>(this string json) where T : class
        {
            return JsonHelper.FromJson<T>(json);
        }

        /// <summary>
        /// Closes jsonStream, as JsonHelper.FromJson does.
        /// </summary>
        public static T FromJson<T>(this Stream jsonStream) where T : class
        {
            return JsonHelper.FromJson<T>(jsonStream);
        }
    }
}
