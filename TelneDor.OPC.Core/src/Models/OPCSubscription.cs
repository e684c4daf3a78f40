using System.Collections.Generic;

namespace TelneDor.OPC.Core.Models
{
    public class OPCSubscription
    {
        public string Name { get; set; }
        public string ServerUrl { get; set; }
        public List<OPCItem> Items { get; set; }
        /// <summary>
        /// Milliseconds.
        /// </summary>
        public int UpdateRate { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// The id the UA server gave the subscription.
        /// </summary>
        public int ServerSubscriptionId { get; set; }
    }
}
