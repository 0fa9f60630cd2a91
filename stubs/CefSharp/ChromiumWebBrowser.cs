// Stands in for CefSharp.WinForms.ChromiumWebBrowser (the Chromium browser control). It runs no
// script and draws no HTML: it asks the factory registered for the address's scheme (Cef.Initialize)
// for the page and shows the page's title and source in a read-only text box, or says that no page
// resource was found. Each load raises LoadingStateChanged with IsLoading true, then false. Every
// script it is given is written to standard output and kept; ShowDevTools lists them with the
// address and the bound objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control
    {
        private readonly TextBox view = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
        private readonly Dictionary<string, object> boundObjects = new Dictionary<string, object>();
        private readonly List<string> scripts = new List<string>();

        public ChromiumWebBrowser(string address)
        {
            Address = address;
            Controls.Add(view);
        }

        public string Address { get; private set; }

        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        // As in the real control, the first page is loaded once the control's window exists. Both
        // wait for the window's queue: Mono sizes the docked text box only on a layout after that.
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            BeginInvoke(new Action(() =>
            {
                PerformLayout();
                Load(Address);
            }));
        }

        public void Load(string url)
        {
            Address = url;
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(true));
            view.Text = Render(url).Replace("\r\n", "\n").Replace("\n", "\r\n");
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(false));
        }

        private static string Render(string url)
        {
            int end = url.IndexOf("://", StringComparison.Ordinal);
            string scheme = end > 0 ? url.Substring(0, end) : "";
            var registered = Cef.Schemes.Find(s => string.Equals(s.SchemeName, scheme, StringComparison.OrdinalIgnoreCase));
            var handler = registered?.SchemeHandlerFactory.Create(null, null, scheme, new Request(url)) as ResourceHandler;
            if (handler?.Stream == null)
            {
                return "No page resource found for " + url;
            }

            var reader = new StreamReader(handler.Stream);
            string page = reader.ReadToEnd();
            if (handler.AutoDisposeStream) reader.Dispose();
            var title = Regex.Match(page, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return (title.Success ? title.Groups[1].Value.Trim() : url) + " (" + handler.MimeType + ")\n\n" + page;
        }

        public void RegisterAsyncJsObject(string name, object objectToBind)
        {
            boundObjects[name] = objectToBind;
        }

        public void ExecuteScriptAsync(string script)
        {
            lock (scripts) scripts.Add(script);
            Console.WriteLine("ChromiumWebBrowser script: " + script);
        }

        public void ShowDevTools()
        {
            string text;
            lock (scripts)
            {
                text = "Address: " + Address + "\r\nBound objects: "
                    + string.Join(", ", boundObjects.Select(b => b.Key + " (" + b.Value?.GetType().FullName + ")"))
                    + "\r\nScripts:\r\n" + string.Join("\r\n", scripts);
            }
            var devTools = new Form { Text = "DevTools", Width = 600, Height = 400 };
            devTools.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = text });
            devTools.Show();
        }

        private class Request : IRequest
        {
            public Request(string url)
            {
                Url = url;
            }

            public string Url { get; private set; }
        }
    }
}
