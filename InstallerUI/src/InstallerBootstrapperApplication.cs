using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: BootstrapperApplication(typeof(InstallerUI.InstallerBootstrapperApplication))]

namespace InstallerUI
{
    /// <summary>
    /// The bootstrapper application Burn loads. Run is called on its own STA thread: it composes the
    /// main window and its view model, and is the one IUIInteractionService they use.
    /// </summary>
    public class InstallerBootstrapperApplication : BootstrapperApplication, IUIInteractionService
    {
        private Window _window;
        private IntPtr _windowHandle;
        private int _applyStatus;
        // Set while no apply runs or is planned, so Run quits only after that apply has completed.
        private readonly ManualResetEvent _applyIdle = new ManualResetEvent(true);

        protected override void Run()
        {
            // A command line uninstall is planned by the view model's DetectComplete, which may close
            // a window that is not shown before the apply begins.
            DetectComplete += (s, e) =>
            {
                if (Command.Action == LaunchAction.Uninstall)
                    _applyIdle.Reset();
            };
            PlanComplete += (s, e) =>
            {
                if (e.Status < 0)
                    _applyIdle.Set();
            };

            using (var container = new CompositionContainer(new AssemblyCatalog(Assembly.GetExecutingAssembly())))
            {
                container.ComposeExportedValue<BootstrapperApplication>(this);
                container.ComposeExportedValue(Engine);
                container.ComposeExportedValue<IUIInteractionService>(this);

                _window = container.GetExportedValue<Window>("MainWindow");
                // Apply is called on the engine thread, which cannot ask the window for its handle.
                _windowHandle = new WindowInteropHelper(_window).EnsureHandle();

                // After the view model's handlers, so what it posts when the apply completes runs
                // before the shutdown.
                ApplyBegin += (s, e) => _applyIdle.Reset();
                ApplyComplete += (s, e) =>
                {
                    _applyStatus = e.Status;
                    _applyIdle.Set();
                    // A run without a window ends here too, also when the apply ran no package.
                    if (Command.Display != Display.Full && Command.Display != Display.Passive)
                        RunOnUIThread(_window.Dispatcher.InvokeShutdown);
                };

                Engine.Detect();
                if (Command.Display == Display.Full || Command.Display == Display.Passive)
                {
                    _window.Show();
                }

                // Runs until the window closes or, in a run without a window, the apply completes.
                Dispatcher.Run();
                _applyIdle.WaitOne();
                Engine.Quit(_applyStatus);
            }
        }

        public void ShowMessageBox(string message)
        {
            MessageBox.Show(message);
        }

        public void CloseUIAndExit()
        {
            // Closing the window ends the dispatcher (MainWindow's Closed handler), and Run quits.
            _window.Dispatcher.BeginInvoke(new Action(_window.Close));
        }

        public void RunOnUIThread(Action body)
        {
            // Posted, so the engine thread that raised the event does not wait for the UI.
            _window.Dispatcher.BeginInvoke(body);
        }

        public IntPtr GetMainWindowHandle()
        {
            return _windowHandle;
        }
    }
}
