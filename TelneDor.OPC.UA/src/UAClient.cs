/*
 * Connects to OPC UA servers, keeps one session per server URL, and turns monitored node values
 * into meter readings raised through the Reading event. Callers find servers with GetOPCServers
 * and browse nodes with GetOPCItems. They then call AddSubscription, UpdateSubscription and the
 * remove methods, which all reach the server through GetServerSession; that method opens and
 * caches a session on first use. Live data changes flow from ObjMonitoredItem_Notification into
 * TakeReading. A background timer also polls slow items that have gone quiet and sends those
 * values through the same TakeReading path. The session cache, the subscription dictionary and the
 * per-item timestamps are shared between caller threads, stack callbacks and that timer.
 */
using TelneDor.OPC.Core;
using TelneDor.OPC.Core.Extensions;
using TelneDor.OPC.Core.Models;
using NLog;
using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Configuration;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace TelneDor.OPC.UA
{
    /// <summary>
    /// Owns the sessions, subscriptions and timer it creates, so Dispose must be called to stop
    /// polling and close the server sessions.
    /// </summary>
    public class UAClient : IOPCClient, IDisposable
    {
        /// <summary>
        /// Named per customer, so each client's log output can be told apart.
        /// </summary>
        private readonly Logger Logger;

        /// <summary>
        /// Keyed by the URL string exactly as callers pass it, so two spellings of one server get
        /// two sessions.
        /// </summary>
        private ConcurrentDictionary<string, Session> _serverSessions = new ConcurrentDictionary<string, Session>();
        /// <summary>
        /// Keyed by OPCSubscription.Name; each value holds ServerSubscriptionId, which links it to
        /// the stack Subscription inside the session for its ServerUrl.
        /// </summary>
        private ConcurrentDictionary<string, OPCSubscription> _subscriptions = new ConcurrentDictionary<string, OPCSubscription>();
        private string _custName;
        /// <summary>
        /// Holds IUACredential items, which GetUserIdentity searches in enumeration order.
        /// </summary>
        private IEnumerable _credentials;
        private bool _acceptUntrustedServerCert;
        /// <summary>
        /// Used only as the operation timeout for discovery in GetOPCServers, not for data
        /// sessions.
        /// </summary>
        private int _opcServerMaxTimeoutMs;
        private ICertificateHandler _certHandler;
        private ApplicationConfiguration _configuration;
        private ApplicationInstance _appInstance;
        private Timer _missedReadingTimer;
        /// <summary>
        /// Cancelled first in Dispose so a timer callback that is already running stops between
        /// items and does not re-arm the timer.
        /// </summary>
        private CancellationTokenSource _disposingToken = new CancellationTokenSource();

        private const int OPERATION_TIMEOUT = 600000; //10 Minutes
        private const int MAX_STRING_LENGTH = 1024 * 1024;
        private const int MAX_BYTE_STRING_LENGTH = 1024 * 1024; // 1 MB
        private const int MAX_ARRAY_LENGTH = 65535;
        private const int MAX_MESSAGE_SIZE = 4 * 1024 * 1024; //4 MB
        private const int MAX_BUFFER_SIZE = 65535; //64 KB
        private const int CHANNEL_LIFETIME = 300000; //5 Minutes
        private const int SECURITY_TOKEN_LIFETIME = 3600000; //1 Hour
        private const int KEEP_ALIVE_COUNT = 10;
        /// <summary>
        /// Together with KEEP_ALIVE_COUNT this sets, per the OPC UA subscription model, how many
        /// publishing intervals may pass without a keep-alive or a publish before the server drops
        /// the subscription.
        /// </summary>
        private const int LIFETIME_COUNT = 1000;
        private const int MAX_NOTIFICATIONS_PER_PUBLISH = 1000;
        private const int QUEUE_SIZE = 1000;
        private const int MIN_KEY_LENGTH = 2048;
        /// <summary>
        /// Declared with RECONNECT_PERIOD and KEEPALIVE_INTERVAL, but this class does not read any
        /// of the three.
        /// </summary>
        private const int MAX_EXPONENTIAL_BACKOFF = 10000; //10 Seconds
        private const int RECONNECT_PERIOD = 1000;
        private const int KEEPALIVE_INTERVAL = 5000;
        /// <summary>
        /// Period in milliseconds of MissedReadingTimerCallback, and also the delay before its
        /// first run.
        /// </summary>
        private const int MISSED_READING_TIMER_INTERVAL = 10000;
        private const int MISSED_READING_GRACE_PERIOD = 5000;
        /// <summary>
        /// Only items whose sampling interval is at least this many milliseconds (one minute) are
        /// polled by the missed-reading timer; faster items rely on notifications alone.
        /// </summary>
        private const int MISSED_READING_RATE_THRESHOLD = 60 * 1000;
        /// <summary>
        /// A notification is accepted only if more than 90% of the sampling interval has passed
        /// since the last accepted reading. At 1000 ms a second notification within 900 ms is
        /// dropped.
        /// </summary>
        private const double READING_RATE_LIMIT = 0.9;
        /// <summary>
        /// After a failed manual read, the next poll of that item is held off by about this long
        /// (five minutes) plus the grace period.
        /// </summary>
        private const int MISSED_READING_BAD_VALUE_DELAY = 300000; //5 Minutes

        /// <summary>
        /// Builds its own configuration from BuildApplicationConfiguration and then overrides the
        /// minimum certificate key size with the caller's value. The 2048 default is replaced, so a
        /// value such as 1024 lets servers with smaller keys connect.
        /// </summary>
        public UAClient(string custName, IEnumerable uaCredentials, bool acceptUntrustedServerCert,
            ushort minKeyLength, int opcServerTimeoutMs, ICertificateHandler certHandler
        )
        {
            Logger = LogManager.GetLogger(custName + "_" + typeof(UAClient).FullName);
            Logger.SetCustomerName(custName);
            _custName = custName;
            _credentials = uaCredentials;
            _acceptUntrustedServerCert = acceptUntrustedServerCert;
            _opcServerMaxTimeoutMs = opcServerTimeoutMs;
            _certHandler = certHandler;

            // Passing true loads the trust lists into the validator before the key-size override
            // and the event hook are applied.
            _configuration = BuildApplicationConfiguration(true);
            _configuration.SecurityConfiguration.MinimumCertificateKeySize = minKeyLength; // allow small keys        
            // Hooked before any session exists, so every certificate the stack does not already
            // trust reaches CertificateValidation from the first connection onward.
            _configuration.CertificateValidator.CertificateValidation += CertificateValidation;

            _appInstance = BuildApplicationInstance();

            // Starts the missed-reading poll 10 s after construction and then every 10 s; the
            // callback itself pauses and re-arms the timer.
            _missedReadingTimer = new Timer(MissedReadingTimerCallback, null, MISSED_READING_TIMER_INTERVAL, MISSED_READING_TIMER_INTERVAL);

            Logger.Info("OPC UA Client Initialized");
        }

        /// <summary>
        /// Same setup as the other constructor, but it uses a configuration supplied by the caller
        /// as is, with no certificate update or key-size override here.
        /// </summary>
        public UAClient(string custName, IEnumerable uaCredentials, bool acceptUntrustedServerCert,
                        int opcServerTimeoutMs, ICertificateHandler certHandler, ApplicationConfiguration configuration
        )
        {
            Logger = LogManager.GetLogger(custName + "_" + typeof(UAClient).FullName);
            Logger.SetCustomerName(custName);
            _custName = custName;
            _credentials = uaCredentials;
            _acceptUntrustedServerCert = acceptUntrustedServerCert;
            _opcServerMaxTimeoutMs = opcServerTimeoutMs;
            _certHandler = certHandler;

            _configuration = configuration;
            _configuration.CertificateValidator.CertificateValidation += CertificateValidation;

            _appInstance = BuildApplicationInstance();

            _missedReadingTimer = new Timer(MissedReadingTimerCallback, null, MISSED_READING_TIMER_INTERVAL, MISSED_READING_TIMER_INTERVAL);

            Logger.Info("OPC UA Client Initialized");
        }

        /// <summary>
        /// Static, so a configuration can be built and passed to the second constructor. All four
        /// certificate stores are directories under the common application data folder: own,
        /// issuer, trusted and rejected.
        /// </summary>
        public static ApplicationConfiguration BuildApplicationConfiguration(bool updateCerts)
        {
            // AutoAcceptUntrustedCertificates is false, so the accept decision for an unknown
            // server certificate is left to CertificateValidation and the
            // _acceptUntrustedServerCert flag.
            var configuration = new ApplicationConfiguration()
            {
                ApplicationName = "MVP Plant PLC Service",
                ApplicationUri = Utils.Format(@"urn:localhost:MVPPlant:PLCService"),
                ProductUri = "uri:plc-service.example:MVPPlant:PLCService",
                ApplicationType = ApplicationType.Client,
                SecurityConfiguration = new SecurityConfiguration
                {
                    ApplicationCertificate = new CertificateIdentifier
                    {
                        StoreType = @"Directory",
                        StorePath = @"%CommonApplicationData%\MVP Plant\pki\own",
                        SubjectName = @"CN=MVP Plant PLC Service, C=US, S=Illinois, O=Contoso Systems, DC=" + Environment.MachineName
                    },
                    TrustedIssuerCertificates = new CertificateTrustList
                    {
                        StoreType = @"Directory",
                        StorePath = @"%CommonApplicationData%\MVP Plant\pki\issuer"
                    },
                    TrustedPeerCertificates = new CertificateTrustList
                    {
                        StoreType = @"Directory",
                        StorePath = @"%CommonApplicationData%\MVP Plant\pki\trusted"
                    },
                    RejectedCertificateStore = new CertificateTrustList
                    {
                        StoreType = @"Directory",
                        StorePath = @"%CommonApplicationData%\MVP Plant\pki\rejected"
                    },
                    AutoAcceptUntrustedCertificates = false,
                    AddAppCertToTrustedStore = true,
                    MinimumCertificateKeySize = MIN_KEY_LENGTH
                },
                TransportQuotas = new TransportQuotas
                {
                    OperationTimeout = OPERATION_TIMEOUT,
                    MaxStringLength = MAX_STRING_LENGTH,
                    MaxByteStringLength = MAX_BYTE_STRING_LENGTH,
                    MaxArrayLength = MAX_ARRAY_LENGTH,
                    MaxMessageSize = MAX_MESSAGE_SIZE,
                    MaxBufferSize = MAX_BUFFER_SIZE,
                    ChannelLifetime = CHANNEL_LIFETIME,
                    SecurityTokenLifetime = SECURITY_TOKEN_LIFETIME
                },
                ClientConfiguration = new ClientConfiguration
                {
                    DefaultSessionTimeout = 60000,
                    WellKnownDiscoveryUrls = new StringCollection(new List<string>()),
                    MinSubscriptionLifetime = 10000,
                },
                TraceConfiguration = new TraceConfiguration()
                {
                    OutputFilePath = "MVPPlantPLCService.log.txt",
                    DeleteOnLoad = true
                }
            };

            // Update loads the trust lists and settings into the validator; it is waited on
            // synchronously, so the caller blocks until it finishes.
            if (updateCerts)
            {
                configuration.CertificateValidator.Update(configuration).Wait();
            }
            return configuration;
        }

        /// <summary>
        /// Runs in the constructor after _configuration is set, because it reads the certificate
        /// settings from that field.
        /// </summary>
        private ApplicationInstance BuildApplicationInstance()
        {
            var appInstance = new ApplicationInstance();
            appInstance.ApplicationName = "MVP Plant PLC Service";
            appInstance.ApplicationType = ApplicationType.Client;
            appInstance.ApplicationConfiguration = _configuration;

            // check the application certificate.
            X509Certificate2 certificate = appInstance.ApplicationConfiguration.SecurityConfiguration.ApplicationCertificate.Find(true).Result;
            // Find(true) looks for the own certificate together with its private key. When it is
            // found, the identifier is replaced with one built from that certificate, so later
            // lookups use the loaded certificate directly.
            if (certificate != null)
            {
                appInstance.ApplicationConfiguration.SecurityConfiguration.ApplicationCertificate =
                    new CertificateIdentifier(certificate);
            }
            else
            {
                // With no certificate found, the stack's instance certificate check runs instead,
                // blocking until done; false and 0 are the silent flag and a minimum key size of
                // zero.
                appInstance.CheckApplicationInstanceCertificate(false, 0).Wait();
            }
            return appInstance;
        }

        /// <summary>
        /// Returns an empty list rather than throwing when nothing answers. Each failed probe is
        /// only logged at Info level.
        /// </summary>
        public List<OPCServers> GetOPCServers(string hostName)
        {
            var endpointConfiguration = EndpointConfiguration.Create(_configuration);
            // Discovery uses the caller-supplied server timeout, not the ten-minute
            // OPERATION_TIMEOUT from the transport quotas.
            endpointConfiguration.OperationTimeout = _opcServerMaxTimeoutMs;

            List<OPCServers> colServers = new List<OPCServers>();

            if (!hostName.StartsWith("opc.tcp://", StringComparison.OrdinalIgnoreCase))
            {
                var init_hostname = hostName;
                hostName = "opc.tcp://" + hostName;
                Logger.Info("Updating requested Uri from " + init_hostname + " to '" + hostName + "'");
            }

            try
            {
                AddServersToCollection(colServers, hostName, endpointConfiguration);
            }
            catch (Exception ex)
            {
                Logger.Info("No Servers found at " + hostName + " - " + ex.Message);
            }

            if (!colServers.Any())
            {
                try
                {
                    hostName += "/discovery";
                    AddServersToCollection(colServers, hostName, endpointConfiguration);
                }
                catch (Exception ex)
                {
                    Logger.Info("No Servers found at " + hostName + " - " + ex.Message);
                }
            }
            return colServers;
        }

        /// <summary>
        /// Adds one entry per discovery URL of each server found, so a server that advertises two
        /// URLs yields two entries with the same ProgID.
        /// </summary>
        private void AddServersToCollection(List<OPCServers> colServers, string strHostName, EndpointConfiguration endpointConfiguration)
        {
            var uriHostName = new Uri(strHostName);
            Logger.Info($"Checking for servers at {uriHostName}");

            using (var client = DiscoveryClient.Create(uriHostName, endpointConfiguration))
            {
                // Passing null asks the discovery endpoint for every server it knows about.
                var servers = client.FindServers(null);
                foreach (var server in servers)
                {
                    foreach (var url in server.DiscoveryUrls)
                    {
                        // Connects to each URL to pick its secured endpoint, and the server's
                        // application name from that endpoint becomes ProgID. An exception here
                        // ends the whole scan, and GetOPCServers catches it.
                        EndpointDescription selectedEndpoint = CoreClientUtils.SelectEndpoint(url, useSecurity: true, operationTimeout: endpointConfiguration.OperationTimeout);
                        colServers.Add(new OPCServers() { ProgID = selectedEndpoint.Server.ApplicationName.Text, Url = url });
                    }
                }
            }
        }

        /// <summary>
        /// Raised from TakeReading, on the stack's notification thread or the missed-reading timer
        /// thread, with the meter id, the numeric value and the source timestamp.
        /// </summary>
        public event EventHandler<MeterReadingEventArgs> Reading;

        /// <summary>
        /// Lists the hierarchical children of one node, or of the Objects folder when nodeId is
        /// blank. GetServerSession reports a failed connection by throwing, so the null return
        /// covers only a null session.
        /// </summary>
        public List<OPCItem> GetOPCItems(string nodeId, string strUrl)
        {
            var session = GetServerSession(strUrl);
            if (session == null)
            {
                return null;
            }
            // A NodeClassMask of 0 asks for children of every node class. Subtypes of
            // HierarchicalReferences are included, so Organizes, HasComponent and similar
            // references all appear.
            var browser = new Browser(session)
            {
                BrowseDirection = BrowseDirection.Forward,
                NodeClassMask = 0,
                ReferenceTypeId = ReferenceTypeIds.HierarchicalReferences,
                IncludeSubtypes = true,
                ResultMask = (uint)BrowseResultMask.All
            };

            NodeId browseNodeId = ObjectIds.ObjectsFolder; // Default Node in case none is selected.
            if (!string.IsNullOrWhiteSpace(nodeId))
            {
                // The string must be in NodeId text form, for example "ns=2;s=Tag1"; a malformed
                // string throws here.
                browseNodeId = new NodeId(nodeId);
            }
 
            // Any node that is not a Variable is flagged as having children without checking. Only
            // Variables are marked as items that can be subscribed.
            return browser.Browse(browseNodeId).Select(r => new OPCItem
                {
                    ItemName = r.NodeId.ToString(),
                    Name = r.DisplayName.Text,
                    HasChildren = r.NodeClass != NodeClass.Variable,
                    IsItem = r.NodeClass == NodeClass.Variable
                }
            )
            .ToList();
        }

        /// <summary>
        /// Creates one server subscription for the caller's OPCSubscription, with one
        /// MonitoredMeter per item, and records it under the subscription name. Nothing happens
        /// when no session is returned.
        /// </summary>
        public void AddSubscription(OPCSubscription objSubscription)
        {
            var session = GetServerSession(objSubscription.ServerUrl);            
            if (session != null)
            {
                // Handle ties the stack subscription back to this client. UpdateRate is used as
                // milliseconds, so MinLifetimeInterval of UpdateRate * 1000 is, for 1000 ms,
                // 1,000,000.
                var subscription = new Subscription()
                {
                    Handle = this,
                    PublishingInterval = objSubscription.UpdateRate,
                    PublishingEnabled = true,
                    KeepAliveCount = KEEP_ALIVE_COUNT,
                    LifetimeCount = LIFETIME_COUNT,
                    MaxNotificationsPerPublish = MAX_NOTIFICATIONS_PER_PUBLISH,
                    TimestampsToReturn = TimestampsToReturn.Both,
                    MinLifetimeInterval = (uint)(objSubscription.UpdateRate * 1000)
                };

                // The session's operation timeout is raised to twice the keep-alive span. At
                // UpdateRate 1000 this gives 10 * 1000 * 2 = 20000 ms, and the timeout is never
                // lowered.
                var minOperationTimeout = KEEP_ALIVE_COUNT * objSubscription.UpdateRate * 2;
                if (session.OperationTimeout < minOperationTimeout)
                {
                    session.OperationTimeout = minOperationTimeout;
                }
                // The subscription must belong to the session before Create, because Create sends
                // the create request through that session.
                session.AddSubscription(subscription);
                subscription.Create();
                foreach (var objItem in objSubscription.Items)
                {
                    // Each MonitoredMeter carries the meter id, so TakeReading can map a
                    // notification back to its meter. The 1000-entry queue drops the oldest values
                    // when it overflows.
                    var objMonitoredItem = new MonitoredMeter()
                    {
                        StartNodeId = new NodeId(objItem.ItemName),
                        AttributeId = Attributes.Value,
                        SamplingInterval = objSubscription.UpdateRate,
                        QueueSize = QUEUE_SIZE,
                        DiscardOldest = true,
                        MeterId = objItem.MeterId
                    };

                    objMonitoredItem.Notification += ObjMonitoredItem_Notification;
                    subscription.AddItem(objMonitoredItem);
                    Logger.Info($"Meter Id: {objItem.MeterId} Subscribed to {objItem.ItemName} on {objSubscription.ServerUrl}");
                }

                // Sends every monitored item added above to the server in one call; until it runs,
                // no item produces notifications.
                subscription.ApplyChanges();               

                // Stored so the update and remove methods can find this stack subscription again
                // among the session's subscriptions.
                objSubscription.ServerSubscriptionId = (int)subscription.Id;
                // A duplicate name is only logged, and the server subscription just created stays
                // on the session without an entry in _subscriptions.
                if (!_subscriptions.TryAdd(objSubscription.Name, objSubscription))
                {
                    Logger.Error("_subscriptions.TryAdd failure for " + objSubscription.Name);
                }
            }
        }

        /// <summary>
        /// Returns null when no subscription of that name is registered.
        /// </summary>
        public OPCSubscription FindSubscriptionByName(string strName)
        {
            _subscriptions.TryGetValue(strName, out var objSubscription);
            return objSubscription;
        }

        /// <summary>
        /// Adds or re-targets one meter inside an existing server subscription and then mirrors the
        /// change into objSubscription.Items. Nothing happens when the session or the server
        /// subscription is not found.
        /// </summary>
        public void UpdateSubscription(OPCSubscription objSubscription, OPCItem objItem)
        {
            var session = GetServerSession(objSubscription.ServerUrl);
            if (session != null)
            {
                var subscription = session.Subscriptions.FirstOrDefault(s => s.Id == objSubscription.ServerSubscriptionId);
                if (subscription != null)
                {
                    /* Revise Meter */
                    /* *********************************************************************** */
                    var bNew = false;
                    // Meters are matched by MeterId, not by node, so one meter has at most one
                    // item found here.
                    var monitoredMeter = subscription.MonitoredItems.OfType<MonitoredMeter>().FirstOrDefault(i => i.MeterId == objItem.MeterId);
                    // The server cannot move a monitored item to another node, so a meter given a
                    // new node gets a new item in place of the old one.
                    if (monitoredMeter != null && !monitoredMeter.StartNodeId.Equals(new NodeId(objItem.ItemName)))
                    {
                        // Unhooked before removal so the old item no longer sends readings into
                        // TakeReading.
                        monitoredMeter.Notification -= ObjMonitoredItem_Notification;
                        subscription.RemoveItem(monitoredMeter);
                        monitoredMeter = null;
                    }
                    if (monitoredMeter == null)
                    {
                        bNew = true;
                        monitoredMeter = new MonitoredMeter()
                        {
                            AttributeId = Attributes.Value,
                            QueueSize = QUEUE_SIZE,
                            DiscardOldest = true,
                            MeterId = objItem.MeterId
                        };
                        monitoredMeter.Notification += ObjMonitoredItem_Notification;
                    }
                    /* Update the necessary items */
                    monitoredMeter.StartNodeId = new NodeId(objItem.ItemName);
                    // Set on both new and existing items; for an existing item this is the change
                    // that ModifyItems sends below.
                    monitoredMeter.SamplingInterval = objSubscription.UpdateRate;

                    // A new item is added to the subscription, while an existing one has its
                    // changed interval sent with ModifyItems. Both take effect on ApplyChanges.
                    if (bNew)
                    {
                        subscription.AddItem(monitoredMeter);
                    }
                    else
                    {
                        subscription.ModifyItems();
                    }
                    subscription.ApplyChanges();

                    // The local list is matched by MeterId as well. An unknown meter is appended,
                    // and a known one takes the new ItemName and ItemPath.
                    var meterModified = objSubscription.Items.FirstOrDefault(x => x.MeterId == objItem.MeterId);
                    if (meterModified == null)
                    {
                        objSubscription.Items.Add(objItem);
                    }
                    else
                    {
                        meterModified.ItemName = objItem.ItemName;
                        meterModified.ItemPath = objItem.ItemPath;
                    }
                    /* *********************************************************************** */
                    /* END: Revise Monitored Meter */

                    Logger.Info($"Meter Id: {objItem.MeterId} Subscribed to {objItem.ItemName} on {objSubscription.ServerUrl}");
                }
            }
        }

        /// <summary>
        /// Called by the stack for each data change. NotificationValue is cast directly, since
        /// these items monitor the Value attribute.
        /// </summary>
        private void ObjMonitoredItem_Notification(MonitoredItem monitoredItem, MonitoredItemNotificationEventArgs e)
        {           
            var notification = (MonitoredItemNotification)e.NotificationValue;
            TakeReading(monitoredItem, notification.Value, false);
        }

        /// <summary>
        /// Filters and raises a reading. Values with a not-good status or that cannot convert to
        /// double are logged and dropped. The rest pass only if enough of the sampling interval has
        /// passed, or if the previous accepted reading came from the missed-reading poll.
        /// </summary>
        private void TakeReading(MonitoredItem monitoredItem, DataValue value, bool missed_reading)
        {
            var monitoredMeter = monitoredItem as MonitoredMeter;
            if (monitoredMeter != null)
            {
                // A not-good status leaves LastReadingTimeStamp unchanged, so the missed-reading
                // poll will still treat the meter as overdue.
                if (StatusCode.IsNotGood(value.StatusCode))
                {
                    Logger.Error($"Meter Reading: Meter Id: {monitoredMeter.MeterId}, Status: {value.StatusCode}, {monitoredItem.StartNodeId.Identifier}");
                    return;
                }
                if (!TryConvertToDouble(value.Value, out double val))
                {
                    Logger.Error($"Meter Reading: Meter Id: {monitoredMeter.MeterId}, Error Converting Reading to Double: '{value.Value}'");
                    return;
                }
                // The event carries the server's source timestamp, while the rate check uses the
                // local clock when the value arrived.
                var dataReadingTimestamp = value.SourceTimestamp;
                var now = DateTime.Now;
                var limit = monitoredItem.SamplingInterval * READING_RATE_LIMIT;
                // LastReadingTimeStamp starts at DateTime.MinValue, so the first value always
                // passes. With a 60000 ms interval the limit is 54000 ms; a value 30 s after the
                // last one is dropped unless the last reading was missed.
                if ((now - monitoredMeter.LastReadingTimeStamp).TotalMilliseconds > limit || monitoredMeter.LastReadingWasMissed)
                {
                    monitoredMeter.LastReadingTimeStamp = now;
                    // A reading from the poll sets the flag, so the next live notification is
                    // accepted even if it arrives soon after.
                    monitoredMeter.LastReadingWasMissed = missed_reading;
                    Reading?.Invoke(this, new MeterReadingEventArgs(monitoredMeter.MeterId, val, dataReadingTimestamp));
                    Logger.Info($"Meter Reading: Meter Id: {monitoredMeter.MeterId}, Value: {val}, {monitoredItem.StartNodeId.Identifier}");
                }
            }
            else
            {
                Logger.Error($"Could not find Meter Id associated with OPC tag {monitoredItem.StartNodeId.Identifier}");
            }
        }

        /// <summary>
        /// Removes the dictionary entry first and then deletes the matching server subscriptions.
        /// Returns true only when the entry existed and a session was returned; an unknown name
        /// returns false without contacting the server.
        /// </summary>
        public bool RemoveSubscription(OPCSubscription objSubs)
        {
            if (_subscriptions.TryRemove(objSubs.Name, out _))
            {
                var session = GetServerSession(objSubs.ServerUrl);
                if (session != null)
                {
                    // Collected into a list before RemoveSubscriptions, so the loops below and the
                    // removal do not enumerate the session's live collection.
                    var realSubs = session.Subscriptions.Where(s => s.Id == objSubs.ServerSubscriptionId).ToList();
                    foreach (var realSub in realSubs)
                    {
                        foreach (var monitoredItem in realSub.MonitoredItems)
                        {
                            monitoredItem.Notification -= null;
                        }
                    }
                    session.RemoveSubscriptions(realSubs);
                    // Runs after removal and logs each meter that had been part of the deleted
                    // subscriptions.
                    foreach (var realSub in realSubs)
                    {
                        foreach (var monitoredItem in realSub.MonitoredItems.OfType<MonitoredMeter>())
                        {
                            Logger.Info($"Removed Subscription to {monitoredItem.StartNodeId} on {objSubs.ServerUrl} for Meter Id: {monitoredItem.MeterId}");
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Deletes one meter's item from the server subscription and then from the registered
        /// OPCSubscription. Both lookups use MeterId, not the item name.
        /// </summary>
        public void RemoveItemFromSubscription(OPCSubscription objSubscription, OPCItem objItem)
        {
            var session = GetServerSession(objSubscription.ServerUrl);
            if (session != null)
            {
                var subscription = session.Subscriptions.FirstOrDefault(s => s.Id == objSubscription.ServerSubscriptionId);

                if (subscription != null)
                {
                    var toRemove = subscription.MonitoredItems.OfType<MonitoredMeter>().FirstOrDefault(i => i.MeterId == objItem.MeterId);
                    if (toRemove != null)
                    {
                        toRemove.Notification -= null;
                        subscription.RemoveItem(toRemove);
                        // Applied at once, so the server stops sampling this node before the local
                        // list is changed.
                        subscription.ApplyChanges();
                    }
                    Logger.Info($"Removed Subscription {objItem.ItemName} on {objSubscription.ServerUrl} for Meter Id: {objItem.MeterId}");
                }
                // The registered instance is looked up by name instead of using objSubscription,
                // so the stored copy is the one that is changed.
                if (_subscriptions.TryGetValue(objSubscription.Name, out var objSubs))
                {
                    var objFoundItem = objSubs.Items.FirstOrDefault(x => x.MeterId == objItem.MeterId);
                    objSubs.Items.Remove(objFoundItem);
                }
            }
        }

        public bool CheckIfSubscriptionExists(string strSubName)
        {
            return _subscriptions.TryGetValue(strSubName, out _);
        }

        /// <summary>
        /// Returns the cached session for the URL or opens one. The double check under the lock
        /// lets only one thread connect to a given URL, while cached lookups skip the lock.
        /// </summary>
        private Session GetServerSession(string strUrl)        
        {
            if (!_serverSessions.TryGetValue(strUrl, out var session))
            {
                lock (_serverSessions)
                {
                    if (!_serverSessions.TryGetValue(strUrl, out session))
                    {
                        try
                        {
                            Logger.Info("Attempting to connect to " + strUrl);                            
                            session = CreateServerSession(strUrl);
                            // A session that is not connected, or a key already taken, is treated
                            // as a failure. It goes through the catch below, which closes it and
                            // rethrows to the caller.
                            if (session.Connected && _serverSessions.TryAdd(strUrl, session))
                            {
                                Logger.Info("Connected to " + strUrl);
                            }
                            else
                            {
                                throw new Exception("_serverSessions.Tryadd Error for " + strUrl);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, "Could not connect to server at " + strUrl);
                            if (session != null)
                            {
                                CloseAndDisposeSession(session);
                            }
                            throw;
                        }
                    }
                }
            }
            return session;
        }

        /// <summary>
        /// Opens a session to the secured endpoint that the server offers, using the credential
        /// chosen by GetUserIdentity. It blocks until the session is created.
        /// </summary>
        private Session CreateServerSession(string strUrl) 
        {
            // Connects to the server to read its endpoint list and picks a secured endpoint from
            // it; this call uses the stack's default discovery timeout.
            var selectedEndpoint = CoreClientUtils.SelectEndpoint(strUrl, useSecurity: true);

            Logger.Info($@"Selected endpoint: [{selectedEndpoint.EndpointUrl}] [{selectedEndpoint.SecurityMode}] [{selectedEndpoint.SecurityPolicyUri}]");

            var endpointConfiguration = EndpointConfiguration.Create(_configuration);
            var endpoint = new ConfiguredEndpoint(null, selectedEndpoint, endpointConfiguration);
            var userIdentity = GetUserIdentity(strUrl);
            // The arguments are: no endpoint update before connect, no domain check, the
            // application name as the session name, a requested 1800000 ms (30 minute) session
            // timeout, the chosen identity, and no preferred locales.
            System.Threading.Tasks.Task<Session> sessionTask = Session.Create(
                                 _configuration,
                                 endpoint,
                                 false,
                                 false,
                                 _configuration.ApplicationName,
                                 1800000u,
                                 userIdentity,
                                 null
                             );
            var session = sessionTask.Result;
            session.PublishError += (server, args) => Logger.Warn($"Session Publish Error {args.SubscriptionId} {args.Status}");
            session.SessionClosing += (s, e) => Logger.Warn("Session Closing: " + strUrl);
            return session;
        }

        /// <summary>
        /// The first credential in list order that matches wins, either an exact URL ignoring case
        /// or a "*" wildcard. A "*" entry placed before a specific one therefore overrides it.
        /// Blank username and password, or no match at all, give an anonymous identity.
        /// </summary>
        private UserIdentity GetUserIdentity(string strUrl)
        {
            foreach (IUACredential credential in _credentials)
            {
                if (credential.ServerUrl.Equals(strUrl, StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(credential.Username) &&
                        string.IsNullOrWhiteSpace(credential.Password))
                    {
                        Logger.Info("Using anonymous identity for server '" + strUrl + "'");
                        return new UserIdentity();
                    }
                    Logger.Info("Found credentials for server '" + strUrl + "'");
                    return new UserIdentity(credential.Username, credential.Password);
                }
                else if (credential.ServerUrl.Equals("*"))
                {
                    if (string.IsNullOrWhiteSpace(credential.Username) &&
                        string.IsNullOrWhiteSpace(credential.Password))
                    {
                        Logger.Info("Using anonymous identity for server '" + strUrl + "'");
                        return new UserIdentity();
                    }
                    Logger.Info("Found credentials for server '" + strUrl + "'");
                    return new UserIdentity(credential.Username, credential.Password);
                }
            }
            Logger.Info("No credentials found for server '" + strUrl + "'. Using anonymous.");
            return new UserIdentity();
        }

        /// <summary>
        /// Runs when the validator does not trust a server certificate. With
        /// _acceptUntrustedServerCert set, every such certificate is accepted. Otherwise a
        /// certificate already in the rejected store, or one with that particular status code, is
        /// refused. Any other certificate goes to _certHandler, and the answer adds it to the
        /// trusted or rejected store.
        /// </summary>
        private void CertificateValidation(CertificateValidator sender, CertificateValidationEventArgs e)
        {
            var accept = false;
            Logger.Info("Untrusted Certificate from server. SubjectName = " + e.Certificate.SubjectName.Name);
            Logger.Info(e.Error.ToString());

            if (_acceptUntrustedServerCert)
            {
                Logger.Info("Untrusted Certificate accepted. SubjectName = " + e.Certificate.SubjectName.Name);
                accept = true;
            }
            else if (StatusCode.IsNotGood(e.Error.StatusCode))
            {
                try
                {
                    //check whether server's certificate is in rejected store
                    var isRejected = false;
                    using (ICertificateStore store = _configuration.SecurityConfiguration.RejectedCertificateStore.OpenStore())
                    {
                        // The thumbprint lookup is async and is waited on with Result, which
                        // blocks the validation thread.
                        if (store.FindByThumbprint(e.Certificate.Thumbprint).Result.Count > 0)
                        {
                            Logger.Error("Certificate is in the rejected store. SubjectName = " + e.Certificate.SubjectName.Name);
                            isRejected = true;
                        }
                    }

                    if (isRejected)
                    {
                        accept = false;
                    }
                    else if (e.Error.StatusCode == 0x81140000u)
                    {
                        Logger.Info("Invalid Certificate automatically rejected. SubjectName = " + e.Certificate.SubjectName.Name);
                        Logger.Error("Adding Invalid Certificate to rejected store. SubjectName = " + e.Certificate.SubjectName.Name);
                        accept = false;
                    }
                    else
                    {
                        //if it's not is rejected store and not invalid, give user choice
                        if (_certHandler.AcceptCertificate(e.Certificate))
                        {
                            Logger.Info("Untrusted Certificate accepted. SubjectName = " + e.Certificate.SubjectName.Name);
                            X509Utils.AddToStore(e.Certificate, _configuration.SecurityConfiguration.TrustedPeerCertificates.StoreType,
                                                 _configuration.SecurityConfiguration.TrustedPeerCertificates.StorePath);
                            accept = true;
                        }
                        else
                        {
                            Logger.Info("Untrusted Certificate rejected. SubjectName = " + e.Certificate.SubjectName.Name);
                            Logger.Error("Adding Untrusted Certificate to rejected store. SubjectName = " + e.Certificate.SubjectName.Name);
                            // A refused certificate is stored in the rejected store, so later
                            // attempts take the isRejected path without asking the handler again.
                            X509Utils.AddToStore(e.Certificate,
                                _configuration.SecurityConfiguration.RejectedCertificateStore.StoreType,
                                _configuration.SecurityConfiguration.RejectedCertificateStore.StorePath
                                );
                            accept = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception leaves accept false, so the certificate is refused.
                    Logger.Error(ex, "Could not validate certificate");
                }
            }
            e.Accept = accept;
        }

        /// <summary>
        /// Drops the session from the cache, keyed by its endpoint URL, and then closes and
        /// disposes it. It runs on a failed connect and for every cached session in Dispose.
        /// </summary>
        private void CloseAndDisposeSession(Session session)
        {
            _serverSessions.TryRemove(session.Endpoint.EndpointUrl, out _);
            var strUrl = session.Endpoint.EndpointUrl;
            session.Notification -= null;
            session.PublishError -= null;
            session.SessionClosing -= null;
            // Null collections are replaced with empty arrays so the loops run safely on a session
            // that never created subscriptions.
            foreach (var subscription in session.Subscriptions ?? Array.Empty<Subscription>())
            {
                foreach (var monitoredItem in subscription.MonitoredItems ?? Array.Empty<MonitoredItem>())
                {
                    monitoredItem.Notification -= null;
                }
            }
            session.Close();
            session.Dispose();
            Logger.Info("Closed session with '" + strUrl + "'");
        }

        /// <summary>
        /// The order matters: the token is cancelled and the timer stopped before sessions close,
        /// so a running poll stops between items instead of reading on a closing session.
        /// </summary>
        public void Dispose()
        {
            _disposingToken.Cancel();
            _missedReadingTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _missedReadingTimer.Dispose();
            // Clearing the event stops subscriber callbacks from any notification that arrives
            // while the sessions are closing.
            Reading = null; // Clear Event

            var validator = _configuration?.CertificateValidator;
            if (validator != null)
            {
                validator.CertificateValidation -= CertificateValidation;
            }
            // Copied to a list because CloseAndDisposeSession removes entries from _serverSessions
            // while this loop runs.
            var sessions = _serverSessions?.Values?.ToList();
            foreach (var session in sessions)
            {
                CloseAndDisposeSession(session);
            }
        }

        /// <summary>
        /// Polls slow items (sampling interval at least 60 s) whose last accepted reading is older
        /// than the interval plus the 5 s grace, and sends the value through TakeReading as a
        /// missed reading. The timer is paused for the whole pass, so runs never overlap.
        /// </summary>
        private void MissedReadingTimerCallback(object state)
        {
            // Track the meter and tag being handled, so the outer catch can name the item that
            // failed.
            var intMeterId = 0;
            var strTag = string.Empty;
            try
            {
                _missedReadingTimer.Change(Timeout.Infinite, Timeout.Infinite);
                var activeSessions = _serverSessions?.Values;
                foreach (var session in activeSessions) 
                {
                    if (session.Connected)
                    {
                        foreach (var subscription in session.Subscriptions) 
                        {
                            foreach (var monitoredItem in subscription.MonitoredItems.OfType<MonitoredMeter>())
                            {
                                intMeterId = monitoredItem.MeterId;
                                strTag = monitoredItem.StartNodeId.ToString();
                                var lastUpdateDate = monitoredItem.LastReadingTimeStamp;                                
                                // Checked per item so that Dispose ends the pass quickly. Return
                                // still goes through finally, which skips the re-arm once
                                // cancelled.
                                if (_disposingToken.IsCancellationRequested) return;
                                if (monitoredItem.SamplingInterval >= MISSED_READING_RATE_THRESHOLD)
                                {
                                    // An item with a 60000 ms interval is overdue when its last
                                    // reading is 65000 ms old or more. Items that have never
                                    // reported start at MinValue, so they are read on the first
                                    // tick.
                                    if (lastUpdateDate.AddMilliseconds(monitoredItem.SamplingInterval + MISSED_READING_GRACE_PERIOD) <= DateTime.Now) 
                                    {
                                        DataValue dataValue = null;
                                        try
                                        {
                                            // ResolvedNodeId is the node the server resolved for
                                            // this item, read directly through the session.
                                            dataValue = session.ReadValue(monitoredItem.ResolvedNodeId);
                                            TakeReading(monitoredItem, dataValue, true);                                            
                                            Logger.Warn($"Missed Reading Manual Read Meter Id: {monitoredItem.MeterId} Value: '{dataValue}' {dataValue.StatusCode}");
                                        }
                                        catch (ServiceResultException ex) 
                                        {
                                            // With a 60000 ms interval the timestamp becomes now +
                                            // 240000 ms. The item is then not overdue until now +
                                            // 240000 + 65000, about five minutes later. It is not
                                            // a real reading time.
                                            monitoredItem.LastReadingTimeStamp = DateTime.Now.AddMilliseconds(MISSED_READING_BAD_VALUE_DELAY -
                                                                                 monitoredItem.SamplingInterval);
                                            
                                            Logger.Error($"Missed Reading Manual Read Meter Id: {monitoredItem.MeterId} Status: {ex.Result?.StatusCode} Tag: {monitoredItem.StartNodeId}");                                            
                                        }
                                    }
                                }
                            }
                        }                       
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"MissedReadingTimerCallback Error on Meter Id: {intMeterId} Tag: {strTag}");
            }
            finally
            {
                // Re-armed only when not disposing; the next pass runs 10 s after this one ends,
                // not 10 s after it started.
                if (!_disposingToken.IsCancellationRequested)
                {
                    _missedReadingTimer.Change(MISSED_READING_TIMER_INTERVAL, MISSED_READING_TIMER_INTERVAL);
                }
            }
        }

        private bool TryConvertToDouble(object obj, out double result)
        {
            try
            {
                result = Convert.ToDouble(obj);
                return true;
            }
            catch
            {
                result = 0.00d;
                return false;
            }
        }

        /// <summary>
        /// The stack monitored item, extended with the meter it feeds and the state used by the
        /// rate limit and the missed-reading poll.
        /// </summary>
        private class MonitoredMeter : MonitoredItem
        {
            public int MeterId { get; set; }
            /// <summary>
            /// Set when the last accepted reading came from the poll, so the next live value is not
            /// held back by the rate limit.
            /// </summary>
            public bool LastReadingWasMissed { get; set; }
            /// <summary>
            /// Local time of the last accepted reading. It also carries the pushed-forward value
            /// set after a failed manual read.
            /// </summary>
            public DateTime LastReadingTimeStamp { get; set; } = DateTime.MinValue;
        }
    }
}
