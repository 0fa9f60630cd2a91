using System.IO;
using CefSharp;
using Xunit;

namespace Tests.SetupTool
{
    /// <summary>The web page and its files as the browser asks EmbedResourceHandler for them.</summary>
    public class EmbedResourceTests
    {
        private class Request : IRequest
        {
            public string Url { get; set; }
        }

        [Fact]
        public void ThePageAndTheHeadphoneNamesAreFoundUnderTheirUrls()
        {
            // The URL carries a "#/firmware-update" fragment, and the HTML page must still be
            // found.
            var page = (ResourceHandler)new EmbedResourceHandler().Create(null, null, EmbedResourceHandler.SchemeName, new Request { Url = "embed://Embed/index.html#/firmware-update" });

            Assert.Equal("text/html", page.MimeType);
            // The served page must contain "updateSettings".
            Assert.Contains("updateSettings", new StreamReader(page.Stream).ReadToEnd());
            // The display name is looked up in Headphones by the model "7431".
            Assert.Equal("Base 7431", EmbedResourceHandler.GetValue<EmbedResourceHandler.DeviceLocalization, string>(EmbedResourceHandler.Headphones, "7431").displayName);
        }
    }
}
