/*
 * Publish option flags on bits 1 and 3, so Retain is 2 and MergeTopic is 8.
 */
using System;

namespace Port.Mqtt
{
    [Flags]
    public enum PublishFlags
    {
        None        = 0,
        Retain      = 1 << 1,
        MergeTopic  = 1 << 3,
    }
}
