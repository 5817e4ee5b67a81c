/*
 * Defines a message-only exception type for data acquisition failures.
 */
using System;

namespace EvmeVia.Abstractions
{
    public class DaqException : Exception
    {
        public DaqException(string message) : base(message) { }
    }
}
