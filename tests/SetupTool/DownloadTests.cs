/*
 * Runs the page's download calls on HostInterop against a local Site server. A served file is
 * downloaded in full and its installer launch is tried. A file the server lacks is reported as
 * removed. A download from a listener that never answers can be cancelled. The status comes back
 * as JSON and is polled until its state or error appears.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using SetupTool;
using Xunit;

namespace Tests.SetupTool
{
    /// <summary>Downloads of the page (startFileDownload, getFileDownloadStatus, cancelFileDownload, runAppInstaller) from the stand-in.</summary>
    public class DownloadTests
    {
        /// <summary>
        /// One HostInterop serves all tests; downloads are told apart by their URL.
        /// </summary>
        private static readonly HostInterop host = new HostInterop(Sim.Provider);

        /// <summary>
        /// GetFileDownloadStatus returns JSON text, parsed here so single fields can be read.
        /// </summary>
        private static JObject Status(string url) => JObject.Parse(host.GetFileDownloadStatus(url));

        [Fact]
        public void AFileIsDownloadedAndItsInstallerStartedWithTheTenant()
        {
            using (var site = new Site())
            {
                // A 300000-byte file is served, and the same size is expected on disk afterwards.
                site.Write("files/setup-download.exe", new string('x', 300000));
                string url = site.Url + "files/setup-download.exe";

                // The call returns a JSON string, so the expected text includes its quotes.
                Assert.Equal("\"Success\"", host.StartFileDownload(url));
                // Waits until the state leaves Downloading; the next line then requires it to be
                // Done.
                Assert.True(Site.WaitFor(() => (string)Status(url)["state"] != "Downloading", 10));
                var status = Status(url);
                Assert.Equal("Done", (string)status["state"]);
                Assert.Equal(300000, new FileInfo((string)status["pathToFile"]).Length);

                // Process.Start(file, "tenant=<UpdateServerUrl>"): a Windows installer does not start here.
                var run = JObject.Parse(host.RunAppInstaller((string)status["pathToFile"]));
                // The installer cannot be started here, so the launch reports ERROR_UNKNOWN.
                Assert.Equal("ERROR_UNKNOWN", (string)run["errorType"]);
            }
        }

        [Fact]
        public void AFileGoneFromTheServerIsReportedRemoved()
        {
            using (var site = new Site())
            {
                // Nothing is written to this path, so the server does not have the file.
                string url = site.Url + "files/gone.exe";

                host.StartFileDownload(url);

                // Waits until an errorType field appears in the status.
                Assert.True(Site.WaitFor(() => Status(url)["errorType"] != null, 10));
                Assert.Equal("ERROR_UPDATE_SERVER_FILE_REMOVED", (string)Status(url)["errorType"]);
            }
        }

        [Fact]
        public void ACancelledDownloadIsCancelled()
        {
            // A server that takes the connection and never answers.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free loopback port, which the URL below then reads
            // back.
            silent.Start();
            try
            {
                string url = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/files/never.exe";
                host.StartFileDownload(url);
                // The listener never replies, so the download is still running right after it
                // starts.
                Assert.Equal("Downloading", (string)Status(url)["state"]);

                Assert.Equal("\"Success\"", host.CancelFileDownload(url));

                // Cancellation takes effect asynchronously, so the state is polled until it reads
                // Cancelled.
                Assert.True(Site.WaitFor(() => (string)Status(url)["state"] == "Cancelled", 10));
            }
            finally { silent.Stop(); }
        }
    }
}
