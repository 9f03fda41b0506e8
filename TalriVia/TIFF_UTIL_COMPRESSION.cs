namespace TalriVia
{
    public enum TIFF_UTIL_COMPRESSION
    {
        MH,
        MR,
        MMR,
        JBIG,
        JPEG,
        JPEG_CIELAB,
        UNSUPPORTED,
        MensorUncompressed,
        // the names the VoIP fax test and the imaging code use
        MensorCCITT = MH,
        MensorCCITT2D = MR,
        JPEG_CIELAB411 = JPEG_CIELAB
    }
}
