/*
 * Internal stateful contract that sets request headers, handles a response and its stream, steps
 * ranges, records failure and reports completion.
 */
using System.IO;
using System.Net.Http;

namespace Port.HttpPrivate
{
    internal interface IRanger
    {
        bool IsComplete { get; }
        bool IsFailed { get; }

        void Failed();
        void SetHeader(HttpRequestMessage req);
        void HandleResponse(HttpResponseMessage resp, Stream s);
        void NextRange();
    }
}
