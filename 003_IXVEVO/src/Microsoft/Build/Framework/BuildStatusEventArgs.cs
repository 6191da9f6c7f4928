/*
 * Abstract base for build status events. Its constructors only chain to
 * LazyFormattedBuildEventArgs. They use DateTime.UtcNow when no timestamp is given and a null
 * message-argument array when no arguments are given.
 */
using System;

namespace Microsoft.Build.Framework
{
  [Serializable]
  internal abstract class BuildStatusEventArgs : LazyFormattedBuildEventArgs
  {
    protected BuildStatusEventArgs() { }

    protected BuildStatusEventArgs(string message, string helpKeyword, string senderName)
        : this(message, helpKeyword, senderName, DateTime.UtcNow)
    {
    }

    protected BuildStatusEventArgs
    (
        string message,
        string helpKeyword,
        string senderName,
        DateTime eventTimestamp
    )
        : this(message, helpKeyword, senderName, eventTimestamp, null)
    {
    }

    protected BuildStatusEventArgs
    (
        string message,
        string helpKeyword,
        string senderName,
        DateTime eventTimestamp,
        params object[] messageArgs
    )
        : base(message, helpKeyword, senderName, eventTimestamp, messageArgs)
    {
    }
  }
}
