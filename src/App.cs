#region using directives

using System;
using System.Windows;
using SolmeRen.Core;
using System.Threading.Tasks;
using System.IO;
using System.Globalization;
using System.Threading;

#endregion

namespace SolmeRen
{
	/// <summary>
	/// App.xaml 的交互逻辑
	/// </summary>
	public partial class App : Application
	{

		protected override void OnStartup(StartupEventArgs e)
		{
			Start(() => base.OnStartup(e), this);
		}

		public static void Start(Action baseStart, Application application)
		{
			baseStart();
			SetCultureInfo();

			Task.Factory.StartNew(() =>
			{
				var key = new BnConfig().GetAsposeLicense();
				var license = new BnHelper().d3(key);

				using (var stream = new MemoryStream())
				{
					// The writer is flushed but not disposed, because disposing it would close the
					// MemoryStream.
					var writer = new StreamWriter(stream);
					writer.Write(license);
					writer.Flush();

					// SetLicense reads from the current position, so the stream is rewound before
					// each library reads it.
					stream.Position = 0;
					new Aspose.Words.License().SetLicense(stream);

					stream.Position = 0;
					new Aspose.Pdf.License().SetLicense(stream);

					stream.Position = 0;
					new Aspose.Slides.License().SetLicense(stream);

					stream.Position = 0;
					new Aspose.Cells.License().SetLicense(stream);

					stream.Position = 0;
					new Aspose.CAD.License().SetLicense(stream);
				}
			});
		}

		private static void SetCultureInfo()
		{
			//设置Company格式下货币显示形式
			CultureInfo culture = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
			culture.NumberFormat.CurrencySymbol = "$";
			// A new DateTimeFormatInfo carries invariant date formats.
			culture.DateTimeFormat = new DateTimeFormatInfo();
			// This changes only the current thread, not the licensing task's thread.
			Thread.CurrentThread.CurrentCulture = culture;

			//设置UI界面下货币显示形式
			CultureInfo uiCulture = (CultureInfo)Thread.CurrentThread.CurrentUICulture.Clone();
			uiCulture.NumberFormat.CurrencySymbol = "$";
			uiCulture.DateTimeFormat = new DateTimeFormatInfo();
			Thread.CurrentThread.CurrentUICulture = uiCulture;
		}
	}
}
