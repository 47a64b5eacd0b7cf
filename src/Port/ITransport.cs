/*
 * Internal byte transport: send bytes with an explicit length, register a receiver, close, and
 * query the state.
 */
using System;

namespace Port
{
    internal interface ITransport
    {
        bool Send(byte[] data, int length);
        void SetReceiver(Action<byte[]> a);
        void Close();
        TransportState State();
    }
}
