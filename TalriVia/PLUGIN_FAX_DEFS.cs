using System;
using System.Collections.Generic;

namespace TalriVia
{
    /// <summary>
    /// The plug-in device's own state bits, beside the FAX_STATUS it reports.
    /// </summary>
    [Flags]
    public enum PLUGIN_FAX_MODE : uint
    {
        DO_SET_WAIT_STATUS_CHANGE_EVENT_MASK = 0x1,
        AUTO_ANSWER_MASK = 0x2,
        DONT_USE_DIAL_PREFIX_MASK = 0x4,
        DOING_MANUAL_RECEIVE_MASK = 0x8,
        DO_END_SEND_PAGE_WHEN_BUFFER_EMPTY_MASK = 0x10,
        MORE_PAGES_TO_FOLLOW_MASK = 0x20,
        DO_NEXT_RECEIVE_PAGE_MASK = 0x40,
    }

    /// <summary>
    /// The plug-in's status numbers. They are returned and reported both as the bare value and
    /// through FB_ERROR, so each carries its class in the high word as FB_ERROR makes it; SUCCESS
    /// is 0, no error.
    /// </summary>
    [FB_MSG_CLASS( FB_MSG_CLASSES.PLUGIN_FAX )]
    public enum PLUGIN_FAX_MSG_CLASS : uint
    {
        SUCCESS = 0,
        CREATE_EVENT_FAILED = ( uint ) FB_MSG_CLASSES.PLUGIN_FAX << 16 | 1,
        FAX_DEVICE_NAME_NOT_REGISTERED = ( uint ) FB_MSG_CLASSES.PLUGIN_FAX << 16 | 2,
        IN_USE = ( uint ) FB_MSG_CLASSES.PLUGIN_FAX << 16 | 3,
        IS_RINGING_OR_BUSY = ( uint ) FB_MSG_CLASSES.PLUGIN_FAX << 16 | 4,
        UNABLE_TO_ALLOCATE_IO_BUFFERS = ( uint ) FB_MSG_CLASSES.PLUGIN_FAX << 16 | 5,
        UNKNOWN_EXCEPTION = ( uint ) FB_MSG_CLASSES.PLUGIN_FAX << 16 | 6,
    }

    /// <summary>
    /// The names a device's registry values may use instead of numbers: one name for a value, or
    /// several names separated by commas for a mask (e.g. mode = "fax_in, fax_out").
    /// </summary>
    public static class PLUGIN_FAX_UTIL
    {
        public static readonly Dictionary<string, uint> show_output_named_values = new Dictionary<string, uint>( StringComparer.OrdinalIgnoreCase )
        {
            { "console", ( uint ) SHOW_TYPE_AND_MODE.SHOW_OUTPUT_TYPE_CONSOLE },
            { "file", ( uint ) SHOW_TYPE_AND_MODE.SHOW_OUTPUT_TYPE_FILE },
            { "fblogger", ( uint ) SHOW_TYPE_AND_MODE.SHOW_OUTPUT_TYPE_FBLOGGER },
            { "none", ( uint ) SHOW_TYPE_AND_MODE.SHOW_OUTPUT_TYPE_NONE },
        };

        public static readonly Dictionary<string, uint> fax_device_mode_registry_named_masks = new Dictionary<string, uint>( StringComparer.OrdinalIgnoreCase )
        {
            { "fax_in", ( uint ) FAX_DEVICE_MODE.IN },
            { "fax_out", ( uint ) FAX_DEVICE_MODE.OUT },
        };

        public static readonly Dictionary<string, uint> image_type_registry_named_masks = new Dictionary<string, uint>( StringComparer.OrdinalIgnoreCase )
        {
            { "huffman", ( uint ) FAX_IMAGE_TYPES.HUFFMAN_IMAGE_TYPE_MASK },
            { "two_d_huffman", ( uint ) FAX_IMAGE_TYPES.TWO_D_HUFFMAN_IMAGE_TYPE_MASK },
            { "t6", ( uint ) FAX_IMAGE_TYPES.T6_IMAGE_TYPE_MASK },
            { "coarse", ( uint ) FAX_IMAGE_TYPES.COARSE_IMAGE_TYPE_MASK },
            { "fine", ( uint ) FAX_IMAGE_TYPES.FINE_IMAGE_TYPE_MASK },
            { "jpeg", ( uint ) FAX_IMAGE_TYPES.JPEG_IMAGE_TYPE_MASK },
            { "jbig", ( uint ) FAX_IMAGE_TYPES.JBIG },
            { "color", ( uint ) FAX_IMAGE_TYPES.COLOR_IMAGE_TYPE_MASK },
            { "mixed", ( uint ) FAX_IMAGE_TYPES.MIXED },
            { "gray16", ( uint ) FAX_IMAGE_TYPES.GRAY16 },
        };

        public static readonly Dictionary<string, uint> transfer_type_registry_named_masks = new Dictionary<string, uint>( StringComparer.OrdinalIgnoreCase )
        {
            { "tcf", ( uint ) FAX_TRANSFER_TYPES.FAX_IMAGE_TRANSFER_MASK },
            { "eccon", ( uint ) FAX_TRANSFER_TYPES.ECCON },
            { "eccan", ( uint ) FAX_TRANSFER_TYPES.ECCAN },
            { "halfduplex", ( uint ) FAX_TRANSFER_TYPES.HALFDUPLEX },
            { "minimal", ( uint ) FAX_TRANSFER_TYPES.MINIMAL },
        };
    }
}
