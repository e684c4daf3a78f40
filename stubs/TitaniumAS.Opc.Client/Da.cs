// Stand-in for the OPC DA client library and its servers; see Common.cs.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OpcStubs;
using TitaniumAS.Opc.Client.Common;

namespace TitaniumAS.Opc.Client.Da
{
    public class OpcDaServer : IDisposable
    {
        private readonly string _progId;
        private readonly string _clsid;
        private readonly string _host;
        private readonly List<OpcDaGroup> _groups = new List<OpcDaGroup>();
        private bool _connected;

        public OpcDaServer(Uri uri)
        {
            Uri = uri;
            _host = uri.Host;
            _progId = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
        }

        public OpcDaServer(string clsid, string host)
        {
            _clsid = clsid;
            _host = host;
        }

        public Uri Uri { get; private set; }

        public IEnumerable<OpcDaGroup> Groups
        {
            get { lock (_groups) return _groups.ToArray(); }
        }

        public event EventHandler<OpcDaServerConnectionStateChangedEventArgs> ConnectionStateChanged;

        /// <summary>
        /// Throws when the plant has no such server on that host.
        /// </summary>
        public void Connect()
        {
            var server = Find() ?? throw new InvalidOperationException($"No OPC DA server {_progId ?? _clsid} on {_host}");
            Uri = DaPlant.UriOf(server);
            _connected = true;
        }

        /// <summary>
        /// This server as the plant file has it now; null when it is gone.
        /// </summary>
        internal JObject Find()
        {
            return DaPlant.Servers().FirstOrDefault(s => DaPlant.SameHost((string)s["host"], _host) &&
                (_progId != null ? (string)s["progId"] == _progId : Guid.Parse((string)s["clsid"]) == Guid.Parse(_clsid)));
        }

        /// <summary>
        /// Called by a group that found the server gone from the plant.
        /// </summary>
        internal void Lost()
        {
            if (!_connected) return;
            Disconnect();
            ConnectionStateChanged?.Invoke(this, new OpcDaServerConnectionStateChangedEventArgs(false));
        }

        /// <summary>
        /// Throws once the server is disconnected.
        /// </summary>
        public OpcDaGroup AddGroup(string name)
        {
            if (!_connected) throw new InvalidOperationException("The server is not connected");
            var group = new OpcDaGroup(this, name);
            lock (_groups) _groups.Add(group);
            return group;
        }

        public void RemoveGroup(OpcDaGroup group)
        {
            group.Stop();
            lock (_groups) _groups.Remove(group);
        }

        public void Disconnect()
        {
            _connected = false;
            foreach (var group in Groups) group.Stop();
        }

        public void Dispose()
        {
            Disconnect();
        }
    }

    public class OpcDaServerConnectionStateChangedEventArgs : EventArgs
    {
        public OpcDaServerConnectionStateChangedEventArgs(bool isConnected)
        {
            IsConnected = isConnected;
        }

        public bool IsConnected { get; }
    }

    /// <summary>
    /// While active, the group reads the plant at its UpdateRate and raises ValuesChanged for the
    /// items whose value changed since the last read, a new item's first value included.
    /// </summary>
    public class OpcDaGroup
    {
        private static int _lastHandle;
        private readonly OpcDaServer _server;
        private readonly Dictionary<OpcDaItem, string> _items = new Dictionary<OpcDaItem, string>();
        private readonly Timer _timer;
        private TimeSpan _updateRate;

        internal OpcDaGroup(OpcDaServer server, string name)
        {
            _server = server;
            Name = name;
            _timer = new Timer(Plant.Poll(() => IsActive, server.Find, server.Lost, Update));
        }

        public string Name { get; }
        public bool IsActive { get; set; }

        public TimeSpan UpdateRate
        {
            get { return _updateRate; }
            set
            {
                _updateRate = value;
                _timer.Change(value, value);
            }
        }

        public IEnumerable<OpcDaItem> Items
        {
            get { lock (_items) return _items.Keys.ToArray(); }
        }

        public event EventHandler<OpcDaItemValuesChangedEventArgs> ValuesChanged;

        /// <summary>
        /// Never raised here.
        /// </summary>
        public event EventHandler ItemsChanged { add { } remove { } }

        /// <summary>
        /// An item that the server does not have fails with OPC_E_UNKNOWNITEMID.
        /// </summary>
        public OpcDaItemResult[] AddItems(IEnumerable<OpcDaItemDefinition> definitions)
        {
            var server = _server.Find();
            return definitions.Select(d =>
            {
                // The definition's IsActive is ignored in this stub, so every added item is polled
                // and reported; in the library an item added as inactive sends no value changes.
                var item = new OpcDaItem { ItemId = d.ItemId };
                if (server == null || DaPlant.FindItem(server["items"], d.ItemId)?["value"] == null)
                {
                    return new OpcDaItemResult { Item = item, Error = new HRESULT(unchecked((int)0xC0040007)) };
                }
                item.ServerHandle = Interlocked.Increment(ref _lastHandle);
                lock (_items) _items.Add(item, null);
                return new OpcDaItemResult { Item = item, Error = new HRESULT(0) };
            }).ToArray();
        }

        public void RemoveItems(IEnumerable<OpcDaItem> items)
        {
            lock (_items)
            {
                foreach (var item in items) _items.Remove(item);
            }
        }

        internal void Stop()
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void Update(JObject server)
        {
            var changed = new List<OpcDaItemValue>();
            lock (_items)
            {
                foreach (var item in _items.Keys.ToArray())
                {
                    var value = DaPlant.FindItem(server["items"], item.ItemId)?["value"];
                    if (value == null || value.ToString() == _items[item]) continue;
                    _items[item] = value.ToString();
                    changed.Add(new OpcDaItemValue { Item = item, Value = ((JValue)value).Value, Timestamp = DateTimeOffset.Now });
                }
            }
            if (changed.Count > 0) ValuesChanged?.Invoke(this, new OpcDaItemValuesChangedEventArgs { Values = changed.ToArray() });
        }
    }

    public class OpcDaItemDefinition
    {
        public string ItemId { get; set; }
        public bool IsActive { get; set; }
    }

    public class OpcDaItem
    {
        public string ItemId { get; set; }
        public int ServerHandle { get; set; }
    }

    public class OpcDaItemResult
    {
        public OpcDaItem Item { get; set; }
        public HRESULT Error { get; set; }
    }

    public class OpcDaItemValue
    {
        public OpcDaItem Item { get; set; }
        public object Value { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }

    public class OpcDaItemValuesChangedEventArgs : EventArgs
    {
        public OpcDaItemValue[] Values { get; set; }
    }
}
