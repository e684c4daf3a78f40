using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TelneDor.OPC.DA.Exceptions;
using NLog;
using TitaniumAS.Opc.Client.Common;
using TitaniumAS.Opc.Client.Da;
using TitaniumAS.Opc.Client.Da.Browsing;
using TelneDor.OPC.Core;
using TelneDor.OPC.Core.Extensions;
using TelneDor.OPC.Core.Models;


namespace TelneDor.OPC.DA
{
    public class DAClient : IOPCClient, IDisposable
    {
        #region CONSTRUCTOR

        /// <summary>
        /// The logger name joins the customer name with the full type name, so each customer logs
        /// under its own name. replaceLocalhost decides whether GetServerUri rewrites localhost
        /// URIs to the queried host.
        /// </summary>
        public DAClient(string custName, bool replaceLocalhost)
        {
            _custName = custName;
            _replaceLocalhost = replaceLocalhost;
            Logger = LogManager.GetLogger(custName + "_" + typeof(DAClient).FullName);
            Logger.SetCustomerName(custName);
        }

        #endregion CONSTRUCTOR

        #region  Variables

        /// <summary>
        /// Holds only servers whose Connect succeeded. Entries are removed after a failed lookup or
        /// when the server reports that it disconnected.
        /// </summary>
        protected ConcurrentDictionary<string, OpcDaServer> _dctOPCServers = new ConcurrentDictionary<string, OpcDaServer>();
        /// <summary>
        /// Keyed by subscription name with the default comparer, so lookups are case-sensitive. An
        /// entry is added when the first item is cached and removed with its last item or by
        /// RemoveSubscription.
        /// </summary>
        protected Dictionary<string, OPCSubscription> _dctSubscriptions = new Dictionary<string, OPCSubscription>();
        /// <summary>
        /// Keyed by the server handle that a group returned when the item was added (stored in
        /// OPCItem.ClientId). objSrv_ValuesChanged uses it to get the MeterId of each changed
        /// value.
        /// </summary>
        protected Dictionary<int, OPCItem> _dctItems = new Dictionary<int, OPCItem>();
        protected object _objLock = new object();
        /// <summary>
        /// Taken only around the item lookup in objSrv_ValuesChanged, which already holds _objLock.
        /// </summary>
        protected object _objValuesLock = new object();
        private Logger Logger;
        private string _custName;
        private bool _replaceLocalhost;
        protected bool _bSendUpdate;
        protected bool _bInitialized;
        public string _strCustomer = string.Empty;
        public string _strUrl = string.Empty;
        public int _iTagCount;

        #endregion VARIABLES

        #region IOPCClient 

        /// <summary>
        /// Raised once for each changed value that parses as a boolean (sent as 1 or 0) or a
        /// number, with its meter id, value and timestamp.
        /// </summary>
        public event EventHandler<MeterReadingEventArgs> Reading;

        /// <summary>
        /// Returns a list of available OPCDA servers on the given hostname. 
        /// </summary>
        public List<OPCServers> GetOPCServers(string hostName)
        {
            // Returns null rather than an empty list when no server is found or enumeration
            // throws. Servers with an empty URI are left out, and each URL goes through
            // GetServerUri.
            var serversAutoEnumerator = new OpcServerEnumeratorAuto();
            try
            {
                var servers = serversAutoEnumerator.Enumerate(hostName, OpcServerCategory.OpcDaServers);
                if (servers != null && servers.Length > 0)
                {
                    Logger.Info($"Got {servers.Length} Servers");
                    return servers.Where(c => !string.IsNullOrEmpty(c.Uri.ToString())).Select(c => 
                        new OPCServers {
                            ProgID = c.ProgId, 
                            CLSID = c.CLSID.ToString(), 
                            Hostname = c.Host,
                            Url = GetServerUri(c, hostName, _replaceLocalhost)
                        }).ToList();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return null;
        }

        /// <summary>
        /// Retrieves OPC items. 
        /// </summary>
        public List<OPCItem> GetOPCItems(string nodeId, string strUrl)
        {
            // Null means either that no server object could be obtained for the URL or that the
            // browse failed.
            var server = GetServerObject(strUrl);
            return server == null ? null : Browse(nodeId, server);
        }

        /// <summary>
        /// Returns the OpcServer object that represents the URL. 
        /// If the Server does not yet exist, then a new Server instance is created. 
        /// </summary>
        protected OpcDaServer GetServerObject(string strUrl)
        {
            // Lower-casing the key makes URLs that differ only in case share one connection. The
            // Uri itself is still built from the URL as given.
            var strKey = strUrl.ToLower();
            try
            {
                if (!_dctOPCServers.ContainsKey(strKey))
                {
                    var uri = new Uri(strUrl);
                    OpcDaServer objSrv = null;
                    // A URL with a space is matched against the URLs that GetOPCServers produces
                    // for its host. The server is then opened by CLSID and host name instead of by
                    // URI.
                    if (strUrl.Contains(" "))
                    {
                        Logger.Info("This Url contains spaces. Attempting to connect by CLSID");
                        var server = GetOPCServers(uri.Host).FirstOrDefault(s => s.Url == strUrl);
                        if (server == null) { Logger.Error("Could not find server " + uri.Host); }
                        else{ objSrv = new OpcDaServer(server.CLSID, server.Hostname); }
                    }
                    else{ objSrv = new OpcDaServer(uri); }
                    // Connect runs before the server is cached, so a failed connect leaves nothing
                    // in the dictionary.
                    objSrv.Connect();
                    _dctOPCServers[strKey] = objSrv;
                    objSrv.ConnectionStateChanged += objSrv_ServerStateChanged;
                }
                return _dctOPCServers[strKey];
            }
            catch (Exception e)
            {
                Logger.Error(e);
                // Dropping the key after any failure makes the next call try to connect from
                // scratch.
                if (_dctOPCServers.ContainsKey(strKey)) _dctOPCServers.TryRemove(strKey, out _);
            }
            return null;
        }

        /// <summary>
        /// Browses all items below the Branch name
        /// </summary>
        protected List<OPCItem> Browse(string branchName, OpcDaServer objSvr)
        {
            try
            {
                // A blank or whitespace branch name is passed on as null instead of as text.
                branchName = string.IsNullOrWhiteSpace(branchName) ? null : branchName;
                // GetElements returns one level of elements under the branch. Each becomes an
                // OPCItem with an empty ItemPath, and its properties have their values turned into
                // strings.
                return new OpcDaBrowserAuto(objSvr).GetElements(branchName, null, null).Select(c => 
                    new OPCItem
                    {
                        HasChildren = c.HasChildren,
                        IsItem = c.IsItem,
                        ItemName = c.ItemId,
                        Name = c.Name,
                        ItemPath = "",
                        Properties = c.ItemProperties.Properties.Select(p => new Property
                        {
                            DataType = p.DataType != null ? p.DataType.FullName : null,
                            Description = p.Description,
                            ItemName = p.ItemId,
                            ItemPath = "",
                            PropertyId = p.PropertyId,
                            Value = p.Value?.ToString(),
                            ResultID = new ItemResult()
                        }).ToList()
                    }).ToList();
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
            return null;
        }

        #endregion IOPCClient METHODS 

        #region METHODS 

        /// <summary>
        /// Returns null when no subscription has that exact name.
        /// </summary>
        public OPCSubscription FindSubscriptionByName(string strName)
        {
            lock (_objLock)
            {
                _dctSubscriptions.TryGetValue(strName, out var objTemp);
                return objTemp;
            }
        }

        /// <summary>
        /// Updates a subscription with a new tag
        /// </summary>
        /// <param name="objSubscription"></param>
        /// <param name="objItem"></param>
        public void UpdateSubscription(OPCSubscription objSubscription, OPCItem objItem) //multi-thread
        {
            // Adds one item to the subscription's group. If the server has no group by that name
            // yet, AddSubscription creates it first. That call takes _objLock again, which the
            // same thread may do because lock is re-entrant. Failures are only logged, and the
            // caller gets no result.
            lock (_objLock)
            {
                try
                {
                    if (objSubscription == null) return;
                    if (objSubscription.ServerUrl.StartsWith("opc.tcp://", StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Info("OPC UA Subscription, skipping.");
                        return;
                    }
                    var objSrv = GetServerObject(objSubscription.ServerUrl);
                    // The enclosing catch stops this exception, so it is only logged.
                    if (objSrv == null) throw new Exception("Failed to get OPC Server object.");

                    // The group name is matched case-sensitively here, while RemoveSubscription
                    // ignores case.
                    var group = objSrv.Groups.FirstOrDefault(g => g.Name == objSubscription.Name);
                    if (group == null)
                    {
                        AddSubscription(objSubscription);
                        group = objSrv.Groups.FirstOrDefault(g => g.Name == objSubscription.Name);
                    }

                    OpcDaItemDefinition[] items = { new OpcDaItemDefinition { ItemId = objItem.ItemName, IsActive = true } };
                    foreach (var result in group.AddItems(items))
                    {
                        if (result.Error.Failed)
                        {
                            Logger.Error($"Error adding Item {result.Item.ItemId} to Subscription {objSubscription.Name}: {result.Error}");
                        }
                        else
                        {
                            Logger.Info("Subscribed to " + result.Item.ItemId + " on " + objSubscription.ServerUrl);
                            // The server handle becomes the item's ClientId, which is the key
                            // objSrv_ValuesChanged later looks up.
                            objItem.ClientId = result.Item.ServerHandle;
                            AddItemToInternalCollections(objItem, objSubscription);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }
            }
        }

        /// <summary>
        /// Adds a subscription. 
        /// </summary>
        /// <param name="objSubscription"></param>
        public void AddSubscription(OPCSubscription objSubscription)
        {
            // Creates a server group named after the subscription, adds all its items, and hooks
            // ValuesChanged. The group is activated with UpdateRate read as milliseconds, so 500
            // gives a half-second rate. An empty ServerUrl or an opc.tcp URL returns without doing
            // anything.
            lock (_objLock)
            {
                if (string.IsNullOrEmpty(objSubscription.ServerUrl)) return;
                if (objSubscription.ServerUrl.StartsWith("opc.tcp://", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Info("OPC UA Subscription, skipping.");
                    return;
                }
                var objSrv = GetServerObject(objSubscription.ServerUrl);
                // This throw sits outside the try, so it reaches the caller. When the caller is
                // UpdateSubscription, that method's catch logs it.
                if (objSrv == null) throw new Exception("Failed to get OPC Server object.");

                try
                {
                    OpcDaGroup group = objSrv.AddGroup(objSubscription.Name);                //add a group
                    List<OpcDaItemDefinition> definitions = objSubscription.Items.Select(i => new OpcDaItemDefinition { ItemId = i.ItemName, IsActive = true }).ToList(); //add items to group
                    OpcDaItemResult[] results = group.AddItems(definitions);
                    group.IsActive = true;
                    group.UpdateRate = TimeSpan.FromMilliseconds(objSubscription.UpdateRate);
                    group.ValuesChanged += objSrv_ValuesChanged;

                    foreach (var result in results)
                    {
                        if (result.Error.Failed)
                        {
                            Logger.Error($"Error adding Item {result.Item.ItemId} to Subscription {objSubscription.Name}: {result.Error}");
                        }
                        else
                        {
                            Logger.Info("Subscribed to " + result.Item.ItemId + " on " + objSubscription.ServerUrl);
                            // Each successful result becomes a new OPCItem with the server handle
                            // as ClientId and the MeterId of the first definition with the same
                            // item name.
                            var objItem = new OPCItem
                            {
                                ClientId = result.Item.ServerHandle,
                                ItemName = result.Item.ItemId,
                                MeterId = objSubscription.Items.First(i => i.ItemName == result.Item.ItemId).MeterId
                            };
                            // The original definition, whose ClientId is still 0, is replaced by
                            // the new item. Definitions that failed stay in Items with ClientId 0.
                            var origItem = objSubscription.Items.First(i => i.ClientId == 0 && i.ItemName == objItem.ItemName);
                            objSubscription.Items.Remove(origItem);
                            AddItemToInternalCollections(objItem, objSubscription);
                        }
                    }
                    // A subscription with no items keeps its group, so UpdateSubscription can add to it.
                    if (results.Any() && results.All(r => r.Error.Failed)) objSrv.RemoveGroup(group);  //failed to add all; remove
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }
            }
        }

        /// <summary>
        /// Values updated from server
        /// </summary>
        private void objSrv_ValuesChanged(object sender, OpcDaItemValuesChangedEventArgs e)
        {
            // Readings are raised while _objLock is held, on the thread that delivers the
            // callback. A handle missing from _dctItems throws inside the per-value try, so only
            // that value is skipped.
            lock (_objLock)
            {
                if (e.Values == null || e.Values.Length == 0) return;
                var vals = e.Values.Select(c =>
                        new OPCItemVal
                        {
                            ClientHandle = c.Item.ServerHandle,
                            Value = (c.Value ?? string.Empty).ToString(),
                            Timestamp = c.Timestamp.DateTime,
                            OPCTagName = c.Item.ItemId
                        }).ToArray(); //vals cache

                if (vals == null || vals.Length == 0) return;
                foreach (var v in vals)
                {
                    try
                    {
                        int meter = 0;
                        lock (_objValuesLock) { meter = _dctItems[v.ClientHandle].MeterId; }
                        double meterValue = 0.0;
                        // Booleans are checked before numbers. A value neither helper accepts is
                        // logged and produces no reading.
                        if (EventLogHelper.IsBoolean(v.Value)) meterValue = EventLogHelper.ParseBoolean(v.Value) ? 1 : 0;
                        else if (EventLogHelper.IsDouble(v.Value)) meterValue = EventLogHelper.ParseDouble(v.Value);
                        else
                        {
                            Logger.Error($"Unable to parse the meter value '{v.Value}' for Meter Id: {meter}");
                            continue;
                        }
                        Reading?.Invoke(this, new MeterReadingEventArgs(meter, meterValue, v.Timestamp));
                        Logger.Info($"Meter Reading: {meterValue} | {v.OPCTagName} | {meter}");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Remove the given subscription, also remove items linked to the subscription. 
        /// </summary>
        /// <param name="objSubs"></param>
        /// <returns></returns>
        public bool RemoveSubscription(OPCSubscription objSubs)
        {
            // The server is fetched before the lock is taken, and this may connect it if it is not
            // cached. Cached items and the subscription entry are removed before the group is
            // looked up. So if no group matches, First throws and the method returns false with
            // those entries already gone.
            var objSrv = GetServerObject(objSubs.ServerUrl);
            if (objSrv == null) return false;
            lock (_objLock)
            {
                try
                {
                    foreach (var i in objSubs.Items) _dctItems.Remove(i.ClientId);
                    _dctSubscriptions.Remove(objSubs.Name);
                    OpcDaGroup group = objSrv.Groups.First(g => string.Equals(g.Name, objSubs.Name, StringComparison.OrdinalIgnoreCase));
                    group.ItemsChanged -= null;
                    group.ValuesChanged -= objSrv_ValuesChanged;
                    objSrv.RemoveGroup(group);
                    // True is returned only after the server group itself has been removed.
                    return true;
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }
                return false;
            }
        }

        /// <summary>
        /// Remove item from subscription given that the subscription exists on the server. 
        /// </summary>
        /// <param name="objSubscription"></param>
        /// <param name="objItem"></param>
        public void RemoveItemFromSubscription(OPCSubscription objSubscription, OPCItem objItem) //multi-thread
        {
            // The cached item is found by MeterId, not by item name, taking the first such entry
            // in _dctItems. If none matches, First throws and the error is only logged.
            lock (_objLock)
            {
                try
                {
                    if (objSubscription == null) return;
                    if (objSubscription.ServerUrl.StartsWith("opc.tcp://", StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Info("OPC UA Subscription, skipping.");
                        return;
                    }
                    var objSrv = GetServerObject(objSubscription.ServerUrl);
                    if (objSrv == null) throw new Exception("Failed to get OPC Server object.");

                    var group = objSrv.Groups.FirstOrDefault(g => g.Name == objSubscription.Name);
                    // Without a group the method returns quietly and leaves the cached records
                    // unchanged.
                    if (group == null) return;

                    var cachedItemToRemove = _dctItems.First(k => k.Value.MeterId == objItem.MeterId).Value;
                    // Group items are matched by server handle, which is the cached item's
                    // ClientId.
                    var itemsToRemove = group.Items.Where(i => i.ServerHandle == cachedItemToRemove.ClientId).ToList();

                    group.RemoveItems(itemsToRemove);
                    Logger.Info("Removed item " + objItem.ItemName + " from subscription on " + objSubscription.ServerUrl);
                    RemoveItemFromInternalCollections(cachedItemToRemove, objSubscription);

                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }
            }
        }

        /// <summary>
        /// Check if subscription exists
        /// </summary>
        /// <param name="strSubName"></param>
        /// <returns></returns>
        public bool CheckIfSubscriptionExists(string strSubName)
        {
            lock (_objLock)
            {
                // The match is case-sensitive, as in FindSubscriptionByName.
                return _dctSubscriptions.TryGetValue(strSubName, out _);
            }
        }

        /// <summary>
        /// Every state change is logged at error level, but only a disconnection unhooks the
        /// handlers, disposes the server and removes it from the cache. Records in
        /// _dctSubscriptions and _dctItems are kept. A later GetServerObject for the URL creates a
        /// fresh server that has none of the old groups.
        /// </summary>
        private void objSrv_ServerStateChanged(object sender, OpcDaServerConnectionStateChangedEventArgs args)
        {
            var svr = sender as OpcDaServer;
            Logger.Error($"{_custName}: {svr?.Uri} - Server State Changed to {args.IsConnected}");
            if (!args.IsConnected && svr != null)
            {
                svr.ConnectionStateChanged -= objSrv_ServerStateChanged;
                foreach (var grp in svr.Groups) { grp.ValuesChanged -= objSrv_ValuesChanged; grp.ItemsChanged -= null; }
                svr.Dispose();
                // The entry is found by the server itself, since the URL it is cached under may
                // differ from its Uri (another host name, or a server opened by CLSID).
                foreach (var entry in _dctOPCServers.Where(e => e.Value == svr)) _dctOPCServers.TryRemove(entry.Key, out _);
            }
        }

        #endregion METHODS 

        #region IDISPOSE 

        /// <summary>
        /// Clears all Reading subscribers, then disconnects and disposes each cached server after
        /// detaching its handlers. The dictionaries themselves are not cleared.
        /// </summary>
        public void Dispose()
        {
            Reading = null;
            foreach (var server in _dctOPCServers?.Values)
            {
                server.ConnectionStateChanged -= objSrv_ServerStateChanged;
                foreach (var grp in server.Groups) { grp.ValuesChanged -= objSrv_ValuesChanged; grp.ItemsChanged -= null; }
                server.Disconnect();
                server.Dispose();
            }
        }

        #endregion IDISPOSE 

        #region PRIVATE HELPER METHODS

        /// <summary>
        /// Adds added item to internal cache.
        /// </summary>
        private void AddItemToInternalCollections(OPCItem objItem, OPCSubscription objSubscription)
        {
            // Callers hold _objLock. An item is added to a list and to _dctItems only if its
            // ClientId is not already there, so the first item with a given handle wins. When the
            // subscription is new, the caller's object itself is stored, so later changes to it
            // show in the cache.
            if (_dctSubscriptions.TryGetValue(objSubscription.Name, out var objSub))
            {
                if (!objSub.Items.Any(i => i.ClientId == objItem.ClientId)) objSub.Items.Add(objItem);
            }
            else
            {
                if (!objSubscription.Items.Any(i => i.ClientId == objItem.ClientId)) objSubscription.Items.Add(objItem);
                _dctSubscriptions.Add(objSubscription.Name, objSubscription);
            }
            if (!_dctItems.ContainsKey(objItem.ClientId)) _dctItems.Add(objItem.ClientId, objItem); //internal cache tracks all the tags subscribed
        }

        /// <summary>
        /// Removes item from internal cached items and item added to subscription item. 
        /// </summary>
        private void RemoveItemFromInternalCollections(OPCItem objItem, OPCSubscription objSubscription)
        {
            if (_dctSubscriptions.TryGetValue(objSubscription.Name, out var objSub))
            {
                var objRemoveItem = objSub.Items.FirstOrDefault(i => i.ClientId == objItem.ClientId);
                if (objRemoveItem != null) objSub.Items.Remove(objRemoveItem);
                // Removing the last item also drops the subscription entry, even though the server
                // group remains. A later FindSubscriptionByName then returns null.
                if (objSub.Items.Count == 0) _dctSubscriptions.Remove(objSubscription.Name);
            }
            if (_dctItems.TryGetValue(objItem.ClientId, out var val)) _dctItems.Remove(val.ClientId);
        }

        public static string GetServerUri(OpcServerDescription server, string hostname, bool replaceLocalhost)
        {
            var serverUri = server.Uri;
            if (replaceLocalhost && serverUri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            {
                var builder = new UriBuilder(serverUri) { Host = hostname };
                serverUri = builder.Uri;
            }
            return serverUri.ToString();
        }

        #endregion PRIVATE HELPER METHODS
    }
}
