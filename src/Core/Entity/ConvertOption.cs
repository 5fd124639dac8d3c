/*
 * Settings handed to a converter's Convert method: input and output paths, file password, page
 * range, watermark, mode, OCR language, image choices and rotation index. The rotate and split
 * converters read the input, password, range, output path and user flag, and split also reads
 * NoWM.
 */
namespace SolmeRen.Core.Entity
{
    public class ConvertOption : BnOption
    {

        public ConvertOption()
        {
            // NoWM starts from the global BnConfig flag but stays settable, so a caller can
            // override it per conversion.
            this.NoWM = SolmeRen.Core.BnConfig._noWMFlag;
        }
        public string InputFile { get; set; }
        public string OutPath { get; set; }
        public string FilePwd { get; set; }
        public string PageRange { get; set; }
        public string WaterType { get; set; }
        public string WaterText { get; set; }

        public int Mode { get; set; }

        public string OCRLang { get; set; }

        public int ImageMode { get; set; }
        /// <summary>
        /// 图片格式
        /// </summary>
        public string ImageType { get; set; }
        public string action { get; set; }
        /// <summary>
        /// 去除水印
        /// </summary>
        public bool NoWM { get; set; }

        /// <summary>
        /// 旋转方向
        /// </summary>
        public int RotateIndex { get; set; }
    }
}
