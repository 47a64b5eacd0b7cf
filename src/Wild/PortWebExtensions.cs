/*
 * Converts Port login and connection-quality state into Newtonsoft JSON objects, which WebScreen
 * sends to the embedded web app as command payloads.
 */
using Newtonsoft.Json.Linq;
using Port;

namespace Wild
{
    internal static class PortWebExtensions
    {
        public static JToken SerializeToJson(this LoginState state)
        {
            var json = new JObject();
            json["state"] = state.state.ToString();
            // A login state always has a "state" string. The "response" object is added only when
            // a status or body exists, and it holds only the parts that are present.
            if (state.ResponseStatus != null || state.ResponseBody != null)
            {
                var response = new JObject();
                if (state.ResponseStatus != null)
                {
                    // The status is cast to int, so it is written as a JSON number.
                    response["status"] = (int)state.ResponseStatus;
                }
                if (state.ResponseBody != null)
                {
                    response["body"] = state.ResponseBody;
                }
                json["response"] = response;
            }
            return json;
        }

        public static JToken SerializeToJson(this ConnectionQuality quality)
        {
            return new JObject
            {
                ["rest_health"] = quality.restHealth.ToString(),
                ["mqtt_health"] = quality.mqttHealth.ToString()
            };
        }
    }
}
