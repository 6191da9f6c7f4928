/*
 * Builds HsaClientException objects for client calls, logs them to an event source, and turns
 * status codes into text. The text comes through an RpcErrorHelper made from the dictionary passed
 * in, which supplies the service-origin messages. GenerateException builds the exception through
 * GenerateExceptionStatic and then logs the caller's message at the given level; the static form
 * only builds it.
 */
using System;
using System.Collections.Generic;

using Ixvevo.Bridge.Logging;
using Ixvevo.Bridge.Client;
using Ixvevo.Bridge.Client.Error;
using Ixvevo.Bridge.Client.Exceptions;

namespace Ixvevo.Bridge.Client.Utils
{
    internal class UtilHelper
    {
        RpcErrorHelper errorHelper;
        IHsaEventSource eventSource;

        public UtilHelper(IHsaEventSource inEventSource, Dictionary<int, string> errorMessages)
        {
            // These throws run before eventSource is set, so the logging inside GenerateException
            // finds it null and writes nothing.
            if (inEventSource == null)
            {
                ArgumentNullException argumentNullException = new ArgumentNullException("inEventSource");
                throw this.GenerateException("UtilHelper", argumentNullException.Message, argumentNullException, 0, System.Diagnostics.Tracing.EventLevel.Warning);
            }

            if (errorMessages == null)
            {
                ArgumentNullException argumentNullException = new ArgumentNullException("errorMessages");
                throw this.GenerateException("UtilHelper", argumentNullException.Message, argumentNullException, 0, System.Diagnostics.Tracing.EventLevel.Warning);
            }

            eventSource = inEventSource;
            // errorMessages only serves service-origin codes; client and service host codes use
            // their own tables.
            errorHelper = new RpcErrorHelper(errorMessages);
        }

        public string GetErrorText(int status, params Object[] variables)
        {
            string errorText = errorHelper.GetMessageForStatus(status);
            // Format arguments are applied only when they are given. For example, the text "failed
            // for {0}" with "disk" becomes "failed for disk"; without arguments, braces stay as
            // they are.
            if (variables.Length > 0)
            {
                errorText = string.Format(errorText, variables);
            }

            return errorText;
        }

        public HsaClientException GenerateException(string callerName, string message = "", Exception e = null, int hResult = 0, System.Diagnostics.Tracing.EventLevel eventLevel= System.Diagnostics.Tracing.EventLevel.Warning)
        {
            HsaClientException hsaException = GenerateExceptionStatic(callerName, message, e, hResult, eventLevel);
            // Logs the message as it was passed, which may be empty even when the exception
            // carries the default connection text.
            LogMessage(nameof(UtilHelper), callerName, message, eventLevel);

            return hsaException;
        }

        public static HsaClientException GenerateExceptionStatic(string callerName, string message = "", Exception e = null, int hResult = 0, System.Diagnostics.Tracing.EventLevel eventLevel = System.Diagnostics.Tracing.EventLevel.Warning)
        {
            HsaClientException hsaException;

            // Branch order: a nonzero code wins, with the default connection text when no message
            // is given. With code zero, an inner exception is attached if present; otherwise only
            // the message is used. The exception argument is not used whenever the code is
            // nonzero.
            if (hResult != ClientErrors.HpHsaSuccess && string.IsNullOrEmpty(message))
            {
                hsaException = new HsaClientException(hResult, HsaClientException.ClientConnectionErrorMessage);
            }
            else if (hResult != ClientErrors.HpHsaSuccess)
            {
                hsaException = new HsaClientException(hResult, message);
            }
            else if (e != null)
            {
                hsaException = new HsaClientException(message, e);
            }
            else
            {
                hsaException = new HsaClientException(message);
            }

            if (string.IsNullOrEmpty(message))
            {
             message = hsaException.Message;
            }

            return hsaException;
        }

        public void LogMessage(string className, string callerName, string message, System.Diagnostics.Tracing.EventLevel eventLevel= System.Diagnostics.Tracing.EventLevel.Warning)
        {
            // Example: ("UtilHelper", "Run", "failed") logs "UtilHelper.Run - failed".
            message = className + "." + callerName + " - " + message;

            // Levels other than Warning, Informational and Error, such as Verbose or Critical, are
            // not logged.
            switch (eventLevel)
            {
                case System.Diagnostics.Tracing.EventLevel.Warning:
                    if (eventSource != null)
                    {
                        eventSource.Warn(message);
                    }
                    break;
                case System.Diagnostics.Tracing.EventLevel.Informational:
                    if (eventSource != null)
                    {
                        eventSource.Info(message);
                    }
                    break;
                case System.Diagnostics.Tracing.EventLevel.Error:
                    if (eventSource != null)
                    {
                        eventSource.Error(message);
                    }
                    break;
            }
        }
    }
}
