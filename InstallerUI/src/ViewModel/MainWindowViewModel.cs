/*
 * Drives a WiX bootstrapper run through detect, plan and apply, and reflects each stage in
 * WPF-bound properties and commands. The constructor subscribes to engine events. DetectBegin sets
 * State, DetectRelatedBundle sets Downgrade, and DetectComplete may plan on its own. PlanComplete
 * starts Apply, ExecuteProgress feeds the progress bar and cancellation, and ApplyComplete shows
 * the done page and runs post-install or post-uninstall work. Engine events arrive off the UI
 * thread, so UI-facing changes are marshalled through the interaction service or the window
 * dispatcher. The install and uninstall can-execute predicates also set button and license
 * visibility, and they are re-run whenever State or Installing changes.
 */
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;


using InstallerUI.View;
using InstallerUI.Properties;

namespace InstallerUI.ViewModel
{
    /// <summary>
    /// NonShared tells MEF to build a new instance for every import rather than sharing one.
    /// </summary>
    [Export, PartCreationPolicy(CreationPolicy.NonShared)]
    public class MainWindowViewModel : BindableBase
    {
        private readonly BootstrapperApplication _bootstrapper;
        private readonly Engine _engine;
        private readonly Logger _logger;
        /// <summary>
        /// Set only by InitWindow; the handlers that dereference it rely on InitWindow having run
        /// first.
        /// </summary>
        private MainWindow _window;
        private readonly Tools _tools;
        /// <summary>
        /// Set by ExecutePackageComplete and never reset here; ApplyComplete does nothing while it
        /// is false.
        /// </summary>
        private bool _packageExecuted;


        private const string InstallationInProgressMessage = "In progress...";
        private const string InstallationSuccessMessage = "Installed successfully!";
        private const string UninstallationSuccessMessage = "Uninstalled successfully!";
        /// <summary>
        /// Besides being shown, this text is compared in ApplyComplete to detect that a cancel
        /// already set the done status.
        /// </summary>
        private const string InstallationCancelledMessage = "Cancelled";

        /// <summary>
        /// MEF fills field imports after the importing constructor returns, so the constructor only
        /// captures it in lambdas that run later, once engine events fire.
        /// </summary>
        [Import]
        private IUIInteractionService _interactionService;

        [ImportingConstructor]
        public MainWindowViewModel(BootstrapperApplication bootstrapper, Engine engine)
        {
            _bootstrapper = bootstrapper;
            _engine = engine;
            // The logger writes through the engine, and the tools helper is given both the logger
            // and the bootstrapper.
            _logger = new Logger(_engine);
            _tools = new Tools(_logger, _bootstrapper);
            // Subscribed before the handlers below, so on events such as Error the logging handler
            // is invoked first.
            SetupEventHandlersForLogging();
            // Set during construction, before any plan is requested by this class, so every plan
            // sees these values.
            _engine.StringVariables["Prerequisite"] = "1";
            _engine.StringVariables["InstallLevel"] = "100";
            SetLogoImage();

            // initialization that might be overwrite later 
            BtnUninstallVisibility = Visibility.Hidden;

            // Install: swaps in the progress page, stops the installed application, then plans.
            // Planning is asynchronous; its result arrives in the PlanComplete handler, which
            // starts Apply.
            _installCommandValue = new DelegateCommand(() =>
            {
                InflateUserControl(new UserControlInstallProgress());
                InstallationStatus = InstallationInProgressMessage;

                _tools.KillInstalledApplication();
                _engine.Plan(LaunchAction.Install);

            }, () =>
            {
                // Besides answering WPF, the predicate drives the UI. For example, with State
                // DetectedPresent the result is false, so the license controls and the install
                // button are collapsed.
                var result = !Installing &&
                             State == InstallationState.DetectedAbsent;
                ShowLicenseControls(result);
                BtnInstallVisibility = result ? Visibility.Visible : Visibility.Collapsed;
                return result;
            });

            // Uninstall mirrors install but plans LaunchAction.Uninstall and writes a marker line
            // to the log first.
            this._uninstallCommandValue = new DelegateCommand(() =>
            {
                InflateUserControl(new UserControlInstallProgress());
                InstallationStatus = InstallationInProgressMessage;

                this._logger.Log("===== Uninstall =====");

                _tools.KillInstalledApplication();
                this._engine.Plan(LaunchAction.Uninstall);

            }, () =>
            {
                // Also false when the command line already asked for uninstall, because
                // DetectComplete then plans the uninstall itself.
                var result = !Installing &&
                             State == InstallationState.DetectedPresent &&
                             _bootstrapper.Command.Action != LaunchAction.Uninstall;
                BtnUninstallVisibility = result ? Visibility.Visible : Visibility.Collapsed;
                return result;
            });

            // Close, launch and cancel are always executable; their work lives in the methods
            // below.
            this._closeCommandValue = new DelegateCommand(() => { CloseMethod(); }, () => true);

            this._launchAndCloseCommandValue = new DelegateCommand(() => { LaunchAndCloseMethod(); }, () => true);

            this._cancelCommandValue = new DelegateCommand(() => { CancelMethod(); }, () => true);


            // Runs on the engine thread; the State change is marshalled, and its setter re-queries
            // both command predicates.
            _bootstrapper.DetectBegin += (s, ea) =>
            {
                _logger.Log("DetectBegin", ea);
                _interactionService.RunOnUIThread(() =>
                    State = (ea.Installed) ? InstallationState.DetectedPresent : InstallationState.DetectedAbsent);
            };
            // Each reported related bundle overwrites Downgrade, so the last one reported decides.
            // A Downgrade or None operation counts as a downgrade. This assignment is not
            // marshalled to the UI thread.
            this._bootstrapper.DetectRelatedBundle += (s, ea) =>
            {
                _logger.Log("DetectRelatedBundle", ea);
                this.Downgrade = ea.Operation == RelatedOperation.Downgrade ||
                                 ea.Operation == RelatedOperation.None;
            };
            this._bootstrapper.DetectComplete += (s, ea) =>
            {
                _logger.Log("DetectComplete");
                this.DetectComplete(s, ea);
            };
            // Status is an HRESULT, so a negative value means planning failed and Apply is not
            // started. The main window handle is passed to Apply as the parent window.
            this._bootstrapper.PlanComplete += (s, ea) =>
            {
                _logger.Log("PlanComplete", ea);
                if (ea.Status >= 0)
                    this._engine.Apply(_interactionService.GetMainWindowHandle());
            };

            // Installing set to true disables both install and uninstall through their predicates.
            this._bootstrapper.ApplyBegin += (s, ea) =>
            {
                _logger.Log("ApplyBegin");
                _interactionService.RunOnUIThread(() => { Installing = true; });
            };

            this._bootstrapper.ExecutePackageBegin += (s, ea) =>
            {
                _logger.Log("ExecutePackageBegin", ea);
            };

            // The done page and the post-install work wait until the whole apply has completed,
            // so every package of the bundle has run. An apply that ran no package leaves them out.
            this._bootstrapper.ApplyComplete += (s, ea) =>
            {
                _logger.Log("ApplyComplete", ea);
                // An apply that reports completion without any ExecutePackageComplete leaves the
                // UI untouched.
                if (!_packageExecuted)
                    return;
                _interactionService.RunOnUIThread(() =>
                {
                    // The detected state says which way this run went. Absent before apply means
                    // this run installed; present means it uninstalled.
                    bool install = State == InstallationState.DetectedAbsent;


                    // value must be kept when a cancel occured
                    if (string.CompareOrdinal(InstallationStatusDone, InstallationCancelledMessage) != 0)
                    {
                        // A negative HRESULT is reported the same way as a user cancel, and no
                        // launch button is offered.
                        if (ea.Status < 0)
                        {
                            InstallationStatusDone = InstallationCancelledMessage;
                            BtnLaunchVisibility = Visibility.Collapsed;
                        }
                        else
                        {
                            // Only a successful install shows the launch button.
                            InstallationStatusDone = install ? InstallationSuccessMessage : UninstallationSuccessMessage;
                            BtnLaunchVisibility = install ? Visibility.Visible : Visibility.Collapsed;

                            if (InstallationStatusDone == InstallationSuccessMessage)
                            {
                                //Create eventlog source based on exe name
                                try
                                {
                                    // The event source is named after the installed executable's
                                    // file name and registered under the Application log. Any
                                    // failure is logged and the config update below still runs.
                                    string exe = Path.GetFileName(_tools.GetFullExeFileName());
                                    if (!EventLog.SourceExists(exe))
                                    {
                                        EventLog.CreateEventSource(exe, "Application");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.Error(ex.Message + "Unable to create the eventlog source");
                                }

                                //Update the config file with UpdateServerUrl param
                                string cfgFile = _tools.GetFullExeFileName() + ".config";
                                _logger.Log("Update the " + cfgFile);
                                try
                                {
                                    // A Tenant command-line value takes precedence; otherwise the
                                    // UpdateServerUrl engine variable is written.
                                    string parameter = Tenant;
                                    if(!string.IsNullOrEmpty(parameter))
                                    {
                                        AppConfigUpdater.UpdateApplicationSettingValue(cfgFile, "UpdateServerUrl",parameter);
                                    }
                                    else
                                    {
                                        AppConfigUpdater.UpdateApplicationSettingValue(cfgFile, "UpdateServerUrl", _engine.StringVariables["UpdateServerUrl"]);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.Error(ex.Message);
                                }
                            }
                            else // Clear left over files if any
                            {
                                // Uninstall branch: the whole directory holding the installed
                                // executable is deleted recursively. Each cleanup step below has
                                // its own try, so one failure does not skip the others.
                                var path = Path.GetDirectoryName(_tools.GetFullExeFileName());
                                if (Directory.Exists(path))
                                {
                                    try
                                    {
                                        Directory.Delete(path, true);
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.Error("Failed to remove leftover files: " + ex.Message);
                                    }
                                }

                                // This CEF folder is under the current user's local application
                                // data.
                                var cefPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CEF");
                                if (Directory.Exists(cefPath))
                                {
                                    try
                                    {
                                        Directory.Delete(cefPath, true);
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.Error("Failed to remove CEF cache: " + ex.Message);
                                    }
                                }

                                try
                                {
                                    // Opens the 64-bit view of HKLM and removes the
                                    // Installer\Folders value named by the deleted directory plus
                                    // a trailing separator. The null-conditional calls skip a
                                    // missing key. Passing false to DeleteValue avoids a throw
                                    // when the value is absent.
                                    using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                                    using (RegistryKey regKey = key?.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\Folders", true))
                                        regKey?.DeleteValue(path + Path.DirectorySeparatorChar, false);
                                }
                                catch (Exception ex)
                                {
                                    _logger.Error("Failed to remove registry key: " + ex.Message);
                                }
                            }
                        }
                    }
                    // With full or passive display the done page is shown; otherwise the
                    // dispatcher is shut down, which ends the UI loop.
                    if (_bootstrapper.Command.Display == Display.Full || _bootstrapper.Command.Display == Display.Passive)
                    {
                        InflateUserControl(new UserControlDone());
                    }
                    else
                    {
                        _window.Dispatcher.InvokeShutdown();
                    }
                });
            };

            // Uses the same lock as CancelMethod. While the cancel confirmation box is open, this
            // engine-thread handler waits, and it then reads the user's answer.
            this._bootstrapper.ExecuteProgress += (s, ea) =>
            {
                lock (resLock)
                {
                    _logger.Log("ExecuteProgress", ea);
                    // Setting Result to Cancel asks the engine to stop; ApplyComplete then sees a
                    // negative status.
                    if (IsCancelled)
                        ea.Result = Result.Cancel;

                    _interactionService.RunOnUIThread(() =>
                    {
                        // OverallPercentage is the engine's whole-run percentage, written to the
                        // bound progress value on the UI thread.
                        GlobalProgress = ea.OverallPercentage;
                    });
                }
            };

            // Records that at least one package ran, which lets ApplyComplete proceed.
            this._bootstrapper.ExecutePackageComplete += (s, ea) =>
            {
                _logger.Log("ExecutePackageComplete", ea);
                _packageExecuted = true;
            };

            // The error reaches two handlers: the logging one added earlier, then this one.
            _bootstrapper.Error += new EventHandler<Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs>(Bootstrapper_Error);
        }

        /// <summary>
        /// Takes the first command-line argument starting with "Tenant", ignoring case, and returns
        /// the text after its first '=' with quotes removed. For example Tenant='abc' gives abc,
        /// and Tenant=a=b gives a. An argument without '=', or no such argument, gives an empty
        /// string.
        /// </summary>
        private string Tenant
        {
            get
            {
                string tenantArg = _bootstrapper.Command.GetCommandLineArgs().Where(x => x.StartsWith("Tenant", System.StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                if (!String.IsNullOrEmpty(tenantArg) && tenantArg.Split('=').Length > 1)
                {
                    return tenantArg.Split('=')[1].Replace("\"", "").Replace("'", "");
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Logs the error, then shows its message in a box only for full or passive display.
        /// </summary>
        private void Bootstrapper_Error(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs e)
        {
            _logger.Log("Bootstrapper_Error", e);
            // A quiet or no-UI run is unattended: a modal dialog there would stall the engine.
            if (_bootstrapper.Command.Display == Display.Full || _bootstrapper.Command.Display == Display.Passive)
                MessageBox.Show(e.ErrorMessage);
        }

        /// <summary>
        /// Pure logging subscriptions, one per engine event, with no effect on the flow; events
        /// with behaviour are handled in the constructor.
        /// </summary>
        private void SetupEventHandlersForLogging()
        {
            _bootstrapper.Startup += (_, ea) =>
            {
                _logger.Log("Startup");
            };
            this._bootstrapper.Shutdown += (_, ea) =>
            {
                _logger.Log("Shutdown");
            };
            this._bootstrapper.SystemShutdown += (_, ea) =>
            {
                _logger.Log("SystemShutdown", ea);
            };
            this._bootstrapper.DetectCompatiblePackage += (_, ea) =>
            {
                _logger.Log("DetectCompatiblePackage", ea);
            };
            this._bootstrapper.DetectForwardCompatibleBundle += (_, ea) =>
            {
                _logger.Log("DetectForwardCompatibleBundle", ea);
            };
            this._bootstrapper.DetectMsiFeature += (_, ea) =>
            {
                _logger.Log("DetectMsiFeature", ea);
            };
            this._bootstrapper.DetectPackageBegin += (_, ea) =>
            {
                _logger.Log("DetectPackageBegin", ea);
            };
            this._bootstrapper.DetectPackageComplete += (_, ea) =>
            {
                _logger.Log("DetectPackageComplete", ea);
            };
            this._bootstrapper.DetectPriorBundle += (_, ea) =>
            {
                _logger.Log("DetectPriorBundle", ea);
            };
            this._bootstrapper.DetectRelatedMsiPackage += (_, ea) =>
            {
                _logger.Log("DetectRelatedMsiPackage", ea);
            };
            this._bootstrapper.DetectTargetMsiPackage += (_, ea) =>
            {
                _logger.Log("DetectTargetMsiPackage", ea);
            };
            this._bootstrapper.DetectUpdate += (_, ea) =>
            {
                _logger.Log("DetectUpdate", ea);
            };
            this._bootstrapper.DetectUpdateBegin += (_, ea) =>
            {
                _logger.Log("DetectUpdateBegin", ea);
            };
            this._bootstrapper.DetectUpdateComplete += (_, ea) =>
            {
                _logger.Log("DetectUpdateComplete", ea);
            };
            this._bootstrapper.Elevate += (_, ea) =>
            {
                _logger.Log("Elevate", ea);
            };
            this._bootstrapper.Error += (_, ea) =>
            {
                _logger.Log("Error", ea);
            };

            this._bootstrapper.ExecuteBegin += (_, ea) =>
            {
                _logger.Log("ExecuteBegin", ea);
            };
            this._bootstrapper.ExecuteComplete += (_, ea) =>
            {
                _logger.Log("ExecuteComplete", ea);
            };
            this._bootstrapper.ExecuteFilesInUse += (_, ea) =>
            {
                _logger.Log("ExecuteFilesInUse", ea);
            };
            this._bootstrapper.ExecuteMsiMessage += (_, ea) =>
            {
                _logger.Log("ExecuteMsiMessage", ea);
            };

            this._bootstrapper.ExecutePatchTarget += (_, ea) =>
            {
                _logger.Log("ExecutePatchTarget", ea);
            };

            this._bootstrapper.LaunchApprovedExeBegin += (_, ea) =>
            {
                _logger.Log("LaunchApprovedExeBegin");
            };
            this._bootstrapper.LaunchApprovedExeComplete += (_, ea) =>
            {
                _logger.Log("LaunchApprovedExeComplete", ea);
            };
            this._bootstrapper.PlanBegin += (_, ea) =>
            {
                _logger.Log("PlanBegin", ea);
            };
            this._bootstrapper.PlanCompatiblePackage += (_, ea) =>
            {
                _logger.Log("PlanCompatiblePackage", ea);
            };

            this._bootstrapper.PlanMsiFeature += (_, ea) =>
            {
                _logger.Log("PlanMsiFeature", ea);
            };
            this._bootstrapper.PlanPackageBegin += (_, ea) =>
            {
                _logger.Log("PlanPackageBegin", ea);
            };
            this._bootstrapper.PlanPackageComplete += (_, ea) =>
            {
                _logger.Log("PlanPackageComplete", ea);
            };
            this._bootstrapper.PlanRelatedBundle += (_, ea) =>
            {
                _logger.Log("PlanRelatedBundle", ea);
            };
            this._bootstrapper.PlanTargetMsiPackage += (_, ea) =>
            {
                _logger.Log("PlanTargetMsiPackage", ea);
            };
            this._bootstrapper.Progress += (_, ea) =>
            {
                _logger.Log("Progress", ea);
            };
            this._bootstrapper.RegisterBegin += (_, ea) =>
            {
                _logger.Log("RegisterBegin");
            };
            this._bootstrapper.RegisterComplete += (_, ea) =>
            {
                _logger.Log("RegisterComplete", ea);
            };

            this._bootstrapper.ResolveSource += (_, ea) =>
            {
                _logger.Log("ResolveSource", ea);
            };

            this._bootstrapper.RestartRequired += (_, ea) =>
            {
                _logger.Log("RestartRequired", ea);
            };

            this._bootstrapper.UnregisterBegin += (_, ea) =>
            {
                _logger.Log("UnregisterBegin", ea);
            };

            this._bootstrapper.UnregisterComplete += (_, ea) =>
            {
                _logger.Log("UnregisterComplete", ea);
            };
        }

        /// <summary>
        /// Each command is exposed as ICommand for binding, while the DelegateCommand field is kept
        /// so RaiseCanExecuteChanged can be called.
        /// </summary>
        private readonly DelegateCommand _installCommandValue;
        public ICommand InstallCommand
        {
            get { return this._installCommandValue; }
        }

        private readonly DelegateCommand _uninstallCommandValue;
        public ICommand UninstallCommand
        {
            get { return this._uninstallCommandValue; }
        }

        private readonly DelegateCommand _closeCommandValue;
        public ICommand CloseCommand
        {
            get { return this._closeCommandValue; }
        }

        private readonly DelegateCommand _launchAndCloseCommandValue;
        public ICommand LaunchAndCloseCommand
        {
            get { return this._launchAndCloseCommandValue; }
        }

        private readonly DelegateCommand _cancelCommandValue;
        public ICommand CancelCommand
        {
            get { return this._cancelCommandValue; }
        }

        /// <summary>
        /// Reads the file version attribute of the executing assembly.
        /// </summary>
        public string Version
        {
            get { return Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>().Version; }
        }

        private InstallationState _stateValue;
        /// <summary>
        /// Changing State makes WPF re-run both predicates, which also refreshes the license and
        /// button visibility they set.
        /// </summary>
        public InstallationState State
        {
            get { return _stateValue; }
            set
            {
                SetProperty(ref _stateValue, value);
                _installCommandValue.RaiseCanExecuteChanged();
                _uninstallCommandValue.RaiseCanExecuteChanged();
            }
        }

        private bool _downgradeValue;
        public bool Downgrade
        {
            get { return _downgradeValue; }
            set
            {
                SetProperty(ref _downgradeValue, value);
            }
        }

        private int _globalProgressValue;
        public int GlobalProgress
        {
            get { return _globalProgressValue; }
            set
            {
                SetProperty(ref _globalProgressValue, value);
            }
        }

        private string _installationStatusValue;
        public string InstallationStatus
        {
            get { return _installationStatusValue; }
            set
            {
                SetProperty(ref _installationStatusValue, value);
            }
        }

        /// <summary>
        /// Stays unset until ApplyComplete. Once it holds the cancelled text, later ApplyComplete
        /// runs leave it as it is.
        /// </summary>
        private string _installationStatusDoneValue;
        public string InstallationStatusDone
        {
            get { return _installationStatusDoneValue; }
            set
            {
                SetProperty(ref _installationStatusDoneValue, value);
            }
        }

        private bool _installingValue;
        /// <summary>
        /// Raises CanExecuteChanged like State, since both predicates require Installing to be
        /// false.
        /// </summary>
        public bool Installing
        {
            get { return _installingValue; }
            set
            {
                SetProperty(ref _installingValue, value);
                _installCommandValue.RaiseCanExecuteChanged();
                _uninstallCommandValue.RaiseCanExecuteChanged();
            }
        }

        private bool _licenseAgreeValue;
        /// <summary>
        /// Accepting the license enables the install button, and clearing it disables it again.
        /// </summary>
        public bool LicenseAgree
        {
            get { return _licenseAgreeValue; }
            set
            {
                SetProperty(ref _licenseAgreeValue, value);
                BtnInstallIsEnabled = value; //Enable or disable the UI control through a bool
            }
        }

        private bool _btnInstallIsEnabledValue;
        public bool BtnInstallIsEnabled
        {
            get { return _btnInstallIsEnabledValue; }
            set
            {
                SetProperty(ref _btnInstallIsEnabledValue, value);
            }
        }

        private ImageSource _imageLogoValue;
        public ImageSource ImageLogo
        {
            get { return _imageLogoValue; }
            set
            {
                SetProperty(ref _imageLogoValue, value);
            }
        }

        private Visibility _btnUninstallVisibilityValue;
        public Visibility BtnUninstallVisibility
        {
            get { return _btnUninstallVisibilityValue; }
            set
            {
                SetProperty(ref _btnUninstallVisibilityValue, value);
            }
        }

        private Visibility _licenseCheckBoxVisibilityValue;
        public Visibility LicenseCheckBoxVisibility
        {
            get { return _licenseCheckBoxVisibilityValue; }
            set
            {
                SetProperty(ref _licenseCheckBoxVisibilityValue, value);
            }
        }

        private Visibility _licenseRichTextBoxVisibilityValue;
        public Visibility LicenseRichTextBoxVisibility
        {
            get { return _licenseRichTextBoxVisibilityValue; }
            set
            {
                SetProperty(ref _licenseRichTextBoxVisibilityValue, value);
            }
        }

        /// <summary>
        /// Starts hidden; this class never changes it.
        /// </summary>
        private Visibility _progessbarVisibilityValue = Visibility.Hidden;
        public Visibility ProgressbarVisibility
        {
            get { return _progessbarVisibilityValue; }
            set
            {
                SetProperty(ref _progessbarVisibilityValue, value);
            }
        }

        private Visibility _btnInstallVisibility;
        public Visibility BtnInstallVisibility
        {
            get { return _btnInstallVisibility; }
            set
            {
                SetProperty(ref _btnInstallVisibility, value);
            }
        }

        /// <summary>
        /// Starts collapsed, so the launch button only appears after ApplyComplete reports a
        /// successful install.
        /// </summary>
        private Visibility _btnLaunchVisibility = Visibility.Collapsed;
        public Visibility BtnLaunchVisibility
        {
            get { return _btnLaunchVisibility; }
            set
            {
                SetProperty(ref _btnLaunchVisibility, value);
            }
        }

        #region View methods
        /// <summary>
        /// Must run before engine events that touch the window: it stores the window and shows the
        /// start page.
        /// </summary>
        public void InitWindow(MainWindow window)
        {
            _logger.Log("InitWindow");
            _window = window;
            InflateUserControl(new UserControlMainWindow());
        }

        private void SetLogoImage()
        {
            // Writes the backing field directly; the change notification carries the name passed
            // here rather than ImageLogo.
            SetProperty(ref _imageLogoValue, _tools.GetBitmapFromResource(Resources.logo), "SetLogoImage");
        }

        /// <summary>
        /// Showing the license also collapses the uninstall button; hiding it leaves the uninstall
        /// button as it is.
        /// </summary>
        private void ShowLicenseControls(bool visible = true)
        {
            if (visible)
            {
                LicenseCheckBoxVisibility = Visibility.Visible;
                LicenseRichTextBoxVisibility = Visibility.Visible;
                BtnUninstallVisibility = Visibility.Collapsed;
            }
            else
            {
                LicenseCheckBoxVisibility = Visibility.Collapsed;
                LicenseRichTextBoxVisibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Replaces whatever page the window's StackPanel holds with the given control. Exceptions,
        /// including a window not yet set, are logged, not thrown.
        /// </summary>
        private void InflateUserControl(System.Windows.Controls.UserControl control)
        {
            try
            {
                _window.StackPanel.Children.Clear();
                _logger.Log("Inflate user control: " + control.ToString());
                _window.StackPanel.Children.Add(control);
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
            }
        }
        #endregion

        #region Event handlers
        /// <summary>
        /// Runs on the engine thread after detection. It chooses between an automatic uninstall, an
        /// automatic install or layout, and waiting for the user.
        /// </summary>
        private void DetectComplete(object sender, DetectCompleteEventArgs e)
        {
            // An uninstall requested on the command line is planned at once, whatever the detect
            // status.
            if (_bootstrapper.Command.Action == LaunchAction.Uninstall)
            {
                _engine.Log(LogLevel.Verbose, "Invoking automatic plan for uninstall");
                _interactionService.RunOnUIThread(() =>
                {
                    InflateUserControl(new UserControlInstallProgress());
                    InstallationStatus = InstallationInProgressMessage;
                });

                this._logger.Log("===== Uninstall =====");

                _tools.KillInstalledApplication();
                this._engine.Plan(LaunchAction.Uninstall);
                // If the window was never shown, it closes right after planning the uninstall.
                // DetectComplete runs on the engine thread, so the window is asked on its own.
                if (_window.Dispatcher.Invoke(() => _window.Visibility) != Visibility.Visible)
                {
                    CloseImmediately();
                }
            }
            else if (e.Status >= 0)
            {
                // For a downgrade, the message is built from two window resources. Only full
                // display shows the downgrade page. That page removes the window's closing
                // handler, so closing the window is not intercepted.
                if (Downgrade)
                {
                    string message = string.Format(_window.Resources["InstallationDowngrade"] as string, _window.Resources["Customer"]);
                    _engine.Log(LogLevel.Verbose, message);

                    if (_bootstrapper.Command.Display == Display.Full)
                    {
                        Action action = new Action(() =>
                        {
                            _window.Closing -= _window.OnWindowClosing;
                            InflateUserControl(new UserControlDowngrade());
                            InstallationStatus = message;
                        });
                        _window.Dispatcher.BeginInvoke(action);
                    }
                }

                // Layout is always planned automatically. Passive or silent runs plan an install.
                // Full display waits for InstallCommand.
                if (_bootstrapper.Command.Action == LaunchAction.Layout)
                {
                    _engine.Plan(LaunchAction.Layout);
                }
                else if (_bootstrapper.Command.Display != Display.Full)
                {
                    _engine.Log(LogLevel.Verbose, "Invoking automatic plan for non-interactive mode.");
                    _engine.Plan(LaunchAction.Install);
                }
            }
        }
        #endregion

        #region DelegateCommand methods
        /// <summary>
        /// Written only by CancelMethod and read by the ExecuteProgress handler, both under the
        /// same lock.
        /// </summary>
        bool isCancelledValue;
        public bool IsCancelled
        {
            get { return isCancelledValue; }
            set
            {
                SetProperty(ref isCancelledValue, value);
            }
        }
        private readonly object resLock = new object();
        /// <summary>
        /// The confirmation box is shown while the lock is held. Answering No sets IsCancelled back
        /// to false, so an earlier Yes can be withdrawn before the next progress callback.
        /// </summary>
        private void CancelMethod()
        {
            lock (resLock)
            {
                MessageBoxResult res = MessageBox.Show("Are you sure you want to cancel?", _window.Title,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                this._logger.Log("===== Cancel =====");

                IsCancelled = ((res == MessageBoxResult.Yes) ? true : false);
            }
        }

        private void CloseMethod()
        {
            _interactionService.CloseUIAndExit();
        }

        /// <summary>
        /// Removes the window's closing handler first, so the window closes without further
        /// prompts.
        /// </summary>
        private void CloseImmediately()
        {
            _window.Closing -= _window.OnWindowClosing;
            _logger.Log("Uninstall: CloseUIAndExit");
            _interactionService.CloseUIAndExit();
        }

        /// <summary>
        /// Starts the installed executable with its own folder as working directory, then closes.
        /// If starting fails, the error is logged and the window stays open.
        /// </summary>
        private void LaunchAndCloseMethod()
        {
            try
            {
                var file = _tools.GetFullExeFileName();
                _logger.Log("Launch " + file);
                Process.Start(new ProcessStartInfo(file) { WorkingDirectory = new FileInfo(file).Directory.FullName });
                CloseImmediately();
            }
            catch (Exception ex)
            {
                _logger.Log("ERROR: " + ex.Message);
            }
        }
        #endregion
    }
}
