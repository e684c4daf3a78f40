using System.Collections.Generic;

namespace TelneDor.OPC.Core.Models
{
    public class OPCItem
    {
        public string ItemName { get; set; }
        public string ItemPath { get; set; }
        public string Name { get; set; }
        public int MeterId { get; set; }
        /// <summary>
        /// The DA server handle; 0 until the item is subscribed.
        /// </summary>
        public int ClientId { get; set; }
        public bool HasChildren { get; set; }
        public bool IsItem { get; set; }
        public List<Property> Properties { get; set; }
    }
}
