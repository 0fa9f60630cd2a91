/*
 * Starts asynchronous file downloads keyed by URL and tracks each one's progress and outcome in a
 * shared status table. StartDownload records or reuses a status and then creates a WebClient whose
 * progress and completion events update that status. The client stays in a second table until it
 * completes or is cancelled. Callers poll GetDownloadStatus for the status object, which the event
 * handlers change in place. Both tables are static and shared by every caller.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace SetupTool
{
    public static class FileDownloader
    {
        /// <summary>
        /// Holds the live clients by URL; an entry exists from StartDownload until completion or
        /// cancellation.
        /// </summary>
        private static Dictionary<string, WebClient> webClients = new Dictionary<string, WebClient>();
        /// <summary>
        /// Statuses are never removed from this table, so a finished download's outcome stays
        /// readable by URL.
        /// </summary>
        private static Dictionary<string, FileDownloadStatus> downloadStatuses = new Dictionary<string, FileDownloadStatus>();

        public static void StartDownload(string url, string saveAsFileName)
        {
            FileDownloadStatus fileDownloadStatus;
            if (downloadStatuses.TryGetValue(url, out fileDownloadStatus))
            {
                // Skips a restart only when the URL is downloading, or done and its file still exists.
                // A Failed or Cancelled status always restarts, and so does a Done one whose file
                // was deleted.
                if (fileDownloadStatus.State == FileDownloadState.Downloading
                    || (fileDownloadStatus.State == FileDownloadState.Done && File.Exists(saveAsFileName)))
                {
                    return;
                }

                // Reuses the existing object, so a caller already holding this status sees the
                // restart.
                fileDownloadStatus.State = FileDownloadState.Downloading;
            }
            else
            {
                // A first download of a URL starts at 0%.
                downloadStatuses[url] = new FileDownloadStatus { State = FileDownloadState.Downloading, ProgressPercentage = 0};
            }

            var webClient = new WebClient();

            webClient.DownloadProgressChanged += (sender, e) => { DownloadProgressChanged(url, e); };
            // The sender is passed on so the completion handler disposes of the exact client that
            // finished.
            webClient.DownloadFileCompleted += (sender, e) => { DownloadFileCompleted(url, saveAsFileName, (WebClient)sender, e); };
            webClient.DownloadFileAsync(new Uri(url), saveAsFileName);
            webClients[url] = webClient;
        }

        private static void DownloadProgressChanged(string url, DownloadProgressChangedEventArgs e)
        {
            FileDownloadStatus fileDownloadStatus;
            if (downloadStatuses.TryGetValue(url, out fileDownloadStatus))
            {
                //Since the sum of ProgressPercentage should be 100%,
                //We have an issue if ProgressPercentage goes backward.
                //It could mislead the user into thinking the progress got lost and was reset to 0%.

                //Lets display the last known progress
                if (e.ProgressPercentage > fileDownloadStatus.ProgressPercentage)
                {
                    fileDownloadStatus.ProgressPercentage = e.ProgressPercentage;
                }
            }
        }

        private static void DownloadFileCompleted(string url, string saveAsFileName, WebClient webClient, AsyncCompletedEventArgs e)
        {
            FileDownloadStatus fileDownloadStatus;
            if (downloadStatuses.TryGetValue(url, out fileDownloadStatus))
            {
                // Cancellation is checked before Error, so a cancelled download is reported as
                // Cancelled even if an error is also set.
                if (e.Cancelled)
                {
                    fileDownloadStatus.State = FileDownloadState.Cancelled;
                }
                else if (e.Error != null)
                {
                    fileDownloadStatus.State = FileDownloadState.Failed;
                    fileDownloadStatus.Error = e.Error;
                }
                else
                {
                    fileDownloadStatus.State = FileDownloadState.Done;
                    fileDownloadStatus.PathToFile = saveAsFileName;
                    fileDownloadStatus.Error = null;
                }
                
                // Removing the client is harmless when CancelDownload already removed it, because
                // a missing key is ignored.
                webClients.Remove(url);
                webClient.Dispose();
            }
        }

        /// <summary>
        /// Returns null for a URL never started; otherwise the same status object that the event
        /// handlers keep updating.
        /// </summary>
        public static FileDownloadStatus GetDownloadStatus(string url)
        {
            FileDownloadStatus fileDownloadStatus;

            downloadStatuses.TryGetValue(url, out fileDownloadStatus);

            return fileDownloadStatus;
        }

        /// <summary>
        /// Does nothing for a URL with no registered client; the status is not changed here and is
        /// only updated by the completion handler.
        /// </summary>
        public static void CancelDownload(string url)
        {
            WebClient webClient;

            if (webClients.TryGetValue(url, out webClient))
            {
                webClient.CancelAsync();
                webClients.Remove(url);
                webClient.Dispose();
            }
        }
    }
}
