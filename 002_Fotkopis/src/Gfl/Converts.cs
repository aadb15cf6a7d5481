namespace Gfl
{
    public enum GFL_CTYPE : ushort
    {
        GFL_CTYPE_GREYSCALE,
        GFL_CTYPE_RGB,
        GFL_CTYPE_BGR,
        GFL_CTYPE_RGBA,
        GFL_CTYPE_ABGR,
        GFL_CTYPE_CMY,
        GFL_CTYPE_CMYK
    };

    public enum GFL_BITMAP_TYPE : ushort
    {
        GFL_BINARY = 1 << 0,
        GFL_GREY = 1 << 1,
        GFL_COLORS = 1 << 2,
        GFL_RGB = 1 << 4,
        GFL_RGBA = 1 << 5,
        GFL_BGR = 1 << 6,
        GFL_ABGR = 1 << 7,
        GFL_BGRA = 1 << 8,
        GFL_ARGB = 1 << 9,
        GFL_CMYK = 1 << 10
    };

    public enum GFL_COMPRESSION : ushort
    {
        GFL_NO_COMPRESSION = 0, // uncompressed data
        GFL_RLE = 1, // RLE
        GFL_LZW = 2, // LZW
        GFL_JPEG = 3, // JPEG
        GFL_ZIP = 4, // ZIP (deflate)
        GFL_SGI_RLE = 5, // SGI RLE
        GFL_CCITT_RLE = 6, // CCITT RLE (run-length encoding )
        GFL_CCITT_FAX3 = 7, // CCITT-T4 (T.4) bi-level encoding (Group 3 fax)
        GFL_CCITT_FAX3_2D = 8, // CCITT-T4 (T.6) bi-level encoding (Group 4 fax)
        GFL_CCITT_FAX4 = 9, // CCITT G.4 (T.6) bi-level encoding (Group 4 fax)
        GFL_WAVELET = 10, // wavelet
        GFL_UNKNOWN_COMPRESSION = 255
    };

    public enum GFL_BOOL : ushort
    {
        GFL_FALSE = 0,
        GFL_TRUE = 1
    };

    public enum GFL_COLORMODEL
    {
        GFL_CM_RGB, // RGB (values = 0,0,0)
        GFL_CM_GREY, // grayscale
        GFL_CM_CMY,
        GFL_CM_CMYK,
        GFL_CM_YCBCR, // YUV
        GFL_CM_YUV16,
        GFL_CM_LAB,
        GFL_CM_LOGLUV, // SGI LOGLUV 24 bit
        GFL_CM_LOGL // SGI LOGL 24 bit
    };

    public enum GFL_CORDER : ushort
    {
        GFL_CORDER_INTERLEAVED, // Example for RGB - RGB,RGB,RGB,...
        GFL_CORDER_SEQUENTIAL, // Example for RGB - RRR,GGG,BBB
        GFL_CORDER_SEPARATE // all the color data BY itself
    };

    enum GFL_BYTE_ORDER
    {
        GFL_BYTE_ORDER_DEFAULT,
        GFL_BYTE_ORDER_LSBF,
        GFL_BYTE_ORDER_MSBF
    };
}
