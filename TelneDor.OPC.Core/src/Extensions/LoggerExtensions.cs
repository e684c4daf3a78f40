using NLog;

namespace TelneDor.OPC.Core.Extensions
{
    public static class LoggerExtensions
    {
        /// <summary>
        /// Every entry of this logger carries the customer name as the property CustomerName,
        /// shown by ${event-properties:CustomerName} in a layout.
        /// </summary>
        public static void SetCustomerName(this Logger logger, string customerName)
        {
            logger.SetProperty("CustomerName", customerName);
        }
    }
}
