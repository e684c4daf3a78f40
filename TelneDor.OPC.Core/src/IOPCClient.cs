/*
 * Declares what a customer's OPC client offers: browsing servers and their items, managing
 * subscriptions known by Name, and raising Reading for meter readings.
 */
using System;
using System.Collections.Generic;
using TelneDor.OPC.Core.Models;

namespace TelneDor.OPC.Core
{
    /// <summary>
    /// An OPC client of one customer. Subscriptions are known by their Name (see GetSubscriptionName).
    /// </summary>
    public interface IOPCClient : IDisposable
    {
        event EventHandler<MeterReadingEventArgs> Reading;

        void AddSubscription(OPCSubscription objSubscription);
        bool CheckIfSubscriptionExists(string strSubName);
        OPCSubscription FindSubscriptionByName(string strName);
        List<OPCItem> GetOPCItems(string nodeId, string strUrl);
        List<OPCServers> GetOPCServers(string nodeName);
        bool RemoveSubscription(OPCSubscription objSubs);
        void RemoveItemFromSubscription(OPCSubscription objSubs, OPCItem objItem);
        void UpdateSubscription(OPCSubscription objSubscription, OPCItem objItem);
    }
}
