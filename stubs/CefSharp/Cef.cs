// Stands in for CefSharp (the Chromium renderer): the process-wide start-up (Cef, CefSettings,
// CefCustomScheme, CefSharpSettings) and the scheme-handler types the setup tool implements and calls.
// Initialize keeps the registered schemes; ChromiumWebBrowser asks their factories for its pages.
using System.Collections.Generic;
using System.IO;

namespace CefSharp
{
    public static class Cef
    {
        internal static readonly List<CefCustomScheme> Schemes = new List<CefCustomScheme>();

        public static bool IsInitialized { get; private set; }

        public static bool Initialize(CefSettings settings)
        {
            Schemes.AddRange(settings.Schemes);
            IsInitialized = true;
            return true;
        }
    }

    public class CefSettings
    {
        internal readonly List<CefCustomScheme> Schemes = new List<CefCustomScheme>();

        public string BrowserSubprocessPath { get; set; }

        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();

        public void RegisterScheme(CefCustomScheme scheme)
        {
            Schemes.Add(scheme);
        }
    }

    public class CefCustomScheme
    {
        public string SchemeName { get; set; }
        public ISchemeHandlerFactory SchemeHandlerFactory { get; set; }
    }

    public static class CefSharpSettings
    {
        public static bool LegacyJavascriptBindingEnabled { get; set; }
    }

    public interface IBrowser { }

    public interface IFrame { }

    public interface IRequest
    {
        string Url { get; }
    }

    public interface ISchemeHandlerFactory
    {
        IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request);
    }

    public interface IResourceHandler { }

    public class ResourceHandler : IResourceHandler
    {
        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>
        {
            { ".html", "text/html" }, { ".htm", "text/html" }, { ".js", "text/javascript" },
            { ".css", "text/css" }, { ".json", "application/json" }, { ".png", "image/png" },
            { ".jpg", "image/jpeg" }, { ".gif", "image/gif" }, { ".svg", "image/svg+xml" },
            { ".ico", "image/x-icon" }, { ".woff", "font/woff" }, { ".woff2", "font/woff2" },
            { ".ttf", "font/ttf" }, { ".txt", "text/plain" },
        };

        public Stream Stream { get; private set; }
        public string MimeType { get; private set; }
        public bool AutoDisposeStream { get; private set; }

        public static ResourceHandler FromStream(Stream stream, string mimeType, bool autoDisposeStream)
        {
            return new ResourceHandler { Stream = stream, MimeType = mimeType, AutoDisposeStream = autoDisposeStream };
        }

        public static string GetMimeType(string extension)
        {
            if (string.IsNullOrEmpty(extension)) return "application/octet-stream";
            if (!extension.StartsWith(".")) extension = "." + extension;
            return MimeTypes.TryGetValue(extension.ToLowerInvariant(), out var mime) ? mime : "application/octet-stream";
        }
    }

    public class LoadingStateChangedEventArgs : System.EventArgs
    {
        public LoadingStateChangedEventArgs(bool isLoading)
        {
            IsLoading = isLoading;
        }

        public bool IsLoading { get; private set; }
    }
}
