/*
 * Plain Exception subclass with the three usual constructors; it adds no members of its own, only
 * a distinct type.
 */
using System;

namespace TorveRia.Common
{
    public class SilentException : Exception
    {
        public SilentException()
        {
        }

        public SilentException(string message) : base(message)
        {
        }
              
        public SilentException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
