using System;
using System.Drawing;
using System.Windows.Forms;

namespace SetupTool.Helpers
{
    /// <summary>
    /// This class represent foru which is nor visible.
    /// </summary>
    public class InvisibleForm : Form
    {
        public InvisibleForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;

            Load += InvisibleForm_Load;
        }

        /// <summary>
        /// The size is set to zero on Load, after the window is created. With no border and no
        /// taskbar entry, the form stays out of sight.
        /// </summary>
        private void InvisibleForm_Load(object sender, EventArgs e)
        {
            Size = new Size(0, 0);
        }
    }
}
