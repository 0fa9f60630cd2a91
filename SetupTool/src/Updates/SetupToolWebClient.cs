using System;
using System.Net;
using System.Text;

namespace SetupTool.Updates
{
    /// <summary>
    /// WebClient for the update server: UTF-8 text and a 15 second timeout instead of the default
    /// 100 seconds, so a server that does not answer does not hold the UI for long.
    /// </summary>
    public class SetupToolWebClient : WebClient
    {
        public const int TimeoutMilliseconds = 15000;

        public SetupToolWebClient()
        {
            Encoding = Encoding.UTF8;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = TimeoutMilliseconds;
            return request;
        }
    }
}
