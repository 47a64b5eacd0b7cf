/*
 * Reads a JSON array of subscription objects into a Subscriptions collection, which is returned
 * even for null or non-array input.
 */
using System.Collections.Generic;
using SimpleJSON;

namespace Port
{
    internal static class SubscriptionIo
    {
        public static Subscriptions Read(JSONNode n)
        {
            Subscriptions subscriptions = new Subscriptions();

            if (n == null)
                return subscriptions;

            JSONArray array = n.AsArray;
            if (array == null)
                return subscriptions;

            foreach (JSONNode n2 in array)
            {
                JSONClass obj = n2 as JSONClass;
                // Elements that are not JSON objects are skipped.
                if (obj == null)
                    continue;

                Subscription subscription = new Subscription();

                foreach (KeyValuePair<string, JSONNode> value2 in obj)
                {
                    switch (value2.Key)
                    {
                        case "wid":
                            subscription.id = (string)value2.Value;
                            break;
                        case "name":
                            subscription.name = (string)value2.Value;
                            break;
                        case "tools":
                            ReadToolsTo(value2.Value, subscription._tools);
                            break;
                    }
                }

                // Subscriptions without a non-empty "wid" are dropped, even if they have a name or
                // tools.
                if (!string.IsNullOrEmpty(subscription.id))
                    subscriptions._subscriptions.Add(subscription);
            }
            return subscriptions;
        }

        /// <summary>
        /// Appends only the plain value elements of the array to the given tools list; a non-array
        /// adds nothing.
        /// </summary>
        private static void ReadToolsTo(JSONNode n, List<string> tools)
        {
            JSONArray arr = n.AsArray;
            if (arr == null) return;
            foreach (JSONNode n2 in arr)
            {
                JSONData data = n2 as JSONData;
                if (data != null)
                    tools.Add(data.Value);
            }
        }
    }
}
