/*
 * Keeps one customer's OPC subscriptions in step with the PLC API service and sends meter readings
 * back to it. The constructor builds an OPC client through OPCClientFactory for the chosen
 * protocol and routes its Reading event to OnReading, which posts each value to the service.
 * InitSubscription loads the full item list, creates or extends subscriptions, and only then
 * starts the timer. Each tick runs GetMeterUpdates, which fetches the partial list and adds or
 * removes items by their Oper value. Every service call uses a fresh client from GetApiClient that
 * is disposed or aborted afterwards, and GetAuthCookie is a separate form post to the
 * authentication URL.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TelneDor.OPC.Core;
using TelneDor.OPC.Core.Extensions;
using TelneDor.OPC.Core.Models;
using TelneDor.OPC.UA;
using PLCSignalRService.APIPlcService;
using NLog;
using System.Timers;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using System.Text;
using System.Web.Security;
using System.ServiceModel;

namespace TelneDor.OPC.Client
{
    public class PLCClient : IDisposable
    {

        private readonly Logger Logger;
        private readonly IOPCClient _objPLC;
        private readonly Timer _objTimer;
        private readonly string _strCust;
        /// <summary>
        /// Used only for the form post in AuthenticateUser and in InitSubscription's error log.
        /// </summary>
        private readonly string _authUrl;
        private readonly string _username;
        private readonly string _password;

        public PLCClient(
            ICustomer customer, 
            IEnumerable uaCredentials,
            string authUrl,
            OpcProtocol opcProtocol,
            bool replaceLocalhost,
            bool uaAcceptUntrustedServerCert,
            ushort uaMinKeyLength,
            int opcServerTimeoutMs,
            ICertificateHandler certificateHandler
            )
        {
            // The logger name carries the customer name, so each customer logs separately;
            // customer "Plant1" logs under "Plant1_PLCClient".
            Logger = LogManager.GetLogger(customer.Name + "_PLCClient");
            Logger.SetCustomerName(customer.Name);
            Logger.Info($"Building client for customer with OPC protocol '{opcProtocol}'");
            IOPCClientFactory opcClientFactory = new OPCClientFactory(
                customer.Name, uaCredentials, replaceLocalhost, uaAcceptUntrustedServerCert, uaMinKeyLength, opcServerTimeoutMs, certificateHandler
                );
            _objPLC = opcClientFactory.GetClient(opcProtocol);
            // The handler is attached here, before InitSubscription adds any subscription, so
            // readings from the first subscriptions already reach OnReading.
            _objPLC.Reading += OnReading;
            _strCust = customer.Name;
            _authUrl = authUrl;
            _username = customer.Username;
            _password = customer.Password;

            // Two minutes. System.Timers.Timer repeats by default, so the timer fires every two
            // minutes once enabled.
            _objTimer = new Timer(2 * 60 * 1000);
            // Kept off until the end of a successful InitSubscription, so periodic updates never
            // run before the first full load.
            _objTimer.Enabled = false;
            _objTimer.Elapsed += OnTimerElapsed;
        }

        /// <summary>
        /// As an async void handler nothing awaits it, so exceptions must be caught here;
        /// GetMeterUpdates already catches its own, making this a second guard. System.Timers.Timer
        /// raises the next tick on schedule even if the previous pass is still running.
        /// </summary>
        private async void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            Logger.Info($"Update Start: {DateTime.UtcNow}");
            try
            {
                await GetMeterUpdates();
                Logger.Info($"Update Finished: {DateTime.UtcNow}");
            }
            catch (Exception ex)
            { 
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Sends one reading to the service's MeterReading operation on a new client per event. The
        /// returned bool is not read, so failures show up only as exceptions, which are logged with
        /// the meter id and value.
        /// </summary>
        private async void OnReading(object sender, MeterReadingEventArgs e)
        {
            using (var client = GetApiClient())
            {
                try
                {
                    await client.MeterReadingAsync(e.MeterId, e.MeterValue);
                }
                catch (WebException webException)
                {
                    Logger.Error($"Error taking meter reading for Meter '{e.MeterId}', value '{e.MeterValue}'. {webException.Message} + {webException.Status}");
                    // A failed call can leave the client faulted, and disposing a faulted client throws.
                    client.Abort();
                }
                catch (Exception ex)
                {
                    Logger.Error($"Error taking meter reading for Meter '{e.MeterId}', value '{e.MeterValue}'. {ex.Message}");
                    client.Abort();
                }
            }

        }

        /// <summary>
        /// Returns null rather than throwing when authentication fails.
        /// </summary>
        public async Task<Cookie> GetAuthCookie()
        {
            return await AuthenticateUser();
        }

        /// <summary>
        /// Passes straight through; with the UADA protocol the node name decides whether the UA or
        /// DA client answers.
        /// </summary>
        public List<OPCServers> GetOPCServers(string nodeName)
        {
            return _objPLC.GetOPCServers(nodeName);
        }

        public List<OPCItem> GetOPCItems(string branchName, string strUrl)
        {
            return _objPLC.GetOPCItems(branchName, strUrl);
        }

        /// <summary>
        /// Builds a client from the default endpoint configuration, sets the customer's user name
        /// and password as WCF user-name credentials, and adds the customer name to the address.
        /// The caller owns the result and must dispose or abort it.
        /// </summary>
        private APIPlcServiceClient GetApiClient()
        {
            APIPlcServiceClient objClient = new APIPlcServiceClient
            {
                ClientCredentials =
                {
                    UserName =
                    {
                        UserName =
                        _username, Password = _password
                    }
                }
            };
            var url = objClient.Endpoint.Address.Uri.ToString();
            objClient.Endpoint.Address = new EndpointAddress($"{url}?CustomerName={WebUtility.UrlEncode(_strCust)}");
            return objClient;
        }

        /// <summary>
        /// Full load, requesting items with false. If that request throws, the error is logged, the
        /// client aborted and the method returns before the timer is enabled, so no periodic
        /// updates run until a later call succeeds.
        /// </summary>
        public async Task InitSubscription()
        {
            using (var client = GetApiClient())
            {
                S_OPCItem[] objPlcItems = null;
                try
                {
                    objPlcItems = await client.GetSubscriptionItemsAsync(false);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"AuthUrl: {_authUrl}");
                    client.Abort();
                    return;
                }
                // A null or empty list is not an error: nothing is subscribed, but the timer is
                // still started.
                if (objPlcItems != null && objPlcItems.Length > 0)
                {
                    foreach (var item in objPlcItems)
                    {
                        // Each item has its own try, so an exception on one item is logged and the
                        // remaining items are still processed.
                        try
                        {
                            // The name comes from server URL and rate, so items that yield the
                            // same name share one subscription: the first creates it and later
                            // ones are added through UpdateSubscription.
                            var strSubName = item.OPCServerUrl.GetSubscriptionName(item.Rate);
                            if (!_objPLC.CheckIfSubscriptionExists(strSubName))
                            {
                                var objSubscription = new OPCSubscription
                                {
                                    Name = strSubName,
                                    ServerUrl = item.OPCServerUrl,
                                    Items = new List<OPCItem>
                                            {
                                                new OPCItem
                                                {
                                                    // ItemName and ItemPath both take the PLC tag.
                                                    ItemName =  item.PLCTag,
                                                    ItemPath = item.PLCTag,
                                                    MeterId = item.MeterId
                                                }
                                            },
                                    UpdateRate = item.Rate,
                                    IsActive = true
                                };
                                _objPLC.AddSubscription(objSubscription);
                            }
                            else
                            {
                                var osSubscription = _objPLC.FindSubscriptionByName(strSubName);
                                _objPLC.UpdateSubscription(osSubscription, new OPCItem
                                {
                                    ItemName = item.PLCTag,
                                    ItemPath = item.PLCTag,
                                    MeterId = item.MeterId
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, $"Error subscribing to {item.PLCTag} on {item.OPCServerUrl} for MeterId {item.MeterId}");
                        }
                    }
                }
            }
            // Reached after any successful fetch, even if some items failed to subscribe.
            _objTimer.Enabled = true;
        }

        /// <summary>
        /// Incremental pass run on each tick, requesting changes with true and applying each by its
        /// Oper value. Errors are logged and never reach the caller. There is no per-item catch
        /// here, so an exception on one item ends the whole pass at the outer catch.
        /// </summary>
        public async Task GetMeterUpdates()
        {
            try
            {
                using (var client = GetApiClient())
                {
                    S_OPCItem[] objPlcItems = null;
                    try
                    {
                        objPlcItems = await client.GetSubscriptionItemsAsync(true);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                        return;
                    }
                    if (objPlcItems != null)
                    {
                        foreach (var item in objPlcItems)
                        {
                            var strSubName = item.OPCServerUrl.GetSubscriptionName(item.Rate);
                            // The comparison is exact and case-sensitive; any Oper other than "I"
                            // or "D" is skipped. "I" follows the same create-or-extend steps as
                            // InitSubscription.
                            if (item.Oper == "I")
                            {
                                if (!_objPLC.CheckIfSubscriptionExists(strSubName))
                                {
                                    var objSubscription = new OPCSubscription
                                    {
                                        Name = strSubName,
                                        ServerUrl = item.OPCServerUrl,
                                        Items = new List<OPCItem>
                                            {
                                                new OPCItem
                                                {
                                                    ItemName =  item.PLCTag,
                                                    ItemPath = item.PLCTag,
                                                    MeterId = item.MeterId
                                                }
                                            },
                                        UpdateRate = item.Rate,
                                        IsActive = true
                                    };
                                    Logger.Info("Adding Subscription: " + objSubscription.Name + " " + item.PLCTag);
                                    _objPLC.AddSubscription(objSubscription);
                                }
                                else
                                {
                                    var osSubscription = _objPLC.FindSubscriptionByName(strSubName);
                                    _objPLC.UpdateSubscription(osSubscription, new OPCItem
                                    {
                                        ItemName = item.PLCTag,
                                        ItemPath = item.PLCTag,
                                        MeterId = item.MeterId
                                    });
                                    Logger.Info("Adding Item to Subscription: " + osSubscription.Name + " " + item.PLCTag);
                                }

                            }
                            else if (item.Oper == "D")
                            {
                                // A delete whose subscription name is not found is ignored.
                                if (_objPLC.CheckIfSubscriptionExists(strSubName))
                                {
                                    var osSubscription = _objPLC.FindSubscriptionByName(strSubName);
                                    // For a subscription holding tags A and B, a delete for A
                                    // removes only A. When a single item remains, the whole
                                    // subscription is removed instead of the item. A count of zero
                                    // leaves the subscription as it is.
                                    if (osSubscription.Items.Count > 1)
                                    {
                                        Logger.Info("Removing Item from Subscription: " + osSubscription.Name + " " + item.PLCTag);
                                        // The item passed for removal is a new instance built from
                                        // the tag and meter id, not one taken from the
                                        // subscription.
                                        var itemToRemove = new OPCItem
                                        {
                                            ItemName = item.PLCTag,
                                            ItemPath = item.PLCTag,
                                            MeterId = item.MeterId
                                        };
                                        _objPLC.RemoveItemFromSubscription(osSubscription, itemToRemove);
                                    }
                                    else if (osSubscription.Items.Count == 1)
                                    {
                                        Logger.Info("Removing Subscription: " + osSubscription.Name);
                                        _objPLC.RemoveSubscription(osSubscription);
                                    }
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
        
        /// <summary>
        /// Posts CustomerName and UserName as a URL-encoded form to _authUrl and returns the cookie
        /// named by FormsAuthentication.FormsCookieName. Any exception, including the WebException
        /// GetResponseAsync throws for an error status, is logged and yields null; null also
        /// results when the response has no such cookie.
        /// </summary>
        private async Task<Cookie> AuthenticateUser()
        {
            Cookie authCookie = null;
            try
            {
                var request = WebRequest.Create(_authUrl) as HttpWebRequest;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // HttpWebResponse.Cookies is filled only when the request has a CookieContainer,
                // so without this line the cookie lookup below would find nothing.
                request.CookieContainer = new CookieContainer();
                string postData = "CustomerName=" + WebUtility.UrlEncode(_strCust) + "&UserName=" + WebUtility.UrlEncode(_username);
                var byteArray = Encoding.UTF8.GetBytes(postData);
                // Set before the body is written and equal to the byte count written below.
                request.ContentLength = byteArray.Length;

                using (var streamWriter = await request.GetRequestStreamAsync())
                {
                    streamWriter.Write(byteArray, 0, byteArray.Length);
                }

                using (var response = await request.GetResponseAsync() as HttpWebResponse)
                {
                    authCookie = response.Cookies[FormsAuthentication.FormsCookieName];
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            if (authCookie != null)
            {
                Logger.Info("authenticated....");
            }
            else
            {
                Logger.Error("Authentication failed.");
            }
            return authCookie;
        }

        /// <summary>
        /// Handlers are detached before stopping and disposing, so no later tick or reading calls
        /// into this instance. The OPC client is disposed here because this class created it
        /// through the factory.
        /// </summary>
        public void Dispose()
        {
            if (_objTimer != null)
            {
                _objTimer.Elapsed -= OnTimerElapsed;
                _objTimer.Stop();
                _objTimer.Dispose();
            }
            if (_objPLC != null)
            {
                _objPLC.Reading -= OnReading;
                _objPLC.Dispose();
            }
        }
    }
}
