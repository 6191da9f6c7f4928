using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using IXVEVO.Analytics.Consent;
using IXVEVO.Analytics.DataClass;
using IXVEVO.Analytics.Emitters;
using IXVEVO.Analytics.Exceptions;
using IXVEVO.Analytics.Helpers;
using IXVEVO.Analytics.Helpers.logging;
using log4net;
using log4net.Config;

namespace IXVEVO.Analytics.Session
{
    /// <summary>
    /// Collects validated events in memory and forwards them, with registrations and consent calls,
    /// through the emitter chosen at construction. One instance holds one AppSession, which is
    /// replaced in place after each send.
    /// </summary>
    internal class AnalyticsSession : IAnalyticsSession
    {
        private AppSession appSession;
        private readonly List<BaseDataClass> dcEvents;
        private readonly IEmitter dataEmitter;
        private bool customUserIdProvided;
        private static readonly ILog LOG;
        
        static AnalyticsSession()
        {
            LOG = LogManager.GetLogger(typeof(AnalyticsSession));
        }

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AnalyticsSession"/> class.
        /// </summary>
        /// <param name="appName">Name of the application.</param>
        /// <param name="dataEmitter">A <see cref="DataEmitterType"/>.</param>
        /// <param name="appVersion">The version of the host application.</param>
        /// <param name="userID"> A UserID lets you track the journey of a known or registered user as they navigate
        /// from one session to the next across multiple devices. It must be a GUID; if empty a new GUID is generated for each session.</param>
        /// <param name="initiated">Values: {“self”, ”external_automated”, “user”, “initiated_default_setting”}
        /// “self” - Analytics is user-initiated,
        /// “external”- Analytics is initiated by an MSI installer
        /// or imaging tool,
        /// “user” - for user-initiated situations where merely loading the application at startup indicates future usage.
        /// Recommended when there is either no external installer support available,
        /// or the application should send analytics data even when the installer is not functional.
        /// “initiated_default_setting” - default value, indicates the application has no specific initiation information to provide</param>
        /// <param name="testFlag">Value set to “Development” as default when not provided in constructor (Space has no meaning attached to it)</param>
        public AnalyticsSession(string appName, string appVersion, DataEmitterType dataEmitter, string userID = "",
            string initiated = "initiated_default_setting", string testFlag = "Development")
        {
            // Logging is set up before the argument check, so a rejected call can still be logged.
            LogManagement.InitializeLog(appName, false);
            if (string.IsNullOrEmpty(appName) || string.IsNullOrEmpty(appVersion))
            {
                // Either missing name or version is rejected before any session or emitter exists.
                throw new ArgumentNullException();
            }

            // The session must exist before the switch, because every emitter is handed this same
            // AppSession instance.
            InitAppSession(appName, appVersion, userID, initiated, testFlag);
            // The userID label prints the AppSession object, not the UserId value.
            LOG.Info($"AnalyticsSession Constructor. AppName: {appName}, Emitter: {dataEmitter}, AppVersion: {appVersion}, userID: {appSession}");
            switch (dataEmitter)
            {
                case DataEmitterType.Console:
                    this.dataEmitter = new ConsoleDataEmitter(appSession);
                    break;
                case DataEmitterType.NamedPipe:
                    this.dataEmitter = new NamedPipeDataEmitter(appSession);
                    break;
                case DataEmitterType.RPC:
                    this.dataEmitter = new RpcDataEmitter(appSession);
                    break;
                case DataEmitterType.Web:
                    this.dataEmitter = new WebDataEmitter(appSession);
                    break;
                case DataEmitterType.Auto:
                    this.dataEmitter = new AutoDataEmitter(appSession);
                    break;
                // There is no emitter for this type, so it is refused here rather than leaving
                // dataEmitter null for every later send, registration or consent call.
                case DataEmitterType.File:
                    throw new ArgumentException("No emitter for the File type");
                default:
                    this.dataEmitter = new ConsoleDataEmitter(appSession);
                    break;
            }

            dcEvents = new List<BaseDataClass>();
        }

        #endregion



        #region Public Members
        /// <summary>
        /// Collects the <see cref="BaseDataClass"/> event.
        /// </summary>
        /// <param name="analyticsEvent">The <see cref="BaseDataClass"/> event instance.</param>
        /// <returns>A <see cref="AnalyticsResult"/> with the status of the collect event operation.</returns>
        public AnalyticsResult CollectEvent(BaseDataClass analyticsEvent)
        {
            try
            {
                // A null event is reported as an argument error rather than mapped from an
                // exception.
                if (analyticsEvent == null)
                {
                    return AnalyticsResult.ArgumentError;
                }

                // Validation runs before Add, so an event that fails validation is never queued.
                DataClassValidators.ValidateEventInstance(analyticsEvent);
                dcEvents.Add(analyticsEvent);
            }
            catch (Exception e)
            {
                // Validation failures come back as result codes, never as exceptions to the
                // caller.
                return ExceptionToErrorCode.Map(e);
            }

            return AnalyticsResult.Success;
        }

        /// <summary>
        /// Registers the data class by Dataclass Type
        /// </summary>
        /// <param name="dataclassType">Dataclass Type to be registered</param>
        /// <returns>A <see cref="AnalyticsResult"/> with the status of the registration operation.</returns>
        public AnalyticsResult RegisterDataClass(Type dataclassType)
        {
            AnalyticsResult result;
            try
            {
                // The single-type overload wraps the type in a list so both overloads share one
                // validation and send path.
                var dataClassTypes = new List<Type> {dataclassType};
                result = RegisterDataClass(dataClassTypes);
                LOG.Info($"Register Dataclass(single) : {dataclassType} result: {result}");
            }
            catch (Exception e)
            {
                LOG.Error($"{e} Exception in RegisterDataClass(single)");
                return AnalyticsResult.GenericError;
            }

            return result;
        }

        /// <summary>
        /// Registers the data classes by Dataclass Types List
        /// </summary>
        /// <param name="dataClassTypes">Dataclass Types List to be registered</param>
        /// <returns> A <see cref="AnalyticsResult"/> with the status of the registration operation.</returns>
        public AnalyticsResult RegisterDataClass(IEnumerable<Type> dataClassTypes)
        {
            AnalyticsResult result;
            try
            {
                if (dataClassTypes == null)
                {
                    return AnalyticsResult.ArgumentError;
                }

                // One type that does not derive from BaseDataClass rejects the whole list, so
                // nothing is sent.
                if (!AreTypesValid(dataClassTypes))
                {
                    return AnalyticsResult.ArgumentError;
                }

                var dataClassObjectList = new List<BaseDataClass>();
                foreach (var dataClass in dataClassTypes)
                {
                    // Metadata validation sits outside the inner try, so a bad attribute aborts
                    // the whole registration and is mapped to an error code.
                    DataClassValidators.ValidateMetaData(dataClass);
                    try
                    {
                         // A type without a usable parameterless constructor rejects the whole
                         // list, as an invalid type does, rather than being left out silently.
                         dataClassObjectList.Add((BaseDataClass)Activator.CreateInstance(dataClass));
                    }
                    catch
                    {
                        return AnalyticsResult.ArgumentError;
                    }
                }

                // An empty list, for example from an empty input, is still passed to the emitter.
                result = dataEmitter.SendRegistration(dataClassObjectList);
                LOG.Info($"Register Dataclass result: {result}");
            }
            catch (Exception e)
            {
                return ExceptionToErrorCode.Map(e);
            }

            return result;
        }

        /// <summary>
        /// Sends the collected events.
        /// </summary>
        /// <returns>A <see cref="AnalyticsResult"/> with the status of the Send Events operation.</returns>
        public AnalyticsResult SendEvents()
        {
            AnalyticsResult result = AnalyticsResult.Success;

            try
            {
                // If the emitter throws, Clear and RefreshSession are skipped, so the queued
                // events stay for the next attempt.
                result = dataEmitter.SendEvents(dcEvents);

                // Events are cleared once the emitter returns, whatever result it reports.
                dcEvents.Clear();
                LOG.Info($"SendEvents result: {result}");
                // Each successful send starts a new session, so later events belong to a new
                // SessionId.
                RefreshSession();
            }
            catch (ConsentLinkException)
            {
                result = AnalyticsResult.ConsentLinkError;
            }
            catch (Exception e)
            {
                LOG.Error($"{e} Exception in SendEvents");
                result = AnalyticsResult.GenericError;
            }

            return result;
        }

        /// <summary>
        /// Sets the application session initiated.
        /// </summary>
        /// <param name="initiated">Values: {“self”, ”external_automated”, “user”, “initiated_default_setting”}
        /// “self” - Analytics is user-initiated,
        /// “external”- Analytics is initiated by an MSI installer
        /// or imaging tool,
        /// “user” - for user-initiated situations where merely loading the application at startup indicates future usage.
        /// Recommended when there is either no external installer support available,
        /// or the application should send analytics data even when the installer is not functional.
        /// “initiated_default_setting” - default value, indicates the application has no specific initiation information to provide</param>
        public void SetAppSessionInitiated(string initiated)
        {
            // Any string is accepted here; there is no check against the listed values.
            appSession.Initiated = initiated;
        }

        /// <summary>
        /// Gets the analytics consent.
        /// </summary>
        /// <param name="consentObject">The <see cref="ConsentObject"/>.</param>
        /// <returns>A <see cref="AnalyticsResult"/> depending on the result of Consent procedure.</returns>
        public AnalyticsResult GetConsent(out ConsentObject consentObject)
        {
            AnalyticsResult result;

            result = dataEmitter.GetConsent(out var data);

            // Parsing runs whatever the emitter result, so a failed call still passes its data to
            // FromJson.
            consentObject = ConsentObject.FromJson(data);

            return result;
        }

        /// <summary>
        /// Sets the consent settings for the users analytics data.
        /// </summary>
        /// <param name="permissions">The <see cref="ProcessingPermissions"/>.</param>
        /// <returns>A <see cref="AnalyticsResult"/> with the status of the Set Consent operation.</returns>
        public AnalyticsResult SetConsent(ProcessingPermissions permissions)
        {
            return dataEmitter.SetConsent(permissions);
        }

        /// <summary>
        /// Let the app developer set the session time (current time) when collecting (initiating a session for the) analytics data to be sent
        /// </summary>
        /// <param name="startTime">The analytics session date and time. By default the current application time is used.</param>
        /// <returns>A <see cref="AnalyticsResult"/> depending on the result of the operation.
        /// </returns>
        public AnalyticsResult SetStartTime(DateTime startTime)
        {
            var currTime = DateTime.Now;

            // A start time equal to now is accepted; only a future time is refused.
            bool isValidStartTime = currTime >= startTime;
            if (isValidStartTime)
            {
                appSession.DateTime = startTime;
                return AnalyticsResult.Success;
            }

            return AnalyticsResult.FutureSessionStartNotAllowed;
        }

        /// <summary>
        /// Allows the app developer to set end time when the the analytics session is terminated so that the session duration
        /// can be computed
        /// </summary>
        /// <param name="endTime">The analytics session date and time for session termination. By default the current application time is when session is terminated.</param>
        /// <returns>A <see cref="AnalyticsResult"/> depending on the result of the operation.
        /// </returns>
        public AnalyticsResult SetEndTime(DateTime endTime)
        {
            // Fractional seconds are truncated, so an end time 0.5 s before the start gives 0 and
            // is accepted.
            var customSessionDuration = (int)(endTime - appSession.DateTime).TotalSeconds;

            bool isValidCustomSessionDuration = customSessionDuration >= 0;
            if (isValidCustomSessionDuration)
            {
                appSession.CustomSessionEndTime = endTime;
                return AnalyticsResult.Success;
            }

            return AnalyticsResult.NegativeSessionDurationError;
        }

        /// <summary>
        /// Retrieves all the relevant privacy documents needed by the app in the app's local language
        /// </summary>
        /// <param name="documents"> The legal documents e.g EULA </param>
        /// <returns>A <see cref="AnalyticsResult"/> depending on the result of the operation.
        /// </returns>
        public AnalyticsResult GetPrivacyDocuments(out PrivacyDocuments documents)
        {
            AnalyticsResult result;
            result = dataEmitter.GetPrivacyDocuments(out var data);
            
            // As with consent, the documents are parsed even when the emitter reports a failure.
            documents = PrivacyDocuments.FromJson(data);

            return result;
        }
        #endregion // Public Members

        #region Private Members
        /// <summary>
        /// Refreshes the session when SendEvents is called.
        /// </summary>
        private void RefreshSession()
        {
            // The start time resets to now and any custom end time is dropped, so custom times
            // apply to one send only.
            appSession.DateTime = DateTime.Now;
            appSession.SessionDuration = 0;
            appSession.CustomSessionEndTime =null;
            appSession.SessionId = Guid.NewGuid().ToString();

            if (!customUserIdProvided)
            {
                // Without a caller-supplied GUID, each session gets a fresh user id, so separate
                // sessions cannot be linked.
                appSession.UserId = Guid.NewGuid().ToString();
            }

            LOG.Info($"Refreshing session. New SessionID: {appSession.SessionId}, new userID: {appSession.UserId}");
        }

        private bool AreTypesValid(IEnumerable<Type> dataClassTypes)
        {
            foreach (var type in dataClassTypes)
            {
                // The subclass check excludes BaseDataClass itself, so registering the base type
                // fails. A null entry throws, and the caller maps that to an error code.
                if (!type.GetTypeInfo().IsSubclassOf(typeof(BaseDataClass)))
                {
                    return false;
                }
            }

            return true;
        }

        private string GetEventData(BaseDataClass analyticsEvent)
        {
            var jsonString = DataClassJsonSerializer.ToJson(analyticsEvent);
            var classInfo = GetClassInfo(analyticsEvent.GetType());

            // Wraps the serialized event under its class id, so the result is an object of the
            // form {"id":{...}}.
            return "{" + $"\"{classInfo.Id}\":" + jsonString + "}";
        }

        private static DataClassInfo GetClassInfo(Type dataClassType) =>
            (DataClassInfo)dataClassType.GetTypeInfo().GetCustomAttribute(typeof(DataClassInfo));

        private void InitAppSession(string appName, string appVersion, string userID, string initiated, string testflag)
        {
            // This may throw for a non-GUID user id, which ends the constructor before any emitter
            // is created.
            customUserIdProvided = ValidateUserIdIsGuid(userID);

            appSession = new AppSession
            {
                AppName = appName, AppVersion = appVersion,
                SessionId = Guid.NewGuid().ToString(),
                UserId = customUserIdProvided ? userID : Guid.NewGuid().ToString(),
                OperatingSystem = Environment.OSVersion.ToString(),
                TestFlag = testflag ?? "Production",
                AdvertisingID = GetAdvertisingID(),
                SystemIdForPublisher = ObtainSystemIdForPublisher(),
                DateTime = DateTime.Now,
                Initiated = initiated
            };
        }

        private string ObtainSystemIdForPublisher()
        {
            return "unknown";
        }

        private string GetAdvertisingID()
        {
            return "unknown";
        }

        /// <summary>
        /// Validates the user identifier is a GUID.
        /// </summary>
        /// <param name="userID">The user identifier.</param>
        private bool ValidateUserIdIsGuid(string userID)
        {
            // Only the empty string means no user id. A null value reaches TryParse, fails, and
            // throws ArgumentException.
            if (userID == "")
            {
                return false;
            }

            bool success = Guid.TryParse(userID, out var newGuid);
            if (!success)
            {
                // A malformed id is an error rather than being replaced, so a caller's typo is not
                // silently turned into a random user.
                throw new ArgumentException("UserID must be a GUID");
            }

            return true;
        }
        #endregion // Private Members
    }
}
