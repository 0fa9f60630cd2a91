/*
 * Creates a system tray icon with Open and Exit menu entries and raises OnOpen or OnExit when they
 * are chosen. Double-clicking the icon raises OnOpen as well.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using NLog;
using SetupTool;

namespace SetupTool.Helpers
{
    public class SysTrayMenu
    {
        static Logger logger = LogManager.GetCurrentClassLogger();
        public NotifyIcon trayIcon;

        public event Action OnOpen;
        public event Action OnExit;

        MenuItem exitMenuItem;

        public SysTrayMenu()
        {
            //Set up how the form should be displayed and add the menu.
            ContextMenu contextMenu = new System.Windows.Forms.ContextMenu();
            contextMenu.MenuItems.Add("Open", OpenItem_Click);
            // The Exit item is kept so that DisableExitButton and EnableExitButton can toggle it
            // later.
            exitMenuItem = contextMenu.MenuItems.Add("Exit", ExitItem_Click);

            // The entry assembly name stays as the tooltip if the assembly has no title or the
            // title lookup throws one of the two caught exceptions.
            string name = Assembly.GetEntryAssembly().GetName().Name;
            try
            {
                name = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? name;
            }
            catch (ArgumentNullException e)
            {
                logger.Error(e);
            }
            catch (AmbiguousMatchException e)
            {
                logger.Error(e);
            }

            //Create the notify icon.
            trayIcon = new NotifyIcon
            {
                Text = name,
                Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location),
                ContextMenu = contextMenu,
                Visible = true
            };

            // Double-clicking behaves the same as choosing Open.
            trayIcon.DoubleClick += (object sender, EventArgs e) => { OnOpen?.Invoke(); };
        }

        public void DisableExitButton()
        {
            // Returns silently when the Exit item is not set.
            if (exitMenuItem == null) return;
            exitMenuItem.Enabled = false;
        }
        public void EnableExitButton()
        {
            if (exitMenuItem == null) return;
            exitMenuItem.Enabled = true;
        }

        void OpenItem_Click(Object sender, EventArgs e)
        {
            OnOpen?.Invoke();
        }

        void ExitItem_Click(Object sender, EventArgs e)
        {
            // The icon is hidden before OnExit handlers run, so it is already gone from the tray
            // while the application shuts down.
            trayIcon.Visible = false;
            OnExit?.Invoke();
        }

        
    }
}
