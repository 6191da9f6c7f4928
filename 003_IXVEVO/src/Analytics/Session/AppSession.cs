using System;
using IXVEVO.Analytics.DataClass;
using IXVEVO.Analytics.Properties;

namespace IXVEVO.Analytics.Session
{
    /// <summary>
    /// Holds all the information related to the application in which <see cref="IAnalyticsSession"/> will be attached.
    /// </summary>
    [DataClassInfo(Version = "2.0")]
    internal sealed class AppSession : BaseDataClass
    {
        /// <summary>
        /// Gets or sets the name of the application.
        /// </summary>
        /// <value>
        /// The name of the application.
        /// </value>
        [DataClassFieldInfo("1")]
        public string AppName { get; set; }

        /// <summary>
        /// Gets or sets the app version.
        /// </summary>
        /// <value>
        /// The app version.
        /// </value>
        [DataClassFieldInfo("2")]
        public string AppVersion { get; set; }

        /// <summary>
        /// Gets or sets the session identifier.
        /// </summary>
        /// <value>
        /// The session identifier.
        /// </value>
        [DataClassFieldInfo("3")]
        public string SessionId { get; set; }

        /// <summary>
        /// This field will be pre-populated and will contain the analytics session duration. This field is always set to 0 because it 
        /// will be overwritten by Web Service.
        /// </summary>
        /// <value>
        /// The session duration.
        /// </value>
        [DataClassFieldInfo("4")]
        public int SessionDuration { get; set; }

        /// <summary>
        /// This is the field name that the client uses to define the unique user identifier. It is an optional field.
        /// The user identifier may be provided by the app developer.
        /// If no user identifier is provided, a new GUID is generated as user identifier for each session.
        /// </summary>
        /// <value>
        /// The user identifier.
        /// </value>
        [DataClassFieldInfo("5")]
        public string UserId { get; set; }

        /// <summary>
        /// This field allows the App to specify the operating system on the device (typically “Windows” or
        /// possibly “Mac OS”).
        /// </summary>
        /// <value>
        /// The operating system.
        /// </value>
        [DataClassFieldInfo("6")]
        public string OperatingSystem { get; set; }

        /// <summary>
        /// This parameter allows an app to specify if the analytics data is from a real user, or is just test data resulting from
        /// actions of a developer or product manager.
        /// </summary>
        /// <value>
        /// The test flag.
        /// </value>
        [DataClassFieldInfo("7")]
        public string TestFlag { get; set; }

        /// <summary>
        /// This parameter indicates if analytics was triggered by a user, triggered by an external MSI installer,
        /// or when the Application detected that a user is already using the Application without the need of an external initiator
        /// (due to setup limitations that might include lack of external MSI installer availability, or disabled installer functionality).
        /// </summary>
        /// <value>
        /// The initiated.
        /// </value>
        [DataClassFieldInfo("8")]
        public string Initiated { get; set; }

        /// <summary>
        /// Gets or sets the advertising identifier.
        /// </summary>
        /// <value>
        /// The advertising identifier.
        /// </value>
        [DataClassFieldInfo("10")]
        public string AdvertisingID { get; set; }

        /// <summary>
        /// Gets or sets the system identifier for publisher.
        /// </summary>
        /// <value>
        /// The system identifier for publisher.
        /// </value>
        [DataClassFieldInfo("11")]
        public string SystemIdForPublisher { get; set; }

        /// <summary>
        /// Gets or sets the user specified custom <see cref="IAnalyticsSession"/> end time
        /// This is used to calculate custom session duration time when the user specifies the end time for a session
        /// </summary>
        /// <value>
        /// The custom session end time.
        /// </value>
        internal DateTime? CustomSessionEndTime { get; set; }

        /// <summary>
        /// A public parameterless constructor lets the registration path create this type with
        /// Activator.CreateInstance.
        /// </summary>
        public AppSession()
        {
        }
    }
}
