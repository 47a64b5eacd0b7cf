/*
 * Bit flags for log targets. All is 0xFFFF, so it also sets bits beyond File and Cloud.
 */
using System;

namespace Port
{
    [Flags]
    public enum LogTargets
    {
        None = 0,
        File = 1 << 0,
        Cloud = 1 << 1,        
        All = 0xFFFF
    }
}
