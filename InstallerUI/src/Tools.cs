/*
 * Helpers for the installer UI around the bootstrapper engine: turning an embedded GDI bitmap into
 * a WPF image, resolving the installed program's executable path from the LaunchTarget engine
 * variable, and ending running copies of that program by file name. Image and process failures are
 * caught and logged through the shared Logger instead of being thrown.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace InstallerUI {
    internal class Tools {
        private readonly BootstrapperApplication _bootstrapper;
        private readonly Logger _logger;

        public Tools(Logger logger, BootstrapperApplication bootstrapper) {
            _logger = logger;
            _bootstrapper = bootstrapper;
        }

        public BitmapImage GetBitmapFromResource(Bitmap bitmap) {
            try {
                BitmapImage bitmapImage = new BitmapImage();
                using (Bitmap compatibleBitmap = new Bitmap(bitmap))
                using (var ms = new MemoryStream()) {
                    compatibleBitmap.Save(ms, ImageFormat.Png);

                    // Save leaves the stream at its end; without rewinding, the decoder would read
                    // no data.
                    ms.Position = 0;
                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = ms;
                    // OnLoad makes EndInit read the whole stream now, so the image stays valid
                    // after the using blocks dispose the stream.
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.EndInit();
                }
                return bitmapImage;
            }
            catch (Exception e) {
                _logger.Error(e.Message);
                return null;
            }
        }

        public string GetFullExeFileName() {
            // For a value such as "[LocalAppData]Vendor\App.exe", the placeholder becomes the
            // LocalAppData path plus a backslash, giving a full path.
            return _bootstrapper.Engine.StringVariables["LaunchTarget"].Replace("[LocalAppData]", Environment.GetEnvironmentVariable("LocalAppData") + "\\");
        }

        // Close the running application
        public void KillInstalledApplication() {
            // Only file names are compared, ignoring case, so every running process with the same
            // executable name is killed, whatever its folder.
            var processName = Path.GetFileName(GetFullExeFileName());

            bool killed = false;
            foreach (var process in Process.GetProcesses()) {
                try {
                    if (String.Compare(Path.GetFileName(process.MainModule.FileName), processName, StringComparison.OrdinalIgnoreCase) == 0) {
                        process.Kill();
                        killed = true;
                    }
                }
                catch (Exception e) {
                    // only print in log what is not access denied
                    if (e.HResult != -2147467259) { // access denied error
                        _logger.Log(e.Message ?? "");
                    }
                    _logger.Log($"{process.ToString()}, {e.Message}");
                }
                finally {
                    process.Dispose();
                }
            }

            _logger.Log(killed ? $"The process \"{processName}\" was killed!" : $"The process \"{processName}\" was not found!");
        }
    }
}
