/*
 * Declares message-only exceptions for analytics failures that are raised when a string, enum or
 * consent link is rejected.
 */
using System;

namespace IXVEVO.Analytics.Exceptions
{
    // Each is mapped to its own AnalyticsResult by ExceptionToErrorCode.
    internal class StringTypeNotSpecifiedException : Exception
    {
        /// <summary>
        /// Each type adds nothing beyond its message, so callers tell them apart only by type.
        /// </summary>
        public StringTypeNotSpecifiedException(string message) : base(message) { }
    }

    internal class StringTypeInvalidException : Exception
    {
        public StringTypeInvalidException(string message) : base(message) { }
    }

    internal class StringTooLongException : Exception
    {
        public StringTooLongException(string message) : base(message) { }
    }

    /// <summary>
    /// Unlike the string checks, this one has its own EnumTooLong result code.
    /// </summary>
    internal class EnumTooLongException : Exception
    {
        public EnumTooLongException(string message) : base(message) { }
    }

    internal class ConsentLinkException : Exception
    {
        public ConsentLinkException(string message) : base(message) { }
    }

    /// <summary>
    /// This type is separate from System.Security.SecurityException, so a catch for the framework
    /// type will not catch it.
    /// </summary>
    internal class SecurityException : Exception
    {
        public SecurityException(string message) : base(message) { }
    }
}
