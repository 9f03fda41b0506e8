/*
 * Byte constants for reading a JBIG stream: masks for the header's order and option bytes, marker
 * codes that follow an ESC byte, and the states the TIFF writer's JBIG scanner steps through.
 */
using System;

namespace TalriVia
{
    [Flags]
    enum JBIG_ORDER : byte
    {
        HITOLO_MASK = 0x08,
        SEQ_MASK = 0x04,
        ILEAVE_MASK = 0x02,
        SMID_MASK = 0x01
    };

    [Flags]
    enum JBIG_OPTIONS : byte
    {
        LRLTWO_MASK = 0x40,
        VLENGTH_MASK = 0x20,
        TPDON_MASK = 0x10,
        TPBON_MASK = 0x08,
        DPON_MASK = 0x04,
        DPPRIV_MASK = 0x02,
        DPLAST_MASK = 0x01
    };

    enum JBIG_MARKER : byte
    {
        ESC = 0xff,
        STUFF = 0x00,
        SDNORM = 0x02,
        SDRST = 0x03,
        ABORT = 0x04,
        NEWLEN = 0x05,
        ATMOVE = 0x06,
        COMMENT = 0x07,
    }

    /// <summary>
    /// GET_UINT builds four bytes most significant first; after SDRST, scanning stops once NEWLEN
    /// has set a height.
    /// </summary>
    enum JBIG_READ_STATE
    {
        FIND_ESC,
        GET_MARKER_VALUE,
        WRITE_COUNTER_BYTES,
        GET_UINT,
        DISCARD_REMAINING_DATA
    }
}
