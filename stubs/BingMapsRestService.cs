// Stand-in for the Bing Maps REST Locations service: answers GET /REST/v1/Locations?q=…&o=xml&key=…
// in the service's XML, resolving the address from a small gazetteer file. It is not the map service.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace ServerStandIns
{
    public class BingMapsRestService : IDisposable
    {
        public const string Url = "http://127.0.0.1:5556/";
        private static readonly XNamespace Ns = "http://schemas.microsoft.com/search/local/ws/rest/v1";
        private readonly HttpListener _listener = new HttpListener();
        // Lines of the gazetteer: postal code; city; country; latitude; longitude
        private readonly string[][] _places;

        public BingMapsRestService(string gazetteerPath)
        {
            _places = File.ReadAllLines(gazetteerPath).Skip(1).Select(l => l.Split(';')).ToArray();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        // The place whose postal code stands in the address as a word, else the first whose city name it holds
        private string[] Resolve(string address)
        {
            string[] words = address.Split(' ', ',');
            return _places.FirstOrDefault(p => words.Contains(p[0]))
                ?? _places.FirstOrDefault(p => address.IndexOf(p[1], StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }

                if (context.Request.Url.AbsolutePath != "/REST/v1/Locations")
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }

                string[] place = Resolve(context.Request.QueryString["q"] ?? "");
                XElement resources = new XElement(Ns + "Resources");
                if (place != null)
                    resources.Add(new XElement(Ns + "Location",
                        new XElement(Ns + "Name", place[0] + " " + place[1] + ", " + place[2]),
                        new XElement(Ns + "Point", new XElement(Ns + "Latitude", place[3]), new XElement(Ns + "Longitude", place[4]))));
                // The key parameter is ignored and every answer reports status 200 with
                // ValidCredentials, unlike Bing Maps, which rejects a missing or invalid key.
                XElement response = new XElement(Ns + "Response",
                    new XElement(Ns + "StatusCode", 200),
                    new XElement(Ns + "StatusDescription", "OK"),
                    new XElement(Ns + "AuthenticationResultCode", "ValidCredentials"),
                    new XElement(Ns + "ResourceSets", new XElement(Ns + "ResourceSet", new XElement(Ns + "EstimatedTotal", place != null ? 1 : 0), resources)));

                // The body is XML whatever the o parameter says, unlike Bing Maps, which answers
                // in JSON unless o=xml is given.
                byte[] body = Encoding.UTF8.GetBytes(new XDeclaration("1.0", "utf-8", null) + response.ToString());
                context.Response.ContentType = "application/xml; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
