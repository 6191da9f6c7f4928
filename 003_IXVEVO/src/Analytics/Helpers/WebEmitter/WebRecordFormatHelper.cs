/*
 * Reshapes an incoming analytics message into a payload made of a "unit" header plus an "events"
 * array. The message's JSON is cut out, each data event is merged with the app-session fields, and
 * a fresh header is attached. Format expects a '::'-delimited envelope, while FormatNoHeader takes
 * bare JSON.
 */
using IXVEVO.Analytics.Consent;
using Newtonsoft.Json.Linq;
using System.IO.Compression;
using System.Linq;

namespace IXVEVO.Analytics.Helpers.WebEmitter
{
    internal static class WebRecordFormatHelper
    {
        internal static JObject Format(string pMessage, ConsentObject consentRecord)
        {
            JObject stripped = Strip(pMessage);
            JArray flattened = Flatten(stripped);
            JObject boxed = Box(flattened, consentRecord);

            return boxed;
        }

        internal static JObject FormatNoHeader(string message, ConsentObject consentRecord)
        {
            JArray flattened = Flatten(JObject.Parse(message));
            return Box(flattened, consentRecord);
        }

        internal static JObject Strip(string pMessage)
        {
            string[] parts = pMessage.Split(new string[] { "::" }, System.StringSplitOptions.None);
            // The JSON is the third '::' segment, so fewer than three segments throws, and a '::'
            // inside the JSON cuts it short.
            string jsonOnly = parts[2];

            return JObject.Parse(jsonOnly);
        }

        internal static JArray Flatten(JObject stripped)
        {
            // Only the first entry of "events" is read; its "appsession" and "data" members supply
            // every output event.
            JToken firstProp = stripped["events"].First;
            JObject app = firstProp["appsession"] as JObject;
            JArray data = firstProp["data"] as JArray;

            JArray flattened = new JArray();
            foreach (JToken @event in data)
            {
                JObject dataEvent = @event.Children().First().First as JObject;
                string eventName = (@event as JObject).Properties().First().Name;
                foreach (JProperty prop in app.Properties())
                {
                    // Session fields are added with an "S." prefix to the event object itself. For
                    // example, {"click":{"x":1}} with session {"id":5} becomes
                    // {"click":{"x":1,"S.id":5}}.
                    dataEvent[$"S.{prop.Name}"] = prop.Value;
                }

                JObject nEvent = new JObject();
                nEvent[eventName] = dataEvent;

                flattened.Add(nEvent);
            }

            return flattened;
        }

        internal static JObject Box(JArray flat, ConsentObject consentRecord)
        {
            UnitHeader unit = UnitHeader.Default(consentRecord);
            JObject surroundedFlat = new JObject();
            surroundedFlat["unit"] = JObject.FromObject(unit);
            surroundedFlat["events"] = flat;

            return surroundedFlat;
        }
    }
}
