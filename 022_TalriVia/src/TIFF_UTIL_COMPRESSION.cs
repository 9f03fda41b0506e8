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
        UNSUPPORTED
    }
}
