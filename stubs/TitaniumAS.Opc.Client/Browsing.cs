// Stand-in for the OPC DA client library and its servers; see Common.cs.
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using TitaniumAS.Opc.Client.Common;
using TitaniumAS.Opc.Client.Da;

namespace TitaniumAS.Opc.Client.Da.Browsing
{
    public class OpcDaBrowserAuto
    {
        private readonly OpcDaServer _server;

        public OpcDaBrowserAuto(OpcDaServer server)
        {
            _server = server;
        }

        /// <summary>
        /// The children of a branch (null: the top), an item with its value as property 2.
        /// </summary>
        public OpcDaBrowseElement[] GetElements(string itemId, object filter = null, object propertiesQuery = null)
        {
            // The filter argument is ignored in this stub, so every child of the branch comes
            // back; the library's browser returns only the elements that the filter lets through.
            var server = _server.Find() ?? throw new InvalidOperationException("The server is gone");
            var children = itemId == null ? server["items"] : DaPlant.FindItem(server["items"], itemId)?["children"];
            return (children ?? new JArray()).Cast<JObject>().Select(c => new OpcDaBrowseElement
            {
                Name = (string)c["name"],
                ItemId = (string)c["itemId"],
                IsItem = c["value"] != null,
                HasChildren = c["children"] is JArray a && a.Count > 0,
                ItemProperties = new OpcDaItemProperties
                {
                    Properties = c["value"] is JValue v
                        ? new[] { new OpcDaItemProperty { PropertyId = 2, Description = "Item Value", ItemId = (string)c["itemId"], DataType = v.Value.GetType(), Value = v.Value } }
                        : new OpcDaItemProperty[0]
                }
            }).ToArray();
        }
    }

    public class OpcDaBrowseElement
    {
        public string Name { get; set; }
        public string ItemId { get; set; }
        public bool IsItem { get; set; }
        public bool HasChildren { get; set; }
        public OpcDaItemProperties ItemProperties { get; set; }
    }

    public class OpcDaItemProperties
    {
        public OpcDaItemProperty[] Properties { get; set; }
    }

    public class OpcDaItemProperty
    {
        public int PropertyId { get; set; }
        public string ItemId { get; set; }
        public Type DataType { get; set; }
        public string Description { get; set; }
        public object Value { get; set; }
    }
}
