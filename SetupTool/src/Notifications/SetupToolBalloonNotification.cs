using System;
using System.Windows.Forms;

namespace SetupTool.Notifications
{
    public class SetupToolBalloonNotification
    {
        private readonly string title;
        private readonly string text;
        private readonly int duration = 10000;
        private static EventHandler shownBalloonActivated;

        public event EventHandler OnActivated;

        /// <summary>
        /// The first line becomes the title and the rest are joined with newlines as the body, e.g.
        /// {"A","B","C"} gives title "A" and text "B\nC".
        /// </summary>
        public SetupToolBalloonNotification(string[] lines)
        {
            title = lines[0];
            text = string.Join("\n", new ArraySegment<string>(lines, 1, lines.Length - 1));
        }

        public void ShowNotification()
        {
            var trayIcon = Program.sysTrayMenu.trayIcon;
            if (trayIcon != null)
            {
                // Removing the last shown notification's handler before adding this one's keeps one
                // subscription on the shared tray icon, so a click raises OnActivated of the latest
                // notification only, once.
                trayIcon.BalloonTipClicked -= shownBalloonActivated;
                shownBalloonActivated = BalloonActivated;
                trayIcon.BalloonTipClicked += shownBalloonActivated;
                trayIcon.ShowBalloonTip(duration, title, text, ToolTipIcon.Info);
            }
        }
        private void BalloonActivated(object sender, EventArgs e)
        {
            OnActivated?.Invoke(sender, e);
        }
    }
}
