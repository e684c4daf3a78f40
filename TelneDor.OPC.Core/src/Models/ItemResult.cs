/*
 * An empty type; in the shown code it is used only as Property.ResultID.
 */
namespace TelneDor.OPC.Core.Models
{
    public class ItemResult
    {
    }
}
