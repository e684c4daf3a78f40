// Stand-in for the OPC UA stack: the client side of a session with a plant server; see Types.cs.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpcStubs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Opc.Ua.Client
{
    public static class CoreClientUtils
    {
        /// <summary>
        /// The endpoint of the plant server at this URL: secured when security is asked for and the
        /// server has a certificate.
        /// </summary>
        public static EndpointDescription SelectEndpoint(string discoveryUrl, bool useSecurity, int operationTimeout = -1)
        {
            // operationTimeout is ignored in this stub, and the security policy is fixed. The
            // stack's SelectEndpoint uses the timeout for its discovery call and chooses among the
            // endpoints the server reports.
            var server = UaPlant.Server(discoveryUrl) ?? throw new ServiceResultException(StatusCodes.BadNotConnected, "No server at " + discoveryUrl);
            var certificate = useSecurity ? UaPlant.Certificate(server) : null;
            return new EndpointDescription
            {
                EndpointUrl = (string)server["url"],
                SecurityMode = certificate == null ? MessageSecurityMode.None : MessageSecurityMode.SignAndEncrypt,
                SecurityPolicyUri = "http://opcfoundation.org/UA/SecurityPolicy#" + (certificate == null ? "None" : "Basic256Sha256"),
                Server = new ApplicationDescription { ApplicationName = new LocalizedText((string)server["name"]) },
                ServerCertificate = certificate?.RawData
            };
        }
    }

    public class PublishErrorEventArgs : EventArgs
    {
        internal PublishErrorEventArgs(uint subscriptionId, ServiceResult status)
        {
            SubscriptionId = subscriptionId;
            Status = status;
        }

        public uint SubscriptionId { get; }
        public ServiceResult Status { get; }
    }

    public class Session : IDisposable
    {
        private readonly List<Subscription> _subscriptions = new List<Subscription>();

        private Session(EndpointDescription endpoint)
        {
            Endpoint = endpoint;
            Connected = true;
        }

        public EndpointDescription Endpoint { get; }
        public bool Connected { get; private set; }
        public int OperationTimeout { get; set; }

        public IEnumerable<Subscription> Subscriptions
        {
            get { lock (_subscriptions) return _subscriptions.ToArray(); }
        }

        /// <summary>
        /// Never raised here: notifications reach the monitored items.
        /// </summary>
        public event EventHandler Notification { add { } remove { } }
        public event EventHandler<PublishErrorEventArgs> PublishError;
        public event EventHandler SessionClosing;

        /// <summary>
        /// A secured endpoint's server certificate is validated against the configuration's trusted
        /// store, and the identity against the server's users (none listed: anyone is let in).
        /// </summary>
        public static Task<Session> Create(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint, bool updateBeforeConnect,
            bool checkDomain, string sessionName, uint sessionTimeout, UserIdentity identity, IList<string> preferredLocales)
        {
            // updateBeforeConnect, checkDomain, sessionName, sessionTimeout and preferredLocales
            // are ignored in this stub. The stack, for one, checks the server certificate's domain
            // against the endpoint host when checkDomain is true.
            return Task.Run(() =>
            {
                var description = endpoint.Description;
                if (description.ServerCertificate != null)
                {
                    configuration.CertificateValidator.Validate(configuration.SecurityConfiguration,
                        new System.Security.Cryptography.X509Certificates.X509Certificate2(description.ServerCertificate));
                }
                var server = UaPlant.Server(description.EndpointUrl) ?? throw new ServiceResultException(StatusCodes.BadNotConnected, "No server at " + description.EndpointUrl);
                var users = server["users"] as JArray;
                if (users != null && !users.Any(u => (string)u["username"] == identity.Username && (string)u["password"] == identity.Password))
                {
                    throw new ServiceResultException(StatusCodes.BadIdentityTokenRejected, "User refused: " + (identity.Username ?? "anonymous"));
                }
                return new Session(description) { OperationTimeout = endpoint.Configuration.OperationTimeout };
            });
        }

        public void AddSubscription(Subscription subscription)
        {
            subscription.Session = this;
            lock (_subscriptions) _subscriptions.Add(subscription);
        }

        public bool RemoveSubscriptions(IEnumerable<Subscription> subscriptions)
        {
            foreach (var subscription in subscriptions.ToList())
            {
                subscription.Stop();
                lock (_subscriptions) _subscriptions.Remove(subscription);
            }
            return true;
        }

        /// <summary>
        /// The node's current value; an unknown node throws.
        /// </summary>
        public DataValue ReadValue(NodeId nodeId)
        {
            var node = ReadServer() is JObject server ? UaPlant.FindNode(server, nodeId) : null;
            if (node?["value"] == null) throw new ServiceResultException(StatusCodes.BadNodeIdUnknown, "Unknown node " + nodeId);
            return new DataValue { Value = ((JValue)node["value"]).Value, SourceTimestamp = DateTime.UtcNow };
        }

        /// <summary>
        /// The server as the plant file has it now; null when it is gone.
        /// </summary>
        internal JObject ReadServer()
        {
            return UaPlant.Server(Endpoint.EndpointUrl);
        }

        internal void OnPublishError(Subscription subscription, ServiceResult status)
        {
            PublishError?.Invoke(this, new PublishErrorEventArgs(subscription.Id, status));
        }

        public void Close()
        {
            SessionClosing?.Invoke(this, EventArgs.Empty);
            RemoveSubscriptions(Subscriptions);
            Connected = false;
        }

        public void Dispose()
        {
            if (Connected) Close();
        }
    }

    /// <summary>
    /// Once created, it reads the plant at each publishing interval and notifies each applied
    /// monitored item whose value changed, a new item's first value included.
    /// </summary>
    public class Subscription
    {
        private static int _lastId;
        private readonly List<MonitoredItem> _items = new List<MonitoredItem>();
        private Timer _timer;

        public object Handle { get; set; }
        public int PublishingInterval { get; set; }
        public bool PublishingEnabled { get; set; }
        public uint KeepAliveCount { get; set; }
        public uint LifetimeCount { get; set; }
        public uint MaxNotificationsPerPublish { get; set; }
        public TimestampsToReturn TimestampsToReturn { get; set; }
        public uint MinLifetimeInterval { get; set; }
        public uint Id { get; private set; }
        internal Session Session { get; set; }

        public IEnumerable<MonitoredItem> MonitoredItems
        {
            get { lock (_items) return _items.ToArray(); }
        }

        /// <summary>
        /// Nothing is sent to a server in this stub. KeepAliveCount, LifetimeCount and
        /// MaxNotificationsPerPublish are never read, and Id comes from a process-wide counter. The
        /// stack creates the subscription on the server, which assigns its id.
        /// </summary>
        public void Create()
        {
            Id = (uint)Interlocked.Increment(ref _lastId);
            var publish = Plant.Poll(() => PublishingEnabled, Session.ReadServer,
                () => Session.OnPublishError(this, new ServiceResult(StatusCodes.BadNoCommunication, "The server is gone")), Publish);
            _timer = new Timer(publish, null, PublishingInterval, PublishingInterval);
        }

        public void AddItem(MonitoredItem item)
        {
            lock (_items) _items.Add(item);
        }

        public void RemoveItem(MonitoredItem item)
        {
            lock (_items) _items.Remove(item);
        }

        /// <summary>
        /// Applied items keep the node they were created on: only their sampling settings change,
        /// which are not simulated here.
        /// </summary>
        public void ModifyItems()
        {
        }

        public void ApplyChanges()
        {
            ModifyItems();
            foreach (var item in MonitoredItems.Where(i => i.ResolvedNodeId == null)) item.Apply();
        }

        internal void Stop()
        {
            _timer?.Dispose();
        }

        private void Publish(JObject server)
        {
            foreach (var item in MonitoredItems.Where(i => i.ResolvedNodeId != null))
            {
                item.Publish(UaPlant.FindNode(server, item.ResolvedNodeId)?["value"] as JValue);
            }
        }
    }

    public delegate void MonitoredItemNotificationEventHandler(MonitoredItem monitoredItem, MonitoredItemNotificationEventArgs e);

    public class MonitoredItemNotificationEventArgs : EventArgs
    {
        internal MonitoredItemNotificationEventArgs(object notificationValue)
        {
            NotificationValue = notificationValue;
        }

        public object NotificationValue { get; }
    }

    public class MonitoredItem
    {
        private string _lastValue;

        public NodeId StartNodeId { get; set; }
        public uint AttributeId { get; set; }
        public int SamplingInterval { get; set; }
        public uint QueueSize { get; set; }
        public bool DiscardOldest { get; set; }
        /// <summary>
        /// The node the server monitors; null until the item is applied.
        /// </summary>
        public NodeId ResolvedNodeId { get; private set; }

        public event MonitoredItemNotificationEventHandler Notification;

        internal void Apply()
        {
            ResolvedNodeId = StartNodeId;
            _lastValue = null;
        }

        internal void Publish(JValue value)
        {
            if (value == null || value.ToString(Formatting.None) == _lastValue) return;
            _lastValue = value.ToString(Formatting.None);
            var dataValue = new DataValue { Value = value.Value, SourceTimestamp = DateTime.UtcNow };
            Notification?.Invoke(this, new MonitoredItemNotificationEventArgs(new MonitoredItemNotification { Value = dataValue }));
        }
    }

    public class Browser
    {
        private readonly Session _session;

        public Browser(Session session)
        {
            _session = session;
        }

        public BrowseDirection BrowseDirection { get; set; }
        public int NodeClassMask { get; set; }
        public NodeId ReferenceTypeId { get; set; }
        public bool IncludeSubtypes { get; set; }
        public uint ResultMask { get; set; }

        /// <summary>
        /// The node's children; those of the Objects folder are the server's top nodes.
        /// </summary>
        public List<ReferenceDescription> Browse(NodeId nodeId)
        {
            // BrowseDirection, NodeClassMask, ReferenceTypeId, IncludeSubtypes and ResultMask are
            // not read in this stub. The stack's Browser sends them to the server to filter the
            // references returned.
            var server = _session.ReadServer() ?? throw new ServiceResultException(StatusCodes.BadNoCommunication, "The server is gone");
            var nodes = nodeId.Equals(ObjectIds.ObjectsFolder) ? server["nodes"]
                : (UaPlant.FindNode(server, nodeId) ?? throw new ServiceResultException(StatusCodes.BadNodeIdUnknown, "Unknown node " + nodeId))["children"];
            return (nodes ?? new JArray()).Cast<JObject>().Select(n => new ReferenceDescription
            {
                NodeId = new NodeId((string)n["nodeId"]),
                DisplayName = new LocalizedText((string)n["name"]),
                NodeClass = n["value"] != null ? NodeClass.Variable : NodeClass.Object
            }).ToList();
        }
    }
}

namespace Opc.Ua.Configuration
{
    /// <summary>
    /// Mono cannot make certificates, so no application certificate is made here.
    /// </summary>
    public class ApplicationInstance
    {
        public string ApplicationName { get; set; }
        public ApplicationType ApplicationType { get; set; }
        public ApplicationConfiguration ApplicationConfiguration { get; set; }

        /// <summary>
        /// Always false in this stub, without looking for a certificate. The stack's method loads
        /// the application certificate or creates one.
        /// </summary>
        public Task<bool> CheckApplicationInstanceCertificate(bool silent, ushort minimumKeySize)
        {
            return Task.FromResult(false);
        }
    }
}
