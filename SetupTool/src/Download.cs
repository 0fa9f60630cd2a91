/*
 * Download status values and the callback signature for a finished download.
 */
using SetupTool.Helpers;

namespace SetupTool
{
    public enum FileDownloadState { Downloading, Cancelled, Done, Failed }

    public delegate void OnDownloadCompleted(string url, string pathToFile);
}
