using System;
using System.Collections.Generic;
using TelneDor.OPC.Core;
using TelneDor.OPC.Core.Models;
using TelneDor.OPC.DA;
using TelneDor.OPC.UA;

namespace TelneDor.OPC.Client
{
    public class UADAClient : IOPCClient
    {
        private readonly UAClient _uaClient;
        private readonly DAClient _daClient;

        public UADAClient(UAClient uaClient, DAClient daClient)
        {
            _uaClient = uaClient;
            _daClient = daClient;
        }

        /// <summary>
        /// Custom add and remove forward each handler to both inner events; no backing field is
        /// kept here.
        /// </summary>
        public event EventHandler<MeterReadingEventArgs> Reading
        {
            add
            {
                _uaClient.Reading += value;
                _daClient.Reading += value;
            }
            remove
            {
                _uaClient.Reading -= value;
                _daClient.Reading -= value;
            }
        }

        public void AddSubscription(OPCSubscription objSubscription)
        {
            if(IsUA(objSubscription.ServerUrl))
            {
                _uaClient.AddSubscription(objSubscription);
            }
            else
            {
                _daClient.AddSubscription(objSubscription);
            }
        }

        public bool CheckIfSubscriptionExists(string strSubName)
        {
            // Short-circuits, so DA is asked only when UA reports no subscription of that name.
            return _uaClient.CheckIfSubscriptionExists(strSubName) || _daClient.CheckIfSubscriptionExists(strSubName);
        }

        public OPCSubscription FindSubscriptionByName(string strName)
        {
            var sub = _uaClient.FindSubscriptionByName(strName);

            if(sub == null)
            {
                sub = _daClient.FindSubscriptionByName(strName);
            }

            return sub;
        }

        public List<OPCItem> GetOPCItems(string nodeId, string strUrl)
        {
            if (IsUA(strUrl))
            {
                return _uaClient.GetOPCItems(nodeId, strUrl);
            }

            return _daClient.GetOPCItems(nodeId, strUrl);
        }

        public List<OPCServers> GetOPCServers(string nodeName)
        {
            if (IsUA(nodeName))
            {
                return _uaClient.GetOPCServers(nodeName);
            }

            return _daClient.GetOPCServers(nodeName);
        }

        public bool RemoveSubscription(OPCSubscription objSubs)
        {
            if (IsUA(objSubs.ServerUrl))
            {
                return _uaClient.RemoveSubscription(objSubs);
            }

            return _daClient.RemoveSubscription(objSubs);
        }

        public void RemoveItemFromSubscription(OPCSubscription objSubs, OPCItem objItem)
        {
            if (IsUA(objSubs.ServerUrl))
            {
                _uaClient.RemoveItemFromSubscription(objSubs, objItem);
            }
            else
            {
                _daClient.RemoveItemFromSubscription(objSubs, objItem);
            }
        }

        public void UpdateSubscription(OPCSubscription objSubscription, OPCItem objItem)
        {
            if (IsUA(objSubscription.ServerUrl))
            {
                _uaClient.UpdateSubscription(objSubscription, objItem);
            }
            else
            {
                _daClient.UpdateSubscription(objSubscription, objItem);
            }
        }

        public void Dispose()
        {
            _uaClient?.Dispose();
            _daClient?.Dispose();
        }

        private bool IsUA(string strUrl)
        {
            return strUrl?.StartsWith("opc.tcp://", StringComparison.OrdinalIgnoreCase) ?? false; 
        }
    }
}
