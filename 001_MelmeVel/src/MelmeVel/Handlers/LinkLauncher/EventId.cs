/*
 * An internal set of event identifiers stored as unsigned 32-bit values, which leave gaps between
 * them, so casting an arbitrary number to EventId can produce a value with no name.
 */
using System;

namespace MelmeVel.Handlers.LinkLauncher
{
    enum EventId : UInt32
    {
        Id1 = 1,

        Id2 = 2,

        Id3 = 3,

        Id4 = 4,

        Id5 = 5,

        Id6 = 6,

        Id7 = 7,

        Id8 = 8,

        Id10 = 10,

        Id12 = 12,

        Id15 = 15,

        Id17 = 17,

        Id19 = 19,

        Id20 = 20,

        Id21 = 21,

        Id25 = 25,

        Id26 = 26,

        Id27 = 27,

        Id1000 = 1000,

        Id1001 = 1001,

        Id1002 = 1002,

        Id1003 = 1003,

        Id1004 = 1004,

        Id1005 = 1005,

        Id1006 = 1006,

        Id1009 = 1009,

        Id1010 = 1010,

        Id1011 = 1011,

        Id1012 = 1012,

        Id1020 = 1020,

        Id1021 = 1021,

        Id1026 = 1026,

        Id1027 = 1027,

        /// <summary>
        /// Invalid is the largest UInt32 value, so it cannot collide with any named id.
        /// </summary>
        Invalid = 0xffffffff
    }
}
