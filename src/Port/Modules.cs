/*
 * Module bit flags: the lowercase members occupy bits 0 to 7 and combine with bitwise OR.
 */
using System;

namespace Port
{
    [Flags]
    public enum Modules
    {
        None            = 0,

        // Matches old modules
        audio           = 1,
        content         = 2,
        http            = 4,
        lifecycle       = 8,
        mqtt            = 16,
        people          = 32,
        speech          = 64,
        remote          = 128,

        /// <summary>
        /// These three sit at bits 14 to 16 (16384, 32768 and 65536). The 0x7FF mask in All spans
        /// only bits 0 to 10, so All does not include them.
        /// </summary>
        Connection      = 1 << 14,
        Locking         = 1 << 15,
        MqttPayload     = 1 << 16,

        //All the old ones
        All             = 0x7FF,
    }
}
