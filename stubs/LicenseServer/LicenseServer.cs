// Stand-in for the licence server that online activation, repair and return requests go to. It
// answers every composite request with a refusal computed from that request, and never grants.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace BrimerelFisher.Licensing.Stubs
{
    public sealed class LicenseServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private int _requestsReceived;

        /// <summary>
        /// Starts listening on a loopback URL such as http://127.0.0.1:8085/.
        /// </summary>
        public LicenseServer(string url)
        {
            _listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The number of requests posted to the server so far.
        /// </summary>
        public int RequestsReceived => _requestsReceived;

        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: LicenseServer http://127.0.0.1:<port>/");
                Environment.Exit(2);
            }
            using (new LicenseServer(args[0]))
            {
                Console.WriteLine("Licence server stand-in listening on {0}; it refuses every request.", args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>
        /// The response XML that refuses every action of a request, or null when the text is not a
        /// composite request.
        /// </summary>
        public static string Refuse(string requestXml)
        {
            XElement request;
            try
            {
                request = XElement.Parse(requestXml);
            }
            catch (Exception)
            {
                return null;
            }
            var id = (string)request.Attribute("id");
            var host = (string)request.Attribute("host");
            if (request.Name != "CompositeRequest" || id == null || host == null || !request.Elements("Action").Any())
                return null;

            var productId = request.Element("VendorDictionary")?.Elements("Entry")
                .Where(e => (string)e.Element("Key") == "ProductId").Select(e => (string)e.Element("Value")).FirstOrDefault() ?? "";
            var response = new XElement("CompositeResponse", new XAttribute("request", id), new XAttribute("host", host),
                new XElement("FulfillmentDictionary", new XElement("Entry", new XElement("Key", "productId"), new XElement("Value", productId))));
            foreach (var action in request.Elements("Action"))
            {
                var type = (string)action.Attribute("type");
                var fulfillmentId = action.Elements("Attribute").Where(a => (string)a.Attribute("id") == "FulfillmentId").Select(a => a.Value).FirstOrDefault() ?? "";
                response.Add(new XElement("Action", new XAttribute("type", type + "Deny"),
                    new XElement("FulfillmentId", fulfillmentId),
                    new XElement("Reason", string.Format("{0} of product {1} refused: this licence server grants no licences.", type, productId))));
            }
            return response.ToString();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Interlocked.Increment(ref _requestsReceived);
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                var answer = context.Request.HttpMethod == "POST" ? Refuse(body) : null;
                context.Response.StatusCode = answer == null ? 400 : 200;
                var bytes = Encoding.UTF8.GetBytes(answer ?? "Not a composite request.");
                context.Response.ContentType = answer == null ? "text/plain" : "text/xml; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
