// Stand-in for the web application that the PLC service talks to: the APIPlcService SOAP service
// at any path of the prefix, and the forms sign-in at <prefix>login. It serves each customer's
// meters from a JSON file, read again on every call, and prints each reading it receives.
//   mono APIPlcService.exe http://127.0.0.1:8733/ meters.json
// meters.json: { "customers": [ { "name", "username", "password",
//                  "meters": [ { "meterId", "plcTag", "rate", "opcServerUrl" } ] } ] }
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace APIPlcService
{
    public static class Program
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Tempuri = "http://tempuri.org/";
        private static readonly XNamespace Contract = "http://schemas.datacontract.org/2004/07/PLCSignalRService.APIPlcService";
        /// <summary>
        /// The meters each customer was last given, by customer name and meter id.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<int, JObject>> Given = new Dictionary<string, Dictionary<int, JObject>>();

        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine($"APIPlcService stand-in listening on {args[0]}");
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Handle(context, args[1]);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Handle(HttpListenerContext context, string metersFile)
        {
            var request = context.Request;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            var customers = JObject.Parse(File.ReadAllText(metersFile))["customers"].Cast<JObject>().ToList();
            if (request.Url.AbsolutePath.EndsWith("/login"))
            {
                var form = body.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => WebUtility.UrlDecode(p[1]));
                if (customers.Any(c => (string)c["name"] == form["CustomerName"] && (string)c["username"] == form["UserName"]))
                {
                    context.Response.SetCookie(new Cookie(".ASPXAUTH", Guid.NewGuid().ToString("N"), "/"));
                }
                else
                {
                    context.Response.StatusCode = 401;
                }
                return;
            }

            var customer = customers.FirstOrDefault(c => (string)c["name"] == request.QueryString["CustomerName"]);
            var credentials = $"{customer?["username"]}:{customer?["password"]}";
            if (customer == null || request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)))
            {
                context.Response.StatusCode = 401;
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"APIPlcService\"");
                return;
            }

            // The reply's names mirror the request's: GetSubscriptionItems or GetSubscriptionItemsAsync.
            var operation = XDocument.Parse(body).Root.Element(Soap + "Body").Elements().First();
            var name = operation.Name.LocalName;
            object result;
            if (name.StartsWith("GetSubscriptionItems"))
            {
                result = SubscriptionItems(customer, (bool)operation.Element(Tempuri + "IsPartial"));
            }
            else
            {
                var meterId = (int)operation.Element(Tempuri + "iMeterID");
                var reading = (double)operation.Element(Tempuri + "dReading");
                Console.WriteLine($"MeterReading: customer '{customer["name"]}', meter {meterId}, value {reading}");
                result = customer["meters"].Any(m => (int)m["meterId"] == meterId);
            }
            var reply = new XDocument(new XElement(Soap + "Envelope", new XElement(Soap + "Body",
                new XElement(Tempuri + (name + "Response"), new XElement(Tempuri + (name + "Result"), result)))));
            context.Response.ContentType = "text/xml; charset=utf-8";
            var bytes = Encoding.UTF8.GetBytes(reply.ToString(SaveOptions.DisableFormatting));
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// All of the customer's meters; partial: those added since the customer was last answered
        /// (Oper "I") and those gone (Oper "D").
        /// </summary>
        private static IEnumerable<XElement> SubscriptionItems(JObject customer, bool isPartial)
        {
            var meters = customer["meters"].Cast<JObject>().ToDictionary(m => (int)m["meterId"]);
            var name = (string)customer["name"];
            Given.TryGetValue(name, out var given);
            Given[name] = meters;
            if (!isPartial) return meters.Values.Select(m => Item(m, "I")).ToList();
            given = given ?? new Dictionary<int, JObject>();
            return meters.Where(m => !given.ContainsKey(m.Key)).Select(m => Item(m.Value, "I"))
                .Concat(given.Where(m => !meters.ContainsKey(m.Key)).Select(m => Item(m.Value, "D"))).ToList();
        }

        /// <summary>
        /// An S_OPCItem as the data contract serializer writes it: members in alphabetical order.
        /// </summary>
        private static XElement Item(JObject meter, string oper)
        {
            return new XElement(Contract + "S_OPCItem",
                new XElement(Contract + "MeterId", (int)meter["meterId"]),
                new XElement(Contract + "OPCServerUrl", (string)meter["opcServerUrl"]),
                new XElement(Contract + "Oper", oper),
                new XElement(Contract + "PLCTag", (string)meter["plcTag"]),
                new XElement(Contract + "Rate", (int)meter["rate"]));
        }
    }
}
