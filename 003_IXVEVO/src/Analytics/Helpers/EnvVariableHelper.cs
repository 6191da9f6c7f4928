/*
 * Looks up machine-level environment variables from a snapshot taken when the helper is
 * constructed.
 */
using System;
using System.Collections;

namespace IXVEVO.Analytics.Helpers
{
    internal sealed class EnvVariableHelper : IDisposable
    {
        private readonly IDictionary _keyValueData;

        public EnvVariableHelper()
        {
            // Variables changed after construction are not seen, and user-level and process-level
            // values are not consulted.
            _keyValueData = Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Machine);
        }

        public string GetEnvironmentVariable(string key)
        {
            // A missing key or a failed lookup gives an empty string, never null.
            string result = string.Empty;
            try
            {
                if (_keyValueData.Contains(key))
                {
                    result = Convert.ToString(_keyValueData[key]);
                }
            }
            catch (Exception)
            {
                
            }
            return result;
        }

        public void Dispose()
        {
            // After disposal the snapshot is empty, so every lookup returns an empty string.
            _keyValueData?.Clear();
        }
    }
}
