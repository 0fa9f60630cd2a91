using CefSharp;
using CefSharp.WinForms;
using DeviceDataProvider;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace SetupTool
{
    /// <summary>
    /// Main window hosting the Chromium browser. A logo and progress bar cover the area until the
    /// page finishes loading.
    /// </summary>
    public class Main : Form
    {
        static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Scripts are sent to the page only while this is true. Calls made during a load are
        /// dropped, not queued.
        /// </summary>
        bool loaded = false;
        ChromiumWebBrowser browse = null;
        string screenName;
        HostInterop hostInterop;
        string webUIBaseUrl;
        bool closeConfirmed = false;     

        #region Win API constants
        const int WM_SYSCOMMAND = 0x112;
        const int MF_STRING = 0x0;
        const int MF_SEPARATOR = 0x800;

        /// <summary>
        /// Custom system menu ids. Test device plug toggles take ids from SYSMENU_CHECK_UPDATES + 1
        /// upward, so these must stay below that range.
        /// </summary>
        const int SYSMENU_SHOW_DEV_TOOLS = 1;
        const int SYSMENU_REFRESH = 2;
        const int SYSMENU_CHECK_UPDATES = 3;

        int sysMenuSmartReleaseBegin = 0;
        /// <summary>
        /// Maps a system menu command id to an index in TestDevices. Only ids above
        /// sysMenuSmartReleaseBegin are looked up.
        /// </summary>
        Dictionary<int, int> smartReleaseDevices = new Dictionary<int, int>();
        #endregion Win API constants

        /// <summary>
        /// An empty screenName loads the base page with no route fragment.
        /// </summary>
        public Main(HostInterop hostInterop, string webUIBaseUrl, string screenName = "")
        {
            this.screenName = screenName;
            this.hostInterop = hostInterop;
            this.webUIBaseUrl = webUIBaseUrl;

            InitializeComponent();

            try
            {
                // Add assembly title in text of the form
                Text = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>().Title;
            }
            catch (ArgumentNullException e)
            {
                logger.Error(e);
            }
            catch (AmbiguousMatchException e)
            {
                logger.Error(e);
            }

            InitializeCEFUI();
        }

        void InitializeCEFUI()
        {
            // CEF can be initialised once per process, so a later Main reuses the first instance's
            // settings and scheme registration.
            if (!Cef.IsInitialized)
            {
                var settings = new CefSettings();
                settings.BrowserSubprocessPath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
                    "CefSharp.BrowserSubprocess.exe");
                settings.CefCommandLineArgs.Add("disable-gpu", "1");
                settings.CefCommandLineArgs.Add("disable-background-mode", "1");
                settings.CefCommandLineArgs.Add("disable-plugins", "1");
                settings.CefCommandLineArgs.Add("disable-plugins-discovery", "1");
                settings.CefCommandLineArgs.Add("disable-translate", "1");

                // Add access to LocalFile resources
                settings.CefCommandLineArgs.Add("allow-file-access-from-files", "1");
                settings.CefCommandLineArgs.Add("allow-access-from-files", "1");
                settings.CefCommandLineArgs.Add("allow-universal-access-from-files", "1");

                // Renderer process settings (In order to run on Chrome V69+)
                settings.CefCommandLineArgs.Add("renderer-process-limit", "0");

                // Disable gpuShaderDiskCache (fix issue with error message after laptop unlocking)
                settings.CefCommandLineArgs.Add("disable-gpu-shader-disk-cache", "1");

                // Enable Legacy javascript bindings
                CefSharpSettings.LegacyJavascriptBindingEnabled = true;
                settings.RegisterScheme(new CefCustomScheme()
                {
                    SchemeName = EmbedResourceHandler.SchemeName,
                    SchemeHandlerFactory = new EmbedResourceHandler()
                });

                Cef.Initialize(settings);
            }

            LoadCEFUI();
            // Centres the logo and progress bar once, before any Resize event has fired.
            Main_Resize(null, null);
        }
               
        // Navigate to specified screen
        public void GoTo(string screenName)
        {
            this.screenName = screenName;
            string url = BuildWebUIUrl();
            // The follow-up script below runs only if loaded is still true at that moment. Once
            // the load has flipped it to false, the script is dropped.
            browse.Load(url);

            // run additional operations depending on specified screen
            switch (screenName)
            {
                    case "firmware-update":
                    RefreshWebUI();
                    break;

                case "application-settings":
                    RefreshApplicationSettings();
                    break;
            }
        }

        // Refresh page in WebUI
        public void RefreshWebUI()
        {
            ExecuteScriptAsync("document.location.reload();");
        }

        //Refresh all devices
        public void RefreshDevices()
        {
            ExecuteScriptAsync("refreshDevices();");
        }

        // Refresh specific device
        public void RefreshDeviceSettings(string serialKey)
        {
            ExecuteScriptAsync($"refreshDeviceSettings({ToJsString(serialKey)});");
        }

        // Refresh devices and their settings
        public void RefreshDevicesAndSettings(string serialKey)
        {
            ExecuteScriptAsync($"refreshDevicesAndSettings({ToJsString(serialKey)});");
        }
               

        // Raised when a device was added
        public void AddDevice(string serialKey)
        {
            ExecuteScriptAsync($"addDevice({ToJsString(serialKey)});");
        }

        // Raised when a device was removed
        public void RemoveDevice(string serialKey)
        {
            ExecuteScriptAsync($"removeDevice({ToJsString(serialKey)});");
        }

        // Raised when a device was updated
        public void UpdateDevice(string serialKey)
        {
            ExecuteScriptAsync($"updateDevice({ToJsString(serialKey)});");
        }

        // Refresh application settings
        public void RefreshApplicationSettings()
        {
            ExecuteScriptAsync($"refreshApplicationSettings();");
        }

        // Encode a value as a quoted JavaScript string literal
        static string ToJsString(string value)
        {
            // Null becomes "" so the page never gets null. Quotes and backslashes are escaped; for
            // example, a"b becomes "a\"b" with the quotes included.
            return JsonConvert.ToString(value ?? "");
        }

        // Execute JS script asynchronously
        void ExecuteScriptAsync(string script)
        {
            try
            {
                // Errors from the browser are logged and swallowed, so callers never see them.
                if (loaded)
                {
                    browse.ExecuteScriptAsync(script);
                    logger.Trace("Pass command to the Web UI: " + script);
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        // Build URL to Web UI
        string BuildWebUIUrl()
        {
            string url = webUIBaseUrl;
            url += $"?lang={Thread.CurrentThread.CurrentUICulture.Name}";

            if (!string.IsNullOrEmpty(screenName))
            {
                url += $"#/{screenName}";
            }

            return url;
        }

        void LoadCEFUI()
        {
            string url = BuildWebUIUrl();
            // The "host" object registered below relies on the legacy binding enabled in
            // InitializeCEFUI.
            browse = new ChromiumWebBrowser(url);
            browse.Dock = DockStyle.Fill;
            Controls.Add(browse);

            // Add a methods of a host interate with the UI
            browse.RegisterAsyncJsObject("host", hostInterop);
            browse.LoadingStateChanged += Browse_LoadingStateChanged;
        }

        // Raised when the LoadingState of the WebView has changed:
        // bool CanGoBack, bool CanGoForward, bool IsLoading
        //  param e is LoadingStateChangedEventArgs, nesessary contains IsLoading flag
        private void Browse_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            // Events can still arrive after UnloadCEFUI has cleared browse.
            if (browse == null) return;

            if (!e.IsLoading)
            {
                // Loading done
                picProgress.BeginInvoke(new Action(() =>
                {
                    loaded = true;
                    picProgress.Visible = false;
                    // The logo is never shown again. Later loads only hide the browser until they
                    // finish.
                    picLogo.Visible = false;                    
                    browse.Visible = true;
                }));
            }
            else
            {
                // Loading started
                browse.BeginInvoke(new Action(() =>
                {
                    loaded = false;
                    browse.Visible = false;
                }));                
            }
        }

        // Unload CEF application from Main form
        void UnloadCEFUI()
        {
            if (browse != null)
            {
                this.Controls.Remove(browse);
                browse.Dispose();
                browse = null;
            }
        }

        private void Main_Resize(object sender, EventArgs e)
        {
            // Example with the designer sizes: (804 - 264) / 2 = 270 for the bar. The logo gets
            // Left (804 - 269) / 2 = 267 and Top (581 - 51) / 2 - 70 = 195.
            picProgress.Left = (ClientSize.Width - picProgress.Width) / 2;
            picProgress.Top = (ClientSize.Height - picProgress.Height) / 2;

            picLogo.Left = (ClientSize.Width - picLogo.Width) / 2;
            picLogo.Top = (ClientSize.Height - picLogo.Height) / 2 - 70;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            // The id mapping is filled before any user32 call, so the ids work even where the
            // menu cannot be drawn.
            var testDevices = (hostInterop.DataProvider as TestDeviceDataProvider)?.TestDevices;
            if (testDevices != null)
            {
                sysMenuSmartReleaseBegin = SYSMENU_CHECK_UPDATES + testDevices.Count;
                for (int i = 0; i < testDevices.Count; i++)
                    smartReleaseDevices[sysMenuSmartReleaseBegin + i + 1] = i;
            }

            try
            {
                IntPtr sysMenu = WinAPIHelper.GetSystemMenu(Handle, false);
                WinAPIHelper.AppendMenu(sysMenu, MF_SEPARATOR, 0, string.Empty);
                WinAPIHelper.AppendMenu(sysMenu, MF_STRING, SYSMENU_SHOW_DEV_TOOLS, "Show dev tools");
                WinAPIHelper.AppendMenu(sysMenu, MF_STRING, SYSMENU_REFRESH, "Refresh");
                WinAPIHelper.AppendMenu(sysMenu, MF_STRING, SYSMENU_CHECK_UPDATES, "Check for updates");

                if (testDevices != null)
                {
                    WinAPIHelper.AppendMenu(sysMenu, MF_SEPARATOR, 0, string.Empty);
                    for (int i = 0; i < testDevices.Count; i++)
                        WinAPIHelper.AppendMenu(sysMenu, MF_STRING, SYSMENU_CHECK_UPDATES + i + 1, "Plug/unplug " + testDevices[i].serialKeyFP);

                    WinAPIHelper.AppendMenu(sysMenu, MF_SEPARATOR, 0, string.Empty);
                    for (int i = 0; i < testDevices.Count; i++)
                        WinAPIHelper.AppendMenu(sysMenu, MF_STRING, sysMenuSmartReleaseBegin + i + 1, "Toggle smart release " + testDevices[i].serialKeyFP);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        protected override void WndProc(ref Message m)
        {
            // Default system command handling runs first. The custom ids are checked afterwards
            // against the raw WParam.
            base.WndProc(ref m);

            if (m.Msg == WM_SYSCOMMAND)
            {
                // Handle menu item
                if ((int)m.WParam == SYSMENU_SHOW_DEV_TOOLS)
                {
                    // show dev tools
                    browse.ShowDevTools();
                }

                if ((int)m.WParam == SYSMENU_REFRESH)
                {
                    // refresh WebUI
                    RefreshWebUI();
                }

                if ((int)m.WParam == SYSMENU_CHECK_UPDATES)
                {
                    // updagte handler
                    Program.CheckForUpdates();
                }

                // Test device entries are handled only when the data provider is the test
                // provider.
                if (hostInterop.DataProvider is TestDeviceDataProvider)
                {
                    TestDeviceDataProvider dp = hostInterop.DataProvider as TestDeviceDataProvider;
                    var testDevices = dp.TestDevices;

                    for (int i = 0; i < testDevices.Count; i++)
                    {
                        // Ids are consecutive: with three test devices, ids 4, 5 and 6 toggle
                        // devices 0, 1 and 2 between plugged and unplugged.
                        if ((int)m.WParam == SYSMENU_CHECK_UPDATES + i + 1)
                        {
                            string serialKey = testDevices[i].serialKeyFP;

                            if (dp.IsDevicePluggedIn(serialKey))
                            {
                                // unplug headset
                                dp.UnplugDevice(serialKey);
                            }
                            else
                            {
                                // plug-in headset
                                dp.PlugInDevice(serialKey);
                            }
                        }
                    }

                    // With sysMenuSmartReleaseBegin still 0, every positive id is looked up in
                    // smartReleaseDevices.
                    if ((int)m.WParam > sysMenuSmartReleaseBegin)
                    {
                        int deviceIndex;
                        if (smartReleaseDevices.TryGetValue((int)m.WParam, out deviceIndex))
                        {
                            string serialKey = testDevices[deviceIndex].serialKeyFP; 
                            // The toggle is ignored unless the device is plugged in and reports
                            // smart release.
                            if (dp.IsDevicePluggedIn(serialKey) && dp.IsSmartRelease(serialKey))
                            {
                                dp.ToggleSR(serialKey);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the flag first so the FormClosing handler lets this Close proceed instead of asking
        /// the page again.
        /// </summary>
        public void ConfirmedFormClose()
        {
            closeConfirmed = true;
            Close();
        }

        /// <summary>
        /// Only a confirmed close or a Windows shutdown goes through. Any other close is cancelled
        /// and handed to the page. If the page is not loaded, that request is dropped and the
        /// window simply stays open.
        /// </summary>
        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            // WebUI confirmed that all changes were commited or user agreed with exit
            // or we are shutting down / restaring the system
            // or there was a request from the system, do not cancel it

            if (closeConfirmed || (e.CloseReason == CloseReason.WindowsShutDown))
            {
                // hide and unload the main form
                Visible = false;
                UnloadCEFUI();
            }
            else
            {
                // one of these reasons:
                // cancel -> cancel closing, and ask the WebUI to ask user for closing confirmation (comfirmedFormClose will be called if agreed)
                // UserClosing - Left mouse button double-click on system menu or the Close button, User closing the window with alt-f4, or user closing via task manager
                // WindowsShutDown - Operating system is shutting down.  This value is new for the .NET Framework 2.0.
                // None - The cause of the closure cannot be determined.
                // MdiFormClosing - The MDI parent form is closing causing all MDI child forms to close. The MDI parent form's Close event is passed as an argument to the FormClosing event of MDI child forms. The CloseReason.MdiFormClosing value is assigned to the CloseReason property of the FormClosingEventArgs that contains the event data.
                // FormOwnerClosing - The owner form is closing causing any owned forms to close. The owner form's Close event is passed as an argument to the FormClosing event of owned forms.The CloseReason.FormOwnerClosing value is assigned to the CloseReason property of the FormClosingEventArgs that contains the event data.
                // TaskManagerClosing - The Windows Task Manager is closing the application. The CloseReason.TaskManagerClosing value is assigned to the CloseReason property of the FormClosingEventArgs that contains the event data.
                e.Cancel = true;
                ExecuteScriptAsync($"confirmApplicationClosing();");
            }
        }

        #region Default Form code
        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
            picLogo = new PictureBox();
            picProgress = new PictureBox();
            ((ISupportInitialize)picLogo).BeginInit();
            ((ISupportInitialize)picProgress).BeginInit();
            SuspendLayout();
            // 
            // picLogo
            // 
            picLogo.Image = Properties.Resources.logo;
            picLogo.Location = new Point(259, 182);
            picLogo.Name = "picLogo";
            picLogo.Size = new Size(269, 51);
            picLogo.SizeMode = PictureBoxSizeMode.Zoom;
            picLogo.TabIndex = 1;
            picLogo.TabStop = false;
            // 
            // picProgress
            // 
            picProgress.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            picProgress.Image = Properties.Resources.progress;
            picProgress.Location = new Point(260, 270);
            picProgress.MaximumSize = new Size(264, 1);
            picProgress.MinimumSize = new Size(264, 1);
            picProgress.Name = "picProgress";
            picProgress.Size = new Size(264, 1);
            picProgress.TabIndex = 0;
            picProgress.TabStop = false;
            // 
            // Main
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.White;
            ClientSize = new Size(804, 581);
            Controls.Add(picLogo);
            Controls.Add(picProgress);
            Icon = Properties.Resources.favicon;
            KeyPreview = true;
            MinimumSize = new Size(820, 620);
            Name = "Main";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Setup Tool";
            FormClosing += Main_FormClosing;
            Resize += Main_Resize;
            ((ISupportInitialize)picLogo).EndInit();
            ((ISupportInitialize)picProgress).EndInit();
            ResumeLayout(false);
        }
        private PictureBox picLogo;
        private PictureBox picProgress;
        #endregion Default Form code
    }
}
