/*
 * Declares eight exception types that add nothing to Exception except a distinct type, and each
 * one only passes a message to the base constructor. They let callers catch one kind of failure by
 * its type instead of inspecting the message text.
 */
using System;

namespace IXVEVO.SmartHealth.CustomExceptions
{
    /// <summary>
    /// None of these types takes an inner exception, so wrapping code can pass on only the message,
    /// not the original exception.
    /// </summary>
    class SetConsentException : Exception
    {
        public SetConsentException(string message) : base(message) { }
    }

    class RequirementsNotMetException : Exception
    {
        public RequirementsNotMetException(string message) : base(message) { }
    }

    class InstallationException : Exception
    {
        public InstallationException(string message) : base(message) { }
    }

    class UninstallException : Exception
    {
        public UninstallException(string message) : base(message) { }
    }
    class SureRunPersistenceEnabledException : Exception
    {
        public SureRunPersistenceEnabledException(string message) : base(message) { }
    }
    class UUIDException : Exception
    {
        public UUIDException(string message) : base(message) { }
    }
    class ConsentException : Exception
    {
        public ConsentException(string message) : base(message) { }
    }
    class HPALibException : Exception
    {
        public HPALibException(string message) : base(message) { }
    }
}
