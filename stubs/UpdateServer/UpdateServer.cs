// Stands in for SetupTool's update server (the UpdateServerUrl setting): answers the requests listed
// at the top of SetupTool's Updates/UpdateChecker.cs on 127.0.0.1, reading the folder anew on each
// request (layout in stubs/README.md, "Update server"):
//   application.json       {"version": "2.1.0.0", "link": "files/SetupToolSetup.exe"}
//   firmware/<model>.json  {"version": "1.30", "link": "files/7251.fwu"}
//   configs/<model>.json   the model's deviceSettings; its checkSum is the file's SHA-256
//   files/...              the files the links point at (GET, HEAD)
//   devices.log            written: one line per device tracking POST
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace UpdateServer
{
    public sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Action<string> log;
        private readonly object logLock = new object();

        public string Folder { get; }
        public string Url { get; }

        public UpdateServer(string folder, int port, Action<string> log = null)
        {
            Folder = Path.GetFullPath(folder);
            Url = $"http://127.0.0.1:{port}/";
            this.log = log ?? (line => { });
            listener.Prefixes.Add(Url);
        }

        public void Start()
        {
            listener.Start();
            Accept();
        }

        /// <summary>
        /// Waits for the next request without holding a thread, so closing the listener leaves no
        /// thread blocked in it.
        /// </summary>
        private void Accept()
        {
            listener.BeginGetContext(result =>
            {
                HttpListenerContext context;
                try
                {
                    context = listener.EndGetContext(result);
                    Accept();
                }
                catch (Exception)
                {
                    return; // closed
                }
                try
                {
                    Answer(context);
                }
                catch (Exception)
                {
                    context.Response.Abort(); // the client went away
                }
            }, null);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            try
            {
                string json = null;
                if (request.HttpMethod == "GET" && path.Length == 3 && path[0] == "api" && path[1] == "application")
                    json = VersionAnswer(Path.Combine(Folder, "application.json"), path[2]);
                else if (request.HttpMethod == "GET" && path.Length == 5 && path[0] == "api" && path[1] == "firmware")
                    json = VersionAnswer(Path.Combine(Folder, "firmware", path[2] + ".json"), path[4]);
                else if (request.HttpMethod == "GET" && path.Length == 3 && path[0] == "api" && path[1] == "configs")
                    json = ConfigAnswer(Path.Combine(Folder, "configs", path[2] + ".json"));
                else if (request.HttpMethod == "POST" && path.Length == 7 && path[0] == "api" && path[1] == "devices")
                    json = Track(request, path);
                else if ((request.HttpMethod == "GET" || request.HttpMethod == "HEAD") && path.Length > 1 && path[0] == "files" && !path.Contains(".."))
                {
                    SendFile(request, response, Path.Combine(new[] { Folder }.Concat(path).ToArray()));
                    return;
                }
                Send(request, response, json == null ? 404 : 200, json ?? "");
            }
            catch (Exception e)
            {
                Send(request, response, 500, e.Message);
            }
        }

        /// <summary>
        /// NewVersionAvailable when the file's version is above the asked one, else UpToDate; a
        /// missing file means the asked version is the latest.
        /// </summary>
        private string VersionAnswer(string file, string askedVersion)
        {
            if (!File.Exists(file))
            {
                return new JObject { ["state"] = "UpToDate", ["version"] = askedVersion }.ToString();
            }
            var latest = JObject.Parse(File.ReadAllText(file));
            string version = (string)latest["version"];
            return new JObject
            {
                ["state"] = Compare(version, askedVersion) > 0 ? "NewVersionAvailable" : "UpToDate",
                ["version"] = version,
                ["link"] = new Uri(new Uri(Url), (string)latest["link"]).ToString()
            }.ToString();
        }

        /// <summary>
        /// Compares dotted versions part by part as hex numbers (firmware "1.2B"; application
        /// versions are decimal, which orders the same); a missing part is 0.
        /// </summary>
        public static int Compare(string a, string b)
        {
            string[] x = a.Split('.'), y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int c = Part(x, i).CompareTo(Part(y, i));
                if (c != 0) return c;
            }
            return 0;
        }

        private static long Part(string[] parts, int i)
        {
            long value;
            return i < parts.Length && long.TryParse(parts[i], System.Globalization.NumberStyles.HexNumber, null, out value) ? value : 0;
        }

        private static string ConfigAnswer(string file)
        {
            if (!File.Exists(file))
            {
                return null;
            }
            byte[] bytes = File.ReadAllBytes(file);
            using (var sha = SHA256.Create())
            {
                return new JObject
                {
                    ["checkSum"] = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(),
                    ["deviceSettings"] = JToken.Parse(Encoding.UTF8.GetString(bytes))
                }.ToString();
            }
        }

        /// <summary>
        /// Appends "time model serialKey firmwareVersion SN|IPUI key header=value..." to devices.log.
        /// </summary>
        private string Track(HttpListenerRequest request, string[] path)
        {
            var headers = new[] { "appName", "appVersion", "osName", "osVersion", "UDID" }.Select(h => h + "=" + request.Headers[h]);
            string line = string.Join(" ", new[] { DateTime.Now.ToString("s") }.Concat(path.Skip(2)).Concat(headers));
            lock (logLock)
            {
                File.AppendAllText(Path.Combine(Folder, "devices.log"), line + Environment.NewLine);
            }
            return new JObject { ["tracked"] = line }.ToString();
        }

        private void SendFile(HttpListenerRequest request, HttpListenerResponse response, string file)
        {
            if (!File.Exists(file))
            {
                Send(request, response, 404, "");
                return;
            }
            using (var stream = File.OpenRead(file))
            {
                log($"{request.HttpMethod} {request.Url.AbsolutePath} -> 200");
                response.ContentLength64 = stream.Length;
                if (request.HttpMethod == "GET")
                {
                    stream.CopyTo(response.OutputStream);
                }
                response.Close();
            }
        }

        private void Send(HttpListenerRequest request, HttpListenerResponse response, int status, string text)
        {
            log($"{request.HttpMethod} {request.Url.AbsolutePath} -> {status}");
            byte[] body = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = body.Length;
            if (request.HttpMethod != "HEAD")
            {
                response.OutputStream.Write(body, 0, body.Length);
            }
            response.Close();
        }
    }
}
