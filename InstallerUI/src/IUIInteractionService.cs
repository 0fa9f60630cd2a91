/*
 * Groups UI actions (message boxes, exiting, UI-thread dispatch, main window handle) behind one
 * interface.
 */
using System;
using Microsoft.Practices.Prism.Mvvm;

namespace InstallerUI
{
    public interface IUIInteractionService
    {
        void ShowMessageBox(string message);
        void CloseUIAndExit();
        void RunOnUIThread(Action body);
        IntPtr GetMainWindowHandle();
    }
}
