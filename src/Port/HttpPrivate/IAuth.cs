/*
 * Internal contract for objects that write themselves onto an outgoing HttpRequestMessage.
 */
using System.Net.Http;

namespace Port.HttpPrivate
{
    internal interface IAuth
    {
        void WriteTo(HttpRequestMessage req);
    }
}
