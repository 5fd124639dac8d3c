/*
 * OCR option enum; its default value is OPT_OCR_TEXT_IMAGE, which is 0.
 */
namespace SolmeRen.BCL.Word
{
    /// <summary>
    /// optOcr
    /// </summary>
    public enum optOcr
    {
        OPT_OCR_TEXT_IMAGE = 0,
        OPT_OCR_TEXTONLY = 1,
        OPT_OCR_IMAGEONLY = 2
    }
}
