namespace SolmeRen.Core
{
    /// <summary>
    /// Image formats of the PDF to image conversion.
    /// </summary>
    public enum EnumImageMode
    {
        PNG = 0,
        JPEG = 1,
        TIFF = 2,
        GIF = 3,
        BMP = 4,
        EMF = 5
    }
}
