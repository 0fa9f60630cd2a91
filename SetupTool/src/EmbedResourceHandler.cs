using CefSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SetupTool.Helpers;
using System;
using System.Collections.Generic;
using System.IO;

public class EmbedResourceHandler : ISchemeHandlerFactory
{
    /// <summary>
    /// SchemeName that can be used in application
    /// </summary>
    public const string SchemeName = "embed";

    /// <summary>
    /// Embeded address to localization file which is contain headphones display names and descriptions
    /// </summary>
    public const string Headphones = "embed://embed/assets/static/translate/en_US/headphones.json";

    public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
    {
        var stream = GetStreamFromUrl(request.Url, out string ResourceName);
        string extension = Path.GetExtension(ResourceName);
        // The stream is null when no resource matches the URL.
        return ResourceHandler.FromStream(stream, ResourceHandler.GetMimeType(extension), false);
    }

    /// <summary>
    /// Converts embeded url to a stream.
    /// </summary>
    /// <param name="url"><see cref="EmbedResourceHandler.SchemeName"/></param>
    /// <param name="resourceName">Optional. File name that was extracted from url.</param>
    /// <returns>Returns a file stream from system assents extracted from url. Returns null if no file was found</returns>
    public static Stream GetStreamFromUrl(string url, out string resourceName)
    {
        // Remove query parameters
        var resPath = url.Split('?')[0];

        // Resource path
        resourceName = typeof(SetupTool.Program).Namespace + "." + resPath.Replace("embed://", "").Replace(EmbedResourceHandler.SchemeName, "Embed").Replace("/", ".");
        if (resourceName.Contains("#"))
        {
            resourceName = resourceName.Split('#')[0];
        }

        return System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
    }

    /// <summary>
    /// Extracts value from a file by specified <paramref name="url"/> and <paramref name="key"/> 
    /// </summary>
    /// <typeparam name="K"><see cref="EmbedResourceHandler.SchemeName"/></typeparam>
    /// <typeparam name="V">Type of extracted value</typeparam>
    /// <param name="url"></param>
    /// <param name="key">Extracted Object</param>
    /// <returns>Returns value extracted from a localization files</returns>
    public static V GetValue<V, K>(string url,K key)
    {
        // Returns default(V) both when the resource is missing and when the key is absent.
        var resourceStream = GetStreamFromUrl(url,out string ResourceName);

        if (resourceStream != null)
        {
            var data = resourceStream.FromJson<Dictionary<K, V>>();
            if (data.ContainsKey(key))
                return data[key];
        }
        return default(V);
    }

    public class DeviceLocalization
    {
        public string displayName { get; set; }
        public string description { get; set; }
    }
}
