/*
 * Starts the Storage service in a WCF web host on a loopback port, installs the common databases,
 * and gives tests blocking helpers that call it over HTTP and parse JSON replies. Every helper
 * uses the Client and host built in the constructor. xUnit shares one fixture across the "service"
 * collection and disposes it after the last test.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.ServiceModel.Web;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AllaZa.Tests
{
    /// <summary>
    /// Opens the real service host on a free 127.0.0.1 port, installs the common databases
    /// and calls the service over HTTP, as a client would.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        private readonly WebServiceHost _host;
        public HttpClient Client { get; }

        public ServiceFixture()
        {
            // Relative paths such as App_Data then resolve against the test output folder.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Directory.CreateDirectory(Path.Combine("App_Data", "index", "respaldos"));
            Directory.CreateDirectory(Path.Combine("App_Data", "xsd"));
            // Binding port 0 lets the OS pick a free port, which is read and released so the host
            // can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Uri address = new Uri("http://127.0.0.1:" + port + "/");
            _host = new WebServiceHost(typeof(Storage), address);
            _host.Open();
            Client = new HttpClient { BaseAddress = address, Timeout = TimeSpan.FromMinutes(2) };
            // A non-OK reply throws here, so building the fixture fails, and with it every test in
            // the collection.
            HttpResponseMessage installed = Send(HttpMethod.Post, "InstallCommonDB");
            Assert.Equal(HttpStatusCode.OK, installed.StatusCode);
        }

        /// <summary>Sends a request; a POST without a body sends "{}" (Mono's WCF stops on a POST without a content type).</summary>
        public HttpResponseMessage Send(HttpMethod method, string url, HttpContent body = null)
        {
            if (body == null && method == HttpMethod.Post)
                body = new StringContent("{}", Encoding.UTF8, "application/json");
            HttpRequestMessage request = new HttpRequestMessage(method, url) { Content = body };
            // Blocking on Result makes every helper synchronous; a failed send surfaces as an
            // AggregateException.
            return Client.SendAsync(request).Result;
        }

        public HttpResponseMessage Get(string url) => Send(HttpMethod.Get, url);

        public HttpResponseMessage PostJson(string url, object body) =>
            Send(HttpMethod.Post, url, new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json"));

        public static JToken Json(HttpResponseMessage response) =>
            JToken.Parse(response.Content.ReadAsStringAsync().Result);

        /// <summary>Creates a company through the service and returns its guid.</summary>
        public string CreateCompany()
        {
            HttpResponseMessage response = PostJson("CreateCompany", new { version = "1.0", nombreempresa = "Empresa de prueba", alias = "prueba", rfc = "AAA010101AAA" });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The company guid is read from the "guidempresa" field of the JSON reply.
            return (string)Json(response)["guidempresa"];
        }

        public void Dispose()
        {
            // The client is released before the host is closed.
            Client.Dispose();
            _host.Close();
        }
    }

    /// <summary>
    /// Test classes marked [Collection("service")] share this one fixture instance.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
