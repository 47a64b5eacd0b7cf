/*
 * Decides whether an MQTT topic is accepted by checking it against a list of decline patterns that
 * use the MQTT '+' and '#' wildcards. Accept rejects a topic as soon as any pattern matches it, so
 * an empty list accepts every topic.
 */
using System;
using System.Collections.Generic;

namespace Port.Mqtt
{
    internal class Filter
    {
        private readonly List<string> decline = new List<string>();

        public void AddDecline(string pattern)
        {
            decline.Add(pattern);
        }

        public bool Accept(string topic)
        {
            if (IsDeclined(topic))
                return false;
            return true;
        }

        private bool IsDeclined(string topic)
        {
            foreach (var pattern in decline)
                if (Matches(topic, pattern))
                    return true;
            return false;
        }
        
        // Based on https://stackoverflow.com/questions/46020120/matching-mqtt-topics-against-filter
        private bool Matches(string _topic, string _pattern)
        {
            // Both sides are split on '/' with empty levels kept, so 'a//b' has three levels. The
            // loop walks pattern levels with i and topic levels with j, and the topic matches only
            // if j ends at or past its last level: 'a/+/c' against 'a/b/c' ends with j = 3.
            var topics = _topic.Split(new char[1] {'/'});
            var patterns = _pattern.Split(new char[1] {'/'});
            int j = 0;
            for (int i = 0; i < patterns.Length; i++)
            {
                var pattern = patterns[i];
                // A '#' that ends the pattern, or is reached once the topic is used up, matches
                // everything left, so 'a/#' accepts both 'a/b/c' and 'a'.
                if (pattern == "#")
                {
                    if (i >= patterns.Length || j >= topics.Length)
                        return true;
                    i++;
                    if (i >= patterns.Length)
                        return true;
                    var nex = patterns[i];
                    // A '#' followed by another level skips topic levels until one equals that
                    // next level, and fails if none does.
                    while (j < topics.Length && topics[j] != nex)
                        j++;
                    if (j >= topics.Length || nex != topics[j])
                        return false;
                }
                else if (pattern == "+")
                {
                    // '+' consumes one topic level without comparing it.
                    j++;
                }
                else
                {
                    if (j >= topics.Length)
                        return false;
                    if (pattern != topics[j])
                        return false;
                    j++;
                }
            }
            return j >= topics.Length;
        }
    }
}
