// Stand-in for the OPC UA .NET stack (namespaces Opc.Ua, Opc.Ua.Client, Opc.Ua.Configuration) and
// for the OPC UA servers it reaches; the stack's packages are not served here. Only the members
// that UAClient and the PLC service call are here. The servers are simulated from the "ua" section
// of the plant file (stubs/Plant.cs): discovery, endpoints, certificate checks, user checks,
// browsing, reads, and subscriptions that publish value changes.
using Newtonsoft.Json.Linq;
using OpcStubs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Opc.Ua
{
    internal static class UaPlant
    {
        /// <summary>
        /// The server at this URL as the plant file has it now; null when there is none.
        /// </summary>
        internal static JObject Server(string url)
        {
            return Plant.Servers("ua").FirstOrDefault(s => string.Equals((string)s["url"], url, StringComparison.OrdinalIgnoreCase));
        }

        internal static JObject FindNode(JObject server, NodeId nodeId)
        {
            return Plant.Find(server["nodes"], "nodeId", nodeId.ToString());
        }

        /// <summary>
        /// The server's certificate file lies beside the plant file; null when it has none.
        /// </summary>
        internal static X509Certificate2 Certificate(JObject server)
        {
            var file = (string)server["certificate"];
            return file == null ? null : new X509Certificate2(Path.Combine(Path.GetDirectoryName(Plant.FilePath), file));
        }
    }

    public static class Utils
    {
        public static string Format(string text, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, text, args);
        }
    }

    public struct StatusCode
    {
        public StatusCode(uint code)
        {
            Code = code;
        }

        public uint Code { get; }

        public static bool IsNotGood(StatusCode code)
        {
            return (code.Code & 0xC0000000) != 0;
        }

        public static implicit operator StatusCode(uint code) => new StatusCode(code);

        public static implicit operator uint(StatusCode code) => code.Code;

        public override string ToString()
        {
            return Code == 0 ? "Good" : $"0x{Code:X8}";
        }
    }

    /// <summary>
    /// Internal and limited to six codes in this stub; the stack's StatusCodes class is public.
    /// </summary>
    internal static class StatusCodes
    {
        internal const uint BadCertificateInvalid = 0x81140000;
        internal const uint BadCertificateUntrusted = 0x801A0000;
        internal const uint BadIdentityTokenRejected = 0x80210000;
        internal const uint BadNodeIdUnknown = 0x80340000;
        internal const uint BadNoCommunication = 0x80310000;
        internal const uint BadNotConnected = 0x808A0000;
    }

    public class ServiceResult
    {
        public ServiceResult(StatusCode statusCode, string text)
        {
            StatusCode = statusCode;
            Text = text;
        }

        public StatusCode StatusCode { get; }
        public string Text { get; }

        public override string ToString()
        {
            return $"{StatusCode} {Text}";
        }
    }

    public class ServiceResultException : Exception
    {
        public ServiceResultException(StatusCode statusCode, string text) : base($"{statusCode} {text}")
        {
            Result = new ServiceResult(statusCode, text);
        }

        public ServiceResult Result { get; }
    }

    public class DataValue
    {
        public object Value { get; set; }
        public StatusCode StatusCode { get; set; }
        public DateTime SourceTimestamp { get; set; }

        public override string ToString()
        {
            return Convert.ToString(Value, CultureInfo.InvariantCulture);
        }
    }

    public class MonitoredItemNotification
    {
        public DataValue Value { get; set; }
    }

    /// <summary>
    /// A node id in its text form, such as "ns=2;s=Meters.M1" or "i=85".
    /// </summary>
    public class NodeId
    {
        private readonly string _text;

        public NodeId(string text)
        {
            _text = text;
        }

        /// <summary>
        /// The part after the namespace and the identifier type.
        /// </summary>
        public object Identifier => _text.Substring(_text.IndexOf(';') + 1).Split(new[] { '=' }, 2).Last();

        public override string ToString() => _text;

        /// <summary>
        /// Compares the text, so "i=85" and "ns=0;i=85" are unequal here. The stack parses both to
        /// numeric id 85 in namespace 0 and treats them as equal.
        /// </summary>
        public override bool Equals(object obj) => obj is NodeId other && other._text == _text;

        public override int GetHashCode() => _text.GetHashCode();
    }

    public static class ObjectIds
    {
        public static readonly NodeId ObjectsFolder = new NodeId("i=85");
    }

    public static class ReferenceTypeIds
    {
        public static readonly NodeId HierarchicalReferences = new NodeId("i=33");
    }

    public static class Attributes
    {
        public const uint Value = 13;
    }

    public enum NodeClass
    {
        Object = 1,
        Variable = 2
    }

    public enum BrowseDirection
    {
        Forward = 0
    }

    public enum BrowseResultMask
    {
        All = 63
    }

    public enum TimestampsToReturn
    {
        Both = 2
    }

    public enum MessageSecurityMode
    {
        None = 1,
        SignAndEncrypt = 3
    }

    public enum ApplicationType
    {
        Client = 1
    }

    /// <summary>
    /// ToString is not overridden in this stub, so it gives the type name; the stack's
    /// LocalizedText gives its Text.
    /// </summary>
    public class LocalizedText
    {
        public LocalizedText(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    public class ReferenceDescription
    {
        public NodeId NodeId { get; set; }
        public LocalizedText DisplayName { get; set; }
        public NodeClass NodeClass { get; set; }
    }

    public class StringCollection : List<string>
    {
        public StringCollection(IEnumerable<string> values) : base(values)
        {
        }
    }

    public class ApplicationDescription
    {
        public LocalizedText ApplicationName { get; set; }
        public StringCollection DiscoveryUrls { get; set; }
    }

    public class EndpointDescription
    {
        public string EndpointUrl { get; set; }
        public MessageSecurityMode SecurityMode { get; set; }
        public string SecurityPolicyUri { get; set; }
        public ApplicationDescription Server { get; set; }
        public byte[] ServerCertificate { get; set; }
    }

    public class EndpointConfiguration
    {
        public int OperationTimeout { get; set; }

        public static EndpointConfiguration Create(ApplicationConfiguration configuration)
        {
            return new EndpointConfiguration { OperationTimeout = configuration.TransportQuotas.OperationTimeout };
        }
    }

    public class ConfiguredEndpoint
    {
        /// <summary>
        /// The collection argument is dropped in this stub; the stack keeps it as the endpoint's
        /// Collection.
        /// </summary>
        public ConfiguredEndpoint(object collection, EndpointDescription description, EndpointConfiguration configuration)
        {
            Description = description;
            Configuration = configuration;
        }

        public EndpointDescription Description { get; }
        public EndpointConfiguration Configuration { get; }
    }

    /// <summary>
    /// Blank user name and password: anonymous.
    /// </summary>
    public class UserIdentity
    {
        public UserIdentity()
        {
        }

        public UserIdentity(string username, string password)
        {
            Username = username;
            Password = password;
        }

        internal string Username { get; }
        internal string Password { get; }
    }

    /// <summary>
    /// Lists the plant's servers on the host of its URL (and port, when the URL has one).
    /// </summary>
    public class DiscoveryClient : IDisposable
    {
        private readonly Uri _uri;

        private DiscoveryClient(Uri uri)
        {
            _uri = uri;
        }

        /// <summary>
        /// configuration is ignored in this stub; the stack uses it for the discovery channel.
        /// </summary>
        public static DiscoveryClient Create(Uri uri, EndpointConfiguration configuration)
        {
            return new DiscoveryClient(uri);
        }

        /// <summary>
        /// serverUris is ignored in this stub. The stack passes the list to the server so that only
        /// matching applications are returned.
        /// </summary>
        public List<ApplicationDescription> FindServers(StringCollection serverUris)
        {
            var servers = Plant.Servers("ua").Where(s =>
            {
                var url = new Uri((string)s["url"]);
                return string.Equals(url.Host, _uri.Host, StringComparison.OrdinalIgnoreCase) && (_uri.Port == -1 || url.Port == _uri.Port);
            }).ToList();
            if (servers.Count == 0) throw new ServiceResultException(StatusCodes.BadNotConnected, "No server at " + _uri);
            return servers.Select(s => new ApplicationDescription
            {
                ApplicationName = new LocalizedText((string)s["name"]),
                DiscoveryUrls = new StringCollection(new[] { (string)s["url"] })
            }).ToList();
        }

        public void Dispose()
        {
        }
    }
}
