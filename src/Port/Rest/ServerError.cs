/*
 * Parses the JSON body of a failed request into a type and a message. From returns null when there
 * is no body or it does not parse. isShare is true only for the type "SERVER_ERROR/SHARE".
 */
using System;
using SimpleJSON;

namespace Port.Rest
{
    public class ServerError
    {
        public string errType { get; private set; }
        public string errMessage { get; private set; }

        public static ServerError From(Exception ex)
        {
            try
            {
                JSONNode o = JSON.Parse(Request.GetResponseBodyFor(ex));
                // Missing "type" or "message" keys leave the matching property null or empty
                // rather than failing.
                return new ServerError(o["type"], o["message"]);
            }
            catch (Exception) { }
            return null;
        }

        public ServerError(string et, string em)
        {
            errType = et;
            errMessage = em;
        }

        public bool isShare
        {
            get { return !string.IsNullOrEmpty(errType) && errType == "SERVER_ERROR/SHARE"; }
        }
    }
}
