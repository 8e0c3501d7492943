/*
 * Exception type for controller failures, optionally carrying the resolved text of a device error
 * code.
 */
using Support.TeMotion.ErrorHandling;
using System;
using System.Runtime.Serialization;

namespace Support.TeMotion
{
    [Serializable()]
    public class TeMotionException : Exception
    {
        public TeMotionException() : base() { }
        public TeMotionException(string message) : base(message) { }
        /// <summary>
        /// The resolved error text follows the message on its own line.
        /// </summary>
        public TeMotionException(string message, byte errorCode) : base(message + "\n" + ErrorCodes.ResolveToErrorText(errorCode)) { }
        public TeMotionException(string message, Exception innerException) : base(message, innerException) { }
        /// <summary>
        /// Lets the exception be rebuilt during deserialization.
        /// </summary>
        protected TeMotionException(SerializationInfo info, StreamingContext ctxt) : base(info, ctxt) { }
    }
}
