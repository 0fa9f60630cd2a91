/*
 * Lets the user pick a firmware (.fwu) file and returns its full path, or null when the dialog is
 * cancelled, the file no longer exists, or anything throws (the exception is logged). The dialog
 * is created and shown on the main form's UI thread through BeginInvoke. The calling thread blocks
 * on the wait handle until the dialog closes, and EndInvoke then hands back the lambda's result.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace SetupTool.Providers
{
    public class LocalFWFilesProvider : IFilesProvider
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public string Open()
        {
            string firmwarePath;
            try
            {
                var asyncResult = Program.MainForm.BeginInvoke(new Func<string>(() =>
                {
                    OpenFileDialog openFileDialog = new OpenFileDialog();
                    openFileDialog.Filter = "Firmware files (*.fwu)|*.fwu";
                    openFileDialog.FilterIndex = 2;
                    openFileDialog.RestoreDirectory = true;

                    // Both conditions must hold, so choosing a file that has since disappeared
                    // returns null just like Cancel.
                    if (openFileDialog.ShowDialog() == DialogResult.OK && File.Exists(openFileDialog.FileName))
                    {
                        return openFileDialog.FileName;
                    }
                    else
                    {
                        return null;
                    }
                }));

                asyncResult.AsyncWaitHandle.WaitOne();
                firmwarePath = (string)Program.MainForm.EndInvoke(asyncResult);
            }
            catch(Exception ex)
            {
                logger.Error(ex);
                firmwarePath = null;
            }

            return firmwarePath;
        }
    }
}
