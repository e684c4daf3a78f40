/*
 * An exception type that carries only a message to the base Exception.
 */
using System;

namespace TelneDor.OPC.DA.Exceptions
{
    public class UseUAClientException : Exception
    {
        public UseUAClientException(string message) : base(message)
        {
        }
    }
}
