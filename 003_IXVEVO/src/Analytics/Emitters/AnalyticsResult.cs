namespace IXVEVO.Analytics.Emitters
{
    /// <summary>
    /// Outcome of an analytics operation. NoError is the same outcome as Success under the name
    /// some callers test for.
    /// </summary>
    public enum AnalyticsResult
    {
        Success = 0,
        NoError = Success,
        GenericError,
        ArgumentError,
        ApplicationNotSigned,
        MaxNumberOfClientConnectionsReached,
        ConsentLinkError,
        DataUploadError,
        DataclassIsNotAuthorizedForThisApplication,
        EnumTooLong,
        FutureSessionStartNotAllowed,
        NamedPipeBroken,
        NegativeSessionDurationError,
        RPCAccessDenied,
        RPCServerUnavailable,
        ServerNotSigned,
        StringTooLong,
        StringTypeInvalid,
        StringTypeNotSpecified,
        TAClientNotRunning
    }

    /// <summary>
    /// The "XYZ_ERR" codes the telemetry adapter writes after "ErrorCode :", each valued as the
    /// AnalyticsResult it is cast to.
    /// </summary>
    internal enum TaOutputErrorMap
    {
        GENERIC_ERR = AnalyticsResult.GenericError,
        ARGUMENT_ERR = AnalyticsResult.ArgumentError,
        APPLICATION_NOT_SIGNED_ERR = AnalyticsResult.ApplicationNotSigned,
        MAX_CONNECTIONS_ERR = AnalyticsResult.MaxNumberOfClientConnectionsReached,
        CONSENT_LINK_ERR = AnalyticsResult.ConsentLinkError,
        DATA_UPLOAD_ERR = AnalyticsResult.DataUploadError,
        DATACLASS_NOT_AUTHORIZED_ERR = AnalyticsResult.DataclassIsNotAuthorizedForThisApplication,
        ENUM_TOO_LONG_ERR = AnalyticsResult.EnumTooLong,
        STRING_TOO_LONG_ERR = AnalyticsResult.StringTooLong,
        STRING_TYPE_INVALID_ERR = AnalyticsResult.StringTypeInvalid,
        STRING_TYPE_NOT_SPECIFIED_ERR = AnalyticsResult.StringTypeNotSpecified
    }
}
