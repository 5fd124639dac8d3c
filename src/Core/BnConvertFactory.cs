/*
 * Picks the converter object for a conversion request from its action code, mode and output path
 * extension. The checks run in a fixed order: OCR, then the SFExcel case, then the "3-" tool
 * actions, then the extension lookup. Any case with no match yields null.
 */
using System;
using System.Linq;
using SolmeRen.Core.Entity;
using SolmeRen.Core.Tools;

namespace SolmeRen.Core {
    internal sealed class BnConvertFactory {
        internal static Tools.SolmeRen Get(ConvertOption o) {
            var ext = System.IO.Path.GetExtension(o.OutPath);
            // Path.GetExtension gives null only for a null path, so a request without an output
            // path gets no converter.
            if (ext == null)
            {
                return null;
            }
            Tools.SolmeRen bc = null;
            if (BnConfig.ocrfuntions.Contains(o.action) && o.Mode == 2) {
                return new Bnocr();
            }
            if (BnConfig._enableSFExcel && o.action == "1-02" && o.Mode == 1)
            {
                return new SConv();
            }
            // Tool actions are resolved by code alone, so an unlisted code such as "3-04" returns
            // null without looking at the extension.
            if (o.action.StartsWith("3-")) {
                switch (o.action) {
                case "3-01":
                        bc = new SplitConvert();
                        break;
                case "3-02":
                        bc = new DecryptConvert(); //解密
                        // The decrypt action carries its password in PageRange, so it is copied
                        // into FilePwd for the converter.
                        o.FilePwd = o.PageRange;
                        break;
                case "3-03":
                        bc = new ComopressConvert();//压缩
                        break;
                case "3-05":
                        bc = new ExtractImagesConvert(); //提取图片
                        break;
                case "3-06":
                        bc = new RotatePdfConvert();//PDF文档旋转
                        break;
                }
                return bc;
            }
            // Lowercasing makes the match case-insensitive, so "REPORT.DOCX" selects the Word
            // converter.
            switch (ext.ToLower()) {
            case ".pdf":
                        bc = new BnPdfConverter();
                        break;
            case ".doc":
            case ".docx":
                        bc = new BnWordConverter();
                        break;
            case ".xls":
            case ".xlsx":
                        return new BnExcelConverter();
             case ".ppt":
                        case ".pptx":
                        bc = new BnPptConverter();
                        break;
            case ".png":
                        bc = new BnImgConverter();
                        break;
            case ".txt":
                        bc = new BnTextConverter();
                        break;
            case ".html":
                        bc = new BnHtmlConverter();
                        break;
            case ".epub":
                        bc = new BnEpubConverter();
                        break;
            }
            return bc;
        }
    }
}
