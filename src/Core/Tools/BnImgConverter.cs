/*
 * Renders selected PDF pages to image files, one file per page, and sends Excel, PowerPoint and
 * Word input through ConvertByPdf from the BnByPdf base. For PDF input it fetches the page list
 * first and picks an Aspose image device at 300 dpi from option.ImageMode. It then renders each
 * page, optionally watermarks it, and for TIFF re-encodes it from a bitmap before advancing
 * progress.
 */
using System;
using System.IO;
using Aspose.Cells;
using Aspose.Pdf.Devices;
using Aspose.Slides;
using Aspose.Words;
using SolmeRen.Core.Entity;

namespace SolmeRen.Core.Tools
{
	/// <summary>
	/// pdf转图片工具
	/// </summary>
	internal sealed class BnImgConverter : BnByPdf
	{

		#region  PDF转图片格式
		protected override void ConvertFromPdf(Aspose.Pdf.Document pdfFile, ConvertOption option)
		{
			base.ConvertFromPdf(pdfFile, option);
			//获取要转換的页码
			var _pageRanges = GetSelectedPageNumbers(option.PageRange, pdfFile.Pages.Count, option.IsUser);
			var pageResolution = new Resolution(300);//设置PDF转图片分辨率
			// When no pages are selected, no image files are written and progress is not advanced.
			if (_pageRanges.Count == 0) return;
			ImageDevice imgDevice = null;
			var format = ".png";
			// The TIFF mode renders through BmpDevice under a .bmp name; that file is re-saved as
			// .tif further down and then removed. Unknown modes fall back to PNG and keep the
			// initial .png extension.
			switch (option.ImageMode)
			{
				case (int)EnumImageMode.PNG:
					imgDevice = new PngDevice(pageResolution);
					format = ".png";
					break;
				case (int)EnumImageMode.JPEG:
					imgDevice = new JpegDevice(pageResolution);
					format = ".jpeg";
					break;
				case (int)EnumImageMode.TIFF:
					imgDevice = new BmpDevice(pageResolution);
					format = ".bmp";
					break;
				case (int)EnumImageMode.GIF:
					imgDevice = new GifDevice(pageResolution);
					format = ".gif";
					break;
				case (int)EnumImageMode.BMP:
					imgDevice = new BmpDevice(pageResolution);
					format = ".bmp";
					break;
				case (int)EnumImageMode.EMF:
					imgDevice = new EmfDevice(pageResolution);
					format = ".emf";
					break;
				default:
					imgDevice = new PngDevice(pageResolution);
					break;
			}
			var outPathExt = Path.GetExtension(option.OutPath);
			var outPath = "";
			MakeSureDir(Path.GetDirectoryName(option.OutPath));
			var step = GetStepPercentage(_pageRanges.Count, 0.9);
			for (int i = 0; i < _pageRanges.Count; i++)
			{
				int index = _pageRanges[i];
				outPath = option.OutPath;
				// The first page takes OutPath with its extension swapped for the chosen one, and
				// later pages add _i. E.g. OutPath c:\o\a.png in JPEG mode with three pages gives
				// a.jpeg, a_1.jpeg and a_2.jpeg.
				if (i != 0)
				{
					outPath = string.Format("{0}_{1}{2}", option.OutPath.Replace(outPathExt, ""), i, format);
				}
				else
				{
					outPath = string.Format("{0}{1}", option.OutPath.Replace(outPathExt, ""), format);
				}
				// Aspose.Pdf pages are 1-based, so the entries of _pageRanges are used directly as
				// page numbers.
				imgDevice.Process(pdfFile.Pages[index], outPath);
				// 加水印
				if (!option.IsUser  && !BnConfig._noWMFlag)
				{
					// The watermark goes into the rendered file before any TIFF re-encoding, so
					// the bitmap loaded below already carries it.
					ImageWatermark.WaterMarkText(outPath, TempFolder);
				}

				if (option.ImageMode == (int)EnumImageMode.TIFF)
				{
					using (var image = new System.Drawing.Bitmap(outPath))
					{
						string tifPath = "";
						if (i != 0)
						{
							tifPath = string.Format("{0}_{1}{2}", option.OutPath.Replace(outPathExt, ""), i, ".tif");
						}
						else
						{
							tifPath = string.Format("{0}{1}", option.OutPath.Replace(outPathExt, ""), ".tif");
						}
						image.Save(tifPath, System.Drawing.Imaging.ImageFormat.Tiff);
					}
					try
					{
						// A failed delete of the intermediate .bmp is ignored, so the remaining
						// pages still convert.
						File.Delete(outPath);
					}
					catch
					{

					}

				}

				AddStep(step);
			}

		}

		#endregion


		#region Excel转图片格式
		protected override void ConvertFromExcel(Workbook excelFile, ConvertOption option)
		{
			base.ConvertFromExcel(excelFile, option);
			ConvertByPdf(option);
		}

		#endregion


		#region  PPT转图片格式
		protected override void ConvertFromPpt(Presentation pptFile, ConvertOption option)
		{
			base.ConvertFromPpt(pptFile, option);
			ConvertByPdf(option);
		}

		#endregion


		#region  Word转图片格式
		protected override void ConvertFromWord(Document wordFile, ConvertOption option)
		{
			base.ConvertFromWord(wordFile, option);
			ConvertByPdf(option);
		}

		#endregion

	}
}
