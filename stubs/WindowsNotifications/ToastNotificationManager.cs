// Stands in for the Windows toast service (Windows.UI.Notifications): the members the setup tool's
// toast notification calls. GetTemplateContent gives the documented XML of each image-and-text
// template. Show writes the toast's texts to standard output and, when the program has a window
// open, shows them in a small window of their own on that window's thread; clicking it raises
// Activated and closes it, as clicking a toast does.
using System;
using System.Linq;
using System.Windows.Forms;
using Windows.Data.Xml.Dom;
using Windows.Foundation;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.UI.Notifications
{
    public enum ToastTemplateType
    {
        ToastImageAndText01,
        ToastImageAndText02,
        ToastImageAndText03,
        ToastImageAndText04
    }

    public static class ToastNotificationManager
    {
        public static XmlDocument GetTemplateContent(ToastTemplateType type)
        {
            int texts = type == ToastTemplateType.ToastImageAndText01 ? 1 : type == ToastTemplateType.ToastImageAndText04 ? 3 : 2;
            var xml = new XmlDocument();
            xml.Document.LoadXml($"<toast><visual><binding template=\"{type}\"><image id=\"1\" src=\"\"/>"
                + string.Concat(Enumerable.Range(1, texts).Select(i => $"<text id=\"{i}\"></text>"))
                + "</binding></visual></toast>");
            return xml;
        }

        public static ToastNotifier CreateToastNotifier(string applicationId)
        {
            return new ToastNotifier(applicationId);
        }
    }

    public class ToastNotifier
    {
        private readonly string applicationId;

        internal ToastNotifier(string applicationId)
        {
            this.applicationId = applicationId;
        }

        public void Show(ToastNotification notification)
        {
            var lines = notification.Content.Document.GetElementsByTagName("text").Cast<System.Xml.XmlNode>().Select(t => t.InnerText).ToArray();
            Console.WriteLine($"Toast from {applicationId}: {string.Join(" | ", lines)}");

            var owner = Application.OpenForms.Cast<Form>().FirstOrDefault();
            owner?.BeginInvoke(new Action(() =>
            {
                var toast = new Form { Text = applicationId, Width = 360, Height = 120, TopMost = true, ShowInTaskbar = false };
                var label = new Label { Dock = DockStyle.Fill, Text = string.Join(Environment.NewLine, lines) };
                label.Click += (s, e) => { notification.OnActivated(); toast.Close(); };
                toast.Controls.Add(label);
                toast.Show();
            }));
        }
    }

    public class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            Content = content;
        }

        public XmlDocument Content { get; private set; }

        public event TypedEventHandler<ToastNotification, object> Activated;

        internal void OnActivated()
        {
            Activated?.Invoke(this, null);
        }
    }
}
