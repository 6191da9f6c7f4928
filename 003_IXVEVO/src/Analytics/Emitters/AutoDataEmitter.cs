/*
 * Picks one concrete emitter when the object is built and forwards all five operations to it
 * unchanged, so the choice holds for the object's whole lifetime. The constructor first builds an
 * RpcDataEmitter and opens its connection; only if that open returns Success is the RPC instance
 * kept. A failed open, or an exception while building or opening it, leaves the field null, and a
 * WebDataEmitter is created instead.
 */
using System;
using System.Collections.Generic;
using IXVEVO.Analytics.DataClass;
using IXVEVO.Analytics.Session;

namespace IXVEVO.Analytics.Emitters
{
    internal class AutoDataEmitter : IEmitter, IEmitterAnalytics, Consent.IEmitterConsent
    {
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(AutoDataEmitter));

        #region variables
        private readonly AppSession _appSession;
        /// <summary>
        /// Always set by the end of the constructor, because any path that leaves it null falls
        /// through to the web fallback.
        /// </summary>
        private readonly IEmitter _emitter;
        #endregion

        /// <summary>
        /// Always reports Auto; the constructor's log line prints the underlying emitter's own type
        /// instead.
        /// </summary>
        public DataEmitterType EmitterType => DataEmitterType.Auto;

        #region constructors

        public AutoDataEmitter(AppSession appSession)
        {
            _appSession = appSession;
            IEmitter emitter;
            bool available = IsHPAServiceAvailable(out emitter);
            if (available)
            {
                _emitter = emitter;
            }

            if (_emitter == null)
            {
                _emitter = new WebDataEmitter(appSession);
            }
            LOG.Info($"Using '{_emitter.EmitterType}' Emitter type to send event(s)");
        }

        #endregion
        #region IEmitterAnalytics

        public AnalyticsResult GetConsent(out string ConsentObjectString)
        {
            return _emitter.GetConsent(out ConsentObjectString);
        }

        public AnalyticsResult GetPrivacyDocuments(out string documents)
        {
            return _emitter.GetPrivacyDocuments(out documents);
        }

        public AnalyticsResult SendEvents(List<BaseDataClass> dcEvents)
        {
            return _emitter.SendEvents(dcEvents);
        }

        public AnalyticsResult SendRegistration(IEnumerable<BaseDataClass> registrationClasses)
        {
            return _emitter.SendRegistration(registrationClasses);
        }

        public AnalyticsResult SetConsent(Consent.ProcessingPermissions permissions)
        {
            return _emitter.SetConsent(permissions);
        }

        #endregion
        #region Private Functions
        /// <summary>
        /// Returns true with the instance only when Open succeeds. An exception is logged as a
        /// warning rather than rethrown, so the constructor still reaches the fallback.
        /// </summary>
        private bool IsHPAServiceAvailable(out IEmitter emitterInstance)
        {
            try
            {
                // Building the emitter creates its RPC client, so it can throw as well as fail to
                // open; both cases stay inside the try.
                var emitter = new RpcDataEmitter(_appSession); 
                var result = emitter.OpenOrConnected();
                if (AnalyticsResultMethods.Success(result))
                {
                    emitterInstance = emitter;
                    return true;
                }
            }
            catch (Exception ex)
            {
                LOG.Warn(string.Format("{0} while connect with {1} dataEmitterType." +
                    "Error : {2}", ex?.GetType()?.Name, DataEmitterType.RPC, ex.Message));
            }
            emitterInstance = null;
            return false;
        }
        #endregion
    }
}
