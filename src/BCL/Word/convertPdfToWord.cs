/*
 * Option enums for a Word conversion: document type, bookmark handling and conversion method, each
 * with explicit fixed numeric values.
 */
namespace SolmeRen.BCL.Word
{
    /// <summary>
    /// optDocumentType
    /// </summary>
    public enum optDocumentType
    {
        /// <summary>
        /// Numbering starts at 1, so a zero or default value matches no named member.
        /// </summary>
        DOCTYPE_SINGLE_COLUMN = 1,
        DOCTYPE_MULTI_COLUMN = 2,
        DOCTYPE_PLEADING = 3
    }

    /// <summary>
    /// optBkmk
    /// </summary>
    public enum optBkmk
    {
        OPT_BKMK_NONE = 0,
        OPT_BKMK_PAGE_START = 1,
        OPT_BKMK_PDF_EXTRACT = 2
    }

    /// <summary>
    /// optConversionMethod
    /// </summary>
    public enum optConversionMethod
    {
        CNV_METHOD_DEFAULT = 0,
        CNV_METHOD_USE_SPACES_AND_TABS = 1,
        CNV_METHOD_USE_TEXTBOXES = 2,
        CNV_METHOD_TEXT_FLOW = 3
    }
}
