/*
 * One property of an item: its id, data type, description, text value, item name and path, and an
 * ItemResult.
 */
namespace TelneDor.OPC.Core.Models
{
    public class Property
    {
        public string DataType { get; set; }
        public string Description { get; set; }
        public string ItemName { get; set; }
        public string ItemPath { get; set; }
        public int PropertyId { get; set; }
        public string Value { get; set; }
        public ItemResult ResultID { get; set; }
    }
}
