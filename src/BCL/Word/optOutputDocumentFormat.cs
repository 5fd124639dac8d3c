/*
 * Output format enum whose explicit values skip numbers and don't follow declaration order.
 */
namespace SolmeRen.BCL.Word
{
    /// <summary>
    /// OutputDocumentFormat
    /// </summary>
    public enum optOutputDocumentFormat
    {
        OPT_OUTPUT_DOC = 10,
        OPT_OUTPUT_DOCX = 11,
        OPT_OUTPUT_RTF = 1,
        OPT_OUTPUT_DOC_VIA_OFFICE = 2,
        OPT_OUTPUT_DOCX_VIA_OFFICE = 3
    }
}
