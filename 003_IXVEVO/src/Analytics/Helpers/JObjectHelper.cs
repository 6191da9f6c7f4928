/*
 * Walks a JSON tree along a dot-separated path and returns the objects found at its end, either as
 * JObjects or as compact JSON strings. GetJObjectsFromToken consumes one path segment per
 * recursive call and expands arrays along the way; GetStringsFromToken builds on it. Both hold one
 * static lock that serialises all calls across threads. The lock is re-entrant, so neither the
 * recursion nor the nested call blocks itself.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.Analytics.Helpers
{
    internal static class JObjectHelper
    {
        private static readonly object _operationLock = new object();

        public static IEnumerable<JObject> GetJObjectsFromToken(this JToken inputJObject, string token)
        {
            lock (_operationLock)
            {
                var result = new List<JObject>();

                if (inputJObject == null)
                {
                    return result;
                }

                // Example: for "events.data" on {"events":[{"data":[{"x":1}]}]}, "events" selects
                // the array. The next call applies "data" to each element, and the call with an
                // empty path parses {"x":1} into the result.
                var targets = token.Split(".".ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);
                var target = targets.ElementAtOrDefault(0);

                if (string.IsNullOrEmpty(target) == false)
                {
                    if (inputJObject.GetType() == typeof(JArray))
                    {
                        var newToken = string.Join(".", targets.Skip(1).Take(targets.Length - 1));

                        // On an array, the segment is applied to each element, and each child of
                        // each match is walked with the rest of the path.
                        foreach (var item in inputJObject?.Children())
                        {
                            var children = item.SelectToken(target)?.Children();

                            foreach (var t in children ?? Enumerable.Empty<JToken>())
                            {
                                result.AddRange(t.GetJObjectsFromToken(newToken));
                            }
                        }
                    }
                    else
                    {
                        // A segment that matches nothing gives null, and the null check at the top
                        // of the method turns that into an empty result.
                        var item = inputJObject.SelectToken(target);
                        var newToken = string.Join(".", targets.Skip(1).Take(targets.Length - 1));

                        result.AddRange(item.GetJObjectsFromToken(newToken));
                    }
                }
                else
                {
                    if (inputJObject.GetType() == typeof(JArray))
                    {
                        // With the path used up, an array is flattened into its elements and
                        // anything else is re-parsed as a single object. Re-parsing builds new
                        // objects, so changing the results leaves the input untouched.
                        foreach (var item in (JArray)inputJObject)
                        {
                            result.Add(JObject.Parse(item.ToString()));
                        }
                    }
                    else
                    {
                        result.Add(JObject.Parse(inputJObject.ToString()));
                    }
                }

                return result;
            }
        }

        public static IEnumerable<string> GetStringsFromToken(this JToken inputJObject, string token)
        {
            lock (_operationLock)
            {
                var result = new List<string>();

                foreach (var item in inputJObject.GetJObjectsFromToken(token) ?? Enumerable.Empty<JObject>())
                {
                    var itemStr = item?.ToString();

                    if (string.IsNullOrEmpty(itemStr) == false)
                    {
                        // Compact form: no indentation, spaces inside string values kept.
                        result.Add(item.ToString(Newtonsoft.Json.Formatting.None));
                    }
                }

                return result;
            }
        }
    }
}
