using System;
using System.Collections.Generic;
using IXVEVO.Analytics.DataClass;
using IXVEVO.Analytics.Helpers;
using IXVEVO.Analytics.Model;
using IXVEVO.Analytics.Session;

namespace IXVEVO.Analytics.Emitters
{
    /// <summary>
    /// Base for emitters that talk to the telemetry service through Open, Send and Close. Every
    /// public operation runs inside a Channel, so the connect handshake always comes before the
    /// payload and Close runs whenever the open succeeded.
    /// </summary>
    internal abstract class AbstractDataEmitter : IEmitter, IEmitterAnalytics, IXVEVO.Analytics.Consent.IEmitterConsent
    {
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(AbstractDataEmitter));

        #region Fields

        private readonly AppSession _appSession;
        private readonly PayLoadConvertHelper _payLoadConversion;

        #endregion

        public DataEmitterType EmitterType { get; private set; }

        #region Constructors
        /// <summary>
        /// Passing null for the app list leaves the payload converter with no app info.
        /// </summary>
        public AbstractDataEmitter(AppSession appSession, DataEmitterType emitterType) : this(appSession, emitterType, null)
        {
        }

        internal AbstractDataEmitter(AppSession appSession, DataEmitterType emitterType, IEnumerable<HPAppInfo> hpApps)
        {
            _appSession = appSession;
            _payLoadConversion = new PayLoadConvertHelper(appSession, emitterType, hpApps);
            this.EmitterType = emitterType;
        }

        #endregion

        #region Abstract functions
        /// <summary>
        /// Open Channel to HPA
        /// </summary>
        /// <returns></returns>
        protected abstract AnalyticsResult Open();

        /// <summary>
        /// Close Channel to HPA
        /// </summary>
        /// <returns></returns>
        protected abstract AnalyticsResult Close();

        /// <summary>
        /// Send Message to HPA
        /// </summary>
        /// <param name="pMessage">string in Valid Json Format</param>
        /// <param name="sendErrorCode">outputs specific AnalyticsResult value if refused</param>
        /// <returns></returns>
        protected abstract string Send(string pMessage, out AnalyticsResult sendErrorCode);
        #endregion

        #region IEmitter
        /// <summary>
        /// Outputs DataClass and its metadata to back end HPA.
        /// the HPA server will register with the server, if the metadata and dataclass is valid.
        /// </summary>
        /// <param name="registrationClasses"></param>
        /// <returns></returns>
        public AnalyticsResult SendRegistration(IEnumerable<BaseDataClass> registrationClasses)
        {
            // Registration stops at the first class that fails, and the remaining classes are not
            // sent. An empty sequence sends nothing past the connect handshake and returns
            // Success.
            return Connect(() =>
           {
               AnalyticsResult result = AnalyticsResult.Success;

               foreach (var item in registrationClasses)
               {
                   result = SendRegistrationClass(item);
                   if (!result.Success())
                   {
                       break;
                   }
               }

               return result;
           });
        }

        /// <summary>
        /// Sends events in a List<BaseDataClass> to back end HPA.
        /// data is converted to a json message and passed to the emitter Send function.
        /// </summary>
        /// <param name="dcEvents">List of base data classes</param>
        /// <returns>AnalyticsResult</returns>
        public AnalyticsResult SendEvents(List<BaseDataClass> dcEvents)
        {
            // The whole list goes out as one message, so a failure fails every event in the batch.
            return Connect(() =>
            {
                return SendEventMessage(dcEvents);
            });
        }


        #endregion

        #region IEmitterAnalytics
        /// <summary>
        /// Default entry point for retrieving a consent from TA and passes back to the dataEmitter caller
        /// if control is passed back as success the users must check the string  for a failed format
        /// Before the string can be deserialized in to an object.
        /// </summary>
        /// <param name="ConsentObjectString"> is passed by reference to enable populating back to the DataEmitter</param>
        /// <returns>AnalyticsResult</returns>
        public AnalyticsResult GetConsent(out string ConsentObjectString)
        {
            // Consent starts empty and is written to the out parameter only after the channel work
            // ends. If open or connect fails, the caller gets an empty string along with the
            // failure code.
            string consent;
            string appName = _appSession.AppName;
            using (Channel channel = new Channel(this, appName))
            {
                consent = string.Empty;
                AnalyticsResult result = channel.Do(() =>
                {
                    string message = MessageFormatHelper.FormatGetConsentMessage(appName);
                    LOG.Info(message);
                    var returnMessage = this.Send(message, out var sendResult);
                    //Check if Success
                    if (returnMessage.Contains("::CONSENT_RECORD::") && sendResult.Success())
                    {
                        LOG.Info($"Successful GetConsent {returnMessage}");
                        // Only the exact "{appName}::CONSENT_RECORD::" prefix is removed. A marker
                        // with another app name stays in the returned string, which is why callers
                        // must still check its format.
                        consent = returnMessage.Replace($"{appName}::CONSENT_RECORD::", "");
                        return sendResult;
                    }
                    else if (sendResult != AnalyticsResult.GenericError)
                    {
                        return sendResult;
                    }
                    else
                    {
                        return AnalyticsResultMethods.MessageToStatusCode(returnMessage);
                    }
                });
                ConsentObjectString = consent;
                return result;
            }
        }

        /// <summary>
        /// Entrypoint for a user to Send Consent to the back end TA
        /// </summary>
        /// <param name="permissions">Processing permissions object with only two valid states (true/false)</param>
        /// <returns>AnalyticsResult</returns>
        public AnalyticsResult SetConsent(Analytics.Consent.ProcessingPermissions permissions)
        {
            // Success here needs both the "::SUCCESS::" marker and a successful send code. Any
            // other reply is mapped to a code, and a reply with no known marker or error code
            // becomes GenericError.
            return Connect(() =>
            {
                string message = MessageFormatHelper.FormatSetConsentMessage(_appSession.AppName, permissions);
                LOG.Info($"SetConsent Message: {message}");
                var returnMessage = this.Send(message, out var sendResult);
                //Check if Success
                if (returnMessage.Contains("::SUCCESS::") && sendResult.Success())
                {
                    LOG.Info("Successful SetConsent");
                    return sendResult;
                }
                else if (sendResult != AnalyticsResult.GenericError)
                {
                    return sendResult;
                }
                else
                {
                    return AnalyticsResultMethods.MessageToStatusCode(returnMessage);
                }
            });
        }

        /// <summary>
        /// Default entry point for retrieving the privacy documents from TA and passes back to the dataEmitter caller
        /// if control is passed back as success the users must check the string  for a failed format
        /// Before the string can be deserialized in to an object.
        /// </summary>
        /// <param name="PrivacyDocuments"> is passed by reference to enable populating back to the DataEmitter</param>
        /// <returns>AnalyticsResult</returns>
        public AnalyticsResult GetPrivacyDocuments(out string PrivacyDocuments)
        {
            string documents;
            string appName = _appSession.AppName;
            using (Channel channel = new Channel(this, appName))
            {
                // As with consent, the documents stay empty unless the "::PRIVACY_DOCUMENTS::"
                // marker is found and the send succeeded.
                documents = string.Empty;
                AnalyticsResult result = channel.Do(() =>
                {
                    string message = MessageFormatHelper.FormatGetPrivacyDocumentsMessage(appName);
                    LOG.Info(message);
                    var returnMessage = Send(message, out AnalyticsResult sendResult);
                    LOG.Info($"SendErrorCode Result: {sendResult.ToString()}");
                    //Check if Success
                    if (returnMessage.Contains("::PRIVACY_DOCUMENTS::") && sendResult.Success())
                    {
                        LOG.Info($"Successful GetPrivacyDocuments {returnMessage}");
                        // Only the prefix for this app name is removed, and the rest of the reply
                        // is passed through as is.
                        documents = returnMessage.Replace($"{appName}::PRIVACY_DOCUMENTS::", "");
                        return sendResult;
                    }
                    else
                    {
                        LOG.Error($"GetPrivacyDocuments failed: {returnMessage}");
                        if (sendResult != AnalyticsResult.GenericError)
                        {
                            return sendResult;
                        }
                        else
                        {
                            return AnalyticsResultMethods.MessageToStatusCode(returnMessage);
                        }
                    }
                });
                PrivacyDocuments = documents;
                return result;
            }
        }
        #endregion

        #region Private Functions
        /// <summary>
        /// Opens a channel, runs func only if open and connect succeed, and closes the channel when
        /// done.
        /// </summary>
        private AnalyticsResult Connect(Func<AnalyticsResult> func)
        {
            using (Channel channel = new Channel(this, _appSession.AppName))
            {
                return channel.Do(func);
            }

        }

        private AnalyticsResult SendRegistrationClass(BaseDataClass registrationClass)
        {
            (string registrationJson, Analytics.DataClass.DataClassInfo dataClassInfo) = _payLoadConversion.ConvertMetaDataToJson(registrationClass.GetType());
            var message = MessageFormatHelper.FormatRegisterDataclassMessage(_appSession.AppName, registrationJson);

            LOG.Info(message);
            string result = Send(message, out AnalyticsResult sendErrorCode);
            LOG.Info(string.Format("AppName : {0}, DataClass : {1}, Id : {2}, Result: '{3}'", _appSession.AppName, dataClassInfo.Name, dataClassInfo.Id, sendErrorCode));
            // Both checks are needed. The reply text must map to success and the send code must be
            // Success; otherwise the code parsed from the reply text is returned.
            if (AnalyticsResultMethods.Success(AnalyticsResultMethods.MessageToStatusCode(result))
                 && sendErrorCode.Success())
            {
                return AnalyticsResult.Success;
            }
            else
            {
                return AnalyticsResultMethods.MessageToStatusCode(result);
            }
        }


        private AnalyticsResult SendEventMessage(List<BaseDataClass> dcEvents)
        {
            string eventList = _payLoadConversion.ConvertToPayload(dcEvents);
            var message = MessageFormatHelper.FormatSendEventsMessage(_appSession.AppName, eventList);

            LOG.Info(message);

            string result = Send(message, out AnalyticsResult sendErrorCode);
            // Only the reply text decides here. With "::SUCCESS::" the send code is returned as
            // is, which may still be a failure code.
            if (result.Contains("::SUCCESS::"))
            {
                return sendErrorCode;
            }
            else
            {
                AnalyticsResult status = AnalyticsResultMethods.MessageToStatusCode(result);
                return status;
            }
        }

        /// <summary>
        /// Connect is sent only after Open succeeds. The first failure code is returned unchanged.
        /// </summary>
        private AnalyticsResult OpenAndConnect(string appName)
        {
            AnalyticsResult result = Open();
            if (result.Success())
            {
                result = SendConnect(appName);
                // The channel closes only a connected emitter, so a refused connect closes here.
                if (!result.Success())
                {
                    Close();
                }
            }
            return result;
        }

        private AnalyticsResult SendConnect(string appName)
        {
            string message = MessageFormatHelper.FormatConnectAppMessage(appName);
            LOG.Info(message);
            string result = Send(message, out AnalyticsResult sendErrorCode);
            // For connect, only the send code counts. The reply text is consulted only when the
            // send code is GenericError.
            if (AnalyticsResultMethods.Success(sendErrorCode))
            {
                return AnalyticsResult.Success;
            }
            else if (sendErrorCode != AnalyticsResult.GenericError)
            {
                return sendErrorCode;
            }
            else
            {
                return AnalyticsResultMethods.MessageToStatusCode(result);
            }
        }
        #endregion

        /// <summary>
        /// Scopes one open/connect/close cycle. Dispose closes the emitter only when Do reached the
        /// connected state, so a failed open is never followed by Close.
        /// </summary>
        private class Channel : IDisposable
        {
            #region Properties
            private AbstractDataEmitter Emitter { get; set; }
            private string AppName { get; set; }
            private bool Success { get; set; }
            #endregion

            public Channel(AbstractDataEmitter abstractDataEmitter, string appName)
            {
                Emitter = abstractDataEmitter;
                AppName = appName;
            }

            public AnalyticsResult Do(Func<AnalyticsResult> func)
            {
                var resultCode = Emitter.OpenAndConnect(AppName);

                if (AnalyticsResultMethods.Success(resultCode))
                {
                    // Set before func runs, so Close still happens when func throws inside a using
                    // block.
                    Success = true;
                    return func.Invoke();
                }
                return resultCode;
            }

            public void Dispose()
            {
                if (Success)
                {
                    Emitter.Close();
                }
                return;
            }


        }
    }
}
