/*
 * Exception for this program that can carry a flag marking the error as a global session error,
 * set through the message-and-flag constructor or the property afterwards.
 */
using System;

namespace EvraNix
{
    public class EvraNixException : Exception
    {
        public bool IsGlobalSessionError { get; set; }

        public EvraNixException()
        {

        }
        public EvraNixException(string message) : base(message)
        {

        }

        public EvraNixException(string message, Exception inner): base(message, inner)
        {

        }

        public EvraNixException(string message, bool isGlobalSEssionError): this(message)
        {
            IsGlobalSessionError = isGlobalSEssionError;
        }
    }
}
