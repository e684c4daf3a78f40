/*
 * Creates the OPC client that matches a protocol choice, holding one customer's connection
 * settings and handing each client only the ones it takes. The UA client receives the credentials,
 * certificate options and timeout. The DA client receives the customer name and the localhost
 * flag. The combined choice builds one of each and wraps them in a UADAClient.
 */
using System;
using System.Collections;
using TelneDor.OPC.Core;
using TelneDor.OPC.DA;
using TelneDor.OPC.UA;

namespace TelneDor.OPC.Client
{
    public class OPCClientFactory : IOPCClientFactory
    {
        private readonly string customerName;
        /// <summary>
        /// Passed unchanged to the UA client; its element type is not checked here.
        /// </summary>
        private readonly IEnumerable uaCredentials;
        private readonly bool replaceLocalhost;
        private readonly bool uaAcceptUntrustedServerCert;
        private readonly ushort uaMinKeyLength;
        private readonly int opcServerTimeoutMs;
        private readonly ICertificateHandler certificateHandler;

        public OPCClientFactory(
            string customerName,
            IEnumerable uaCredentials,
            bool replaceLocalhost,
            bool uaAcceptUntrustedServerCert,
            ushort uaMinKeyLength,
            int opcServerTimeoutMs,
            ICertificateHandler certificateHandler
            )
        {
            this.customerName = customerName;
            this.uaCredentials = uaCredentials;
            this.replaceLocalhost = replaceLocalhost;
            this.uaAcceptUntrustedServerCert = uaAcceptUntrustedServerCert;
            this.uaMinKeyLength = uaMinKeyLength;
            this.opcServerTimeoutMs = opcServerTimeoutMs;
            this.certificateHandler = certificateHandler;
        }

        /// <summary>
        /// Each call builds new client instances and nothing is cached, so two calls give
        /// independent clients. A value outside the enum, such as (OpcProtocol)3, throws
        /// ArgumentException.
        /// </summary>
        public IOPCClient GetClient(OpcProtocol protocol)
        {
            switch(protocol)
            {
                case OpcProtocol.UA:
                    return NewUAClient();
                case OpcProtocol.DA:
                    return NewDAClient();
                case OpcProtocol.UADA:
                    return new UADAClient(NewUAClient(), NewDAClient());
                default:
                    throw new ArgumentException($"Unsupported OPC Protocol: {protocol}", nameof(protocol));
            }
        }

        private UAClient NewUAClient()
        {
            return new UAClient(
                customerName, uaCredentials, uaAcceptUntrustedServerCert, uaMinKeyLength, opcServerTimeoutMs, certificateHandler
                );
        }

        private DAClient NewDAClient()
        {
            return new DAClient(customerName, replaceLocalhost);
        }
    }
}
