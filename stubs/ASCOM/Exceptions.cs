/*
 * Stand-in for the ASCOM platform's driver exceptions. Every one derives from DriverException, so
 * a client can catch them all in one place, and each message says what happened.
 */
using System;

namespace ASCOM
{
    public class DriverException : Exception
    {
        public DriverException(string message) : base(message)
        {
        }

        public DriverException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class NotConnectedException : DriverException
    {
        public NotConnectedException(string message) : base(message)
        {
        }
    }

    public class InvalidValueException : DriverException
    {
        public InvalidValueException(string propertyOrMethod, string value, string range)
            : base(propertyOrMethod + " set - '" + value + "' is an invalid value. The valid range is: " + range + ".")
        {
        }
    }

    public class PropertyNotImplementedException : DriverException
    {
        public PropertyNotImplementedException(string property, bool accessorSet)
            : base("Property " + property + (accessorSet ? " write" : " read") + " is not implemented in this driver.")
        {
        }
    }

    public class MethodNotImplementedException : DriverException
    {
        public MethodNotImplementedException(string method)
            : base("Method " + method + " is not implemented in this driver.")
        {
        }
    }

    public class ActionNotImplementedException : DriverException
    {
        public ActionNotImplementedException(string action)
            : base("Action " + action + " is not implemented in this driver.")
        {
        }
    }
}

namespace ASCOM.Exceptions
{
    /// <summary>
    /// Keeps the ASCOM.Exceptions namespace present, as the platform has it, for drivers that
    /// import it; the exceptions themselves live in the ASCOM namespace.
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}
