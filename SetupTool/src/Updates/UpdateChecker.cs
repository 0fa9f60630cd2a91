using NLog;
using SetupTool.Helpers;
using SetupTool.Models;
using System;
using System.Diagnostics;
using System.Net;
using System.Reflection;

namespace SetupTool.Updates
{
    // Requests to the update server. {server} is UpdateServerUrl without a trailing '/'; answers are JSON.
    //   GET  {server}/api/application/{appVersion}
    //        -> {"state": "UpToDate" | "NewVersionAvailable", "version": "2.1.0.0", "link": "<installer URL>"}
    //   GET  {server}/api/firmware/{model}/{serialKey}/{firmwareVersion}
    //        -> {"state": "UpToDate" | "NewVersionAvailable", "version": "12.B", "link": "<firmware file URL>"}
    //   HEAD {link}, after either answer above with "NewVersionAvailable": 404 when the file was removed
    //   GET  {server}/api/configs/{model}
    //        -> {"checkSum": "<any text>", "deviceSettings": {<DeviceSettings>}}; 404 when the site has none for the model
    //   POST {server}/api/devices/{model}/{serialKey}/{firmwareVersion}/{SN|IPUI}/{key}, empty body (DevicesTracker)
    // The server decides "state" from the versions in the path.

    /// <summary>
    /// Sends the requests listed above. Every failure is logged and thrown to the caller.
    /// </summary>
    public static class UpdateChecker
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static string UpdateServerUrl { get; set; } = Properties.Settings.Default.UpdateServerUrl;

        public static AppicationUpdateResponse GetApplicationUpdate()
        {
            return GetUpdate<AppicationUpdateResponse>($"api/application/{Assembly.GetEntryAssembly().GetName().Version}");
        }

        public static FirmwareUpdateResponse GetFirmwareUpdate(string modelName, string serialKey, string firmwareVersion)
        {
            return GetUpdate<FirmwareUpdateResponse>($"api/firmware/{modelName}/{serialKey}/{firmwareVersion}");
        }

        /// <summary>
        /// Returns the model's configuration JSON as the server sends it, or null when the server has
        /// none (404).
        /// </summary>
        public static string GetModelConfig(string modelName)
        {
            try
            {
                return Request($"{UpdateServerUrl.TrimEnd('/')}/api/configs/{modelName}", "GET");
            }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        private static T GetUpdate<T>(string path) where T : UpdateServerResponse
        {
            T response = Request($"{UpdateServerUrl.TrimEnd('/')}/{path}", "GET").FromJson<T>();
            if (response.State == VersionState.NewVersionAvailable)
            {
                // Throws a 404 WebException when the file is gone from the release server.
                Request(response.Link, "HEAD");
            }
            return response;
        }

        private static string Request(string url, string method)
        {
            logger.Debug("(Started) HTTP {0} request: {1}", method, url);
            var watch = Stopwatch.StartNew();
            try
            {
                string result;
                if (method == "HEAD")
                {
                    var request = WebRequest.Create(url);
                    request.Method = method;
                    request.Timeout = SetupToolWebClient.TimeoutMilliseconds;
                    request.GetResponse().Close();
                    result = string.Empty;
                }
                else
                {
                    using (var wc = new SetupToolWebClient())
                    {
                        result = wc.DownloadString(url);
                    }
                }

                logger.Debug("(Finished) HTTP {0} request: {1}, time: {2} ms, result: {3}", method, url, watch.ElapsedMilliseconds, result);
                return result;
            }
            catch (Exception exc)
            {
                LogWebException(url, watch, exc);
                throw;
            }
        }

        /// <summary>
        /// Logs the HTTP status when the server answered and only the error when it did not.
        /// </summary>
        public static void LogWebException(string url, Stopwatch watch, Exception exc)
        {
            var status = ((exc as WebException)?.Response as HttpWebResponse)?.StatusCode;
            logger.Warn("(Failed) HTTP request: {0}, time: {1} ms, status: {2}, error: {3}", url, watch.ElapsedMilliseconds, status, exc.Message);
        }
    }
}
