namespace TelneDor.OPC.Core.Extensions
{
    public static class SubscriptionExtensions
    {
        /// <summary>
        /// A subscription is identified by its server URL and rate.
        /// </summary>
        public static string GetSubscriptionName(this string serverUrl, int rate)
        {
            return serverUrl + "_" + rate;
        }
    }
}
