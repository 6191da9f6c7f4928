/*
 * Event data for the start of a build, which can also carry the build environment as a string
 * dictionary. Every constructor except the protected empty one chains down to the four-argument
 * form, which passes "MSBuild" as the sender name to BuildStatusEventArgs. Constructors without a
 * timestamp use DateTime.UtcNow.
 */
using System;
using System.Collections.Generic;

namespace Microsoft.Build.Framework
{
  [Serializable]
  internal class BuildStartedEventArgs : BuildStatusEventArgs
  {
    /// <summary>
    /// Only set by the constructor that takes a dictionary. Any other constructor leaves
    /// BuildEnvironment null.
    /// </summary>
    private IDictionary<string, string> environmentOnBuildStart;

    protected BuildStartedEventArgs() { }

    public BuildStartedEventArgs(string message, string helpKeyword)
        : this(message, helpKeyword, DateTime.UtcNow)
    { }

    public BuildStartedEventArgs
    (
        string message,
        string helpKeyword,
        IDictionary<string, string> environmentOfBuild
    )
        : this(message, helpKeyword, DateTime.UtcNow)
    {
      // The caller's dictionary is stored by reference, so later changes to it show through
      // BuildEnvironment.
      environmentOnBuildStart = environmentOfBuild;
    }

    public BuildStartedEventArgs
    (
        string message,
        string helpKeyword,
        DateTime eventTimestamp
    )
        : this(message, helpKeyword, eventTimestamp, null)
    {
    }

    public BuildStartedEventArgs
    (
        string message,
        string helpKeyword,
        DateTime eventTimestamp,
        params object[] messageArgs
    )
        : base(message, helpKeyword, "MSBuild", eventTimestamp, messageArgs)
    {
    }

    public IDictionary<string, string> BuildEnvironment => environmentOnBuildStart;
  }
}
