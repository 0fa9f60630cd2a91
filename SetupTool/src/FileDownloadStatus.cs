/*
 * Holds a download's state, percent done, saved file path and error, which JSON serialization
 * skips.
 */
using Newtonsoft.Json;
using System;

namespace SetupTool
{
    public class FileDownloadStatus
    {
        public FileDownloadState State { get; set; }
        public int ProgressPercentage { get; set; }
        public string PathToFile { get; set; }
        [JsonIgnore]
        public Exception Error { get; set; }
    }
}
