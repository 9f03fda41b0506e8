/*
 * Two combinable transport flags, 1 and 2; both set gives 3.
 */
using System;

namespace TalriVia
{
    [Flags]
    public enum TRANSPORT_TYPES : uint
    {
        IP4_TRANSPORT_TYPE_MASK = 0x00000001,
        IP6_TRANSPORT_TYPE_MASK = 0x00000002,
    }
}
