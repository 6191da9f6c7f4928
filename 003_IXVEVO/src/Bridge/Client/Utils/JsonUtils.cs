using System;
using System.Linq;
using Newtonsoft.Json.Linq;

using Ixvevo.Bridge.Logging;
using Ixvevo.Bridge.Client.Error;
using Ixvevo.Bridge.Client.Exceptions;


namespace Ixvevo.Bridge.Client.Utils
{
    // JsonUtils is responsible for deserializing the structured data from the service module into a useful object
    class JsonUtils
    {
        // Check if JsonObject is null or empty, if not retrieve result property from Json object, cast to corresponding type
        // input: json object transmitted as a result of a RPC command to service module, telemetry event source, method implementing this method, key properties in class for json deserialization
        // output: class object
        public static T GetResultFromResponse<T>(IHsaEventSource eventSource, string methodName, RpcClientResult result, string resultJsonName = Bridge.Client.RpcClientConstants.ResultJsonName)
        {
            // The UtilHelper constructor throws when eventSource is null, before any parsing is
            // attempted.
            UtilHelper utilHelper = new UtilHelper(eventSource, ClientErrors.Errors);
            T returnResults = default(T);
            HsaClientException exception = null;

            // verify result object is valid
            string responseJson = result.Message;
            try
            {
                // A null or empty message raises an exception instead of returning default(T).
                if (!string.IsNullOrEmpty(responseJson))
                {
                    JObject responseJO = null;
                    try
                    {
                        // parse into JObject which represents the root element in the json object
                        responseJO = JObject.Parse(responseJson);

                        // verify JObject is not null and retrieve result property
                        if (responseJO != null)
                        {
                            // A missing property gives default(T) without raising an exception. A
                            // value that cannot be converted to T throws and is reported as a
                            // deserialize failure.
                            returnResults = responseJO.Value<T>(resultJsonName);
                        }
                    }
                    catch (Exception e)
                    {
                        // Passing 0 as the hResult means the thrown HsaClientException carries the
                        // message text rather than a status code.
                        exception = utilHelper.GenerateException(methodName, ClientErrors.ResultDeserializeErrorMessage, e, 0, System.Diagnostics.Tracing.EventLevel.Warning);
                    }
                }
                else
                {
                    exception = utilHelper.GenerateException(methodName, ClientErrors.ResultEmptyErrorMessage, null, 0, System.Diagnostics.Tracing.EventLevel.Warning);
                }
            }
            catch (Exception e)
            {
                exception = utilHelper.GenerateException(methodName, "", e, 0, System.Diagnostics.Tracing.EventLevel.Warning);
            }

            if (exception != null)
            {
                // json exception occured, propagate exception to client and return
                throw exception;
            }

            return returnResults;
        }
    }
}
