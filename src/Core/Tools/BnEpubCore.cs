/*
 * Unpacks an EPUB into a new temporary folder for each instance, reads its OPF manifest and spine,
 * and turns each spine entry that is an HTML or XHTML file into its own PDF by running an external
 * wkhtmltopdf executable. The constructor does all of the setup through init: it creates the
 * folders, copies the EPUB in as a .zip, extracts it and loads the OPF into EpubInfo, so
 * construction itself can throw. convert then walks the spine in reading order and collects the
 * paths of the PDFs it produced. Dispose deletes the whole temporary folder, returned PDFs
 * included, so callers must use or copy those files first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using System.IO.Compression;
using ICSharpCode.SharpZipLib.Zip;

namespace SolmeRen.Core.Tools
{
	class BnEpubCore:IDisposable
	{
        public OPF EpubInfo { get; set; }
        private string tmpfolder = @"D:\projs\EPub\tmp"; //默认的临时目录
		private string _pluginFolder = @"D:\tools\wkhtmltox";//转换插件的目录
		private string _epubfile = "";
		public string fileName ;
		public string randomFolder;
		/// <summary>
		/// For book.epub this is tmp\&lt;guid&gt;\book, the same folder that UnZip derives from the
		/// copied book.zip.
		/// </summary>
		public string unZipFolder {get{return Path.Combine(randomFolder,fileName);}}
		public string pdfFolder { get { return Path.Combine(randomFolder, "bnpdf"); } }

        /// <summary>
        /// An empty tempFolder or pluginFolder keeps the built-in default. Each instance gets a new
        /// GUID subfolder, so two instances over the same file never share extracted content.
        /// </summary>
        public BnEpubCore(string epubfile,string tempFolder="",string pluginFolder="")
		{
			_epubfile = epubfile;
			if (!string.IsNullOrEmpty(tempFolder))
				tmpfolder = tempFolder;
			if (!string.IsNullOrEmpty(pluginFolder))
				_pluginFolder = pluginFolder;
			fileName = Path.GetFileNameWithoutExtension(_epubfile);
			randomFolder = Path.Combine(tmpfolder,System.Guid.NewGuid().ToString() );
			init();
		}
        public List<string> convert(string outpdf)
        {
			// The spine holds manifest ids in reading order, and each id is looked up in Items to
			// find its file. The PDF is named after the id, so idref "ch01" gives bnpdf\ch01.pdf.
			EpubInfo.spine.ForEach((x) => {
				var file = EpubInfo.Items.Where(y=>y.id==x).Select(y=>y.href).FirstOrDefault();
				// href already includes the OPF's folder, so when that path is rooted Path.Combine
				// returns it unchanged.
				var source = Path.Combine(unZipFolder,file);
				var output = Path.Combine(pdfFolder, string.Format("{0}.pdf",x));
			if (File.Exists(source))
			{
				var type = Path.GetExtension(source);
				var types = new List<string> { ".html",".xhtml"};
				// Only .html and .xhtml files are converted, with the extension compared
				// case-insensitively; other spine targets, and files not on disk, are passed over.
				if (!string.IsNullOrEmpty(type) && types.Contains(type.ToLower()))
					{
						// A failed conversion adds nothing to outPdfs, so the returned list can be
						// shorter than PageCount.
						if (toPDF(source, output))
						{
							EpubInfo.outPdfs.Add(output);
						}
					}
			}
		});
		return EpubInfo.outPdfs;
		}

		/// <summary>
		/// Reports success only when a line of the tool's combined output, once trimmed, is exactly
		/// "Done"; the exit code is not consulted. An exception inside the try, such as a missing
		/// executable, yields false.
		/// </summary>
		private bool toPDF(string source,string output )
		{
			var result = false;
			try
			{
				using (var process = new Process())
				{
					var plugin = Path.Combine(_pluginFolder, "wkhtmltopdf.exe");
					// Both paths are quoted so that folders with spaces pass as single arguments.
					// --enable-local-file-access lets the page load the local files it references
					// from the extracted folder.
					var arguments = string.Format("--enable-local-file-access \"{0}\" \"{1}\"",source,output );

                    process.StartInfo = new ProcessStartInfo(plugin)
					{
						RedirectStandardError = true,
						RedirectStandardOutput = true,
						UseShellExecute = false,
						CreateNoWindow = true,
						Arguments = arguments
					};

					process.Start();
					// Standard error is read alongside, so a full error pipe cannot stop the plug-in.
					var errorRead = process.StandardError.ReadToEndAsync();
					string standardOutput = process.StandardOutput.ReadToEnd();
                    string standardError = errorRead.Result;
                    process.WaitForExit();
                    // Both streams are searched, error text first, because the "Done" marker is
                    // matched on either one.
                    string t = string.Format("{0}\n{1}",standardError,standardOutput);
                    if (!string.IsNullOrEmpty(t))
					{
						result = t.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Any(x => x.Trim().Equals("Done"));
                    }
				}
			}
			catch (Exception)
			{
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Order matters: the folders must exist before the copy, the copy must exist before UnZip,
		/// and LoadOPF needs the extracted files.
		/// </summary>
		private void init()
		{
			if (!Directory.Exists(randomFolder))
				Directory.CreateDirectory(randomFolder);
			if (!Directory.Exists(unZipFolder))
				Directory.CreateDirectory(unZipFolder);
			if (!Directory.Exists(pdfFolder))
				Directory.CreateDirectory(pdfFolder);			
			var f = new FileInfo(_epubfile);
			 // book.epub is copied to tmp\<guid>\book.zip, which UnZip maps back to the book
			 // folder.
			 var z = Path.Combine(randomFolder, string.Format("{0}.zip", fileName));
			f.CopyTo(z, true);
			UnZip(z);
			LoadOPF();
			System.Console.WriteLine(z);
		}

		/// <summary>
		/// Removes randomFolder recursively. A failure is only written to the console, so Dispose
		/// does not throw from here.
		/// </summary>
		private void cleanup()
		{
			try
			{
				if (Directory.Exists(randomFolder))
					Directory.Delete(randomFolder, true);
			}
			catch (System.Exception ex)
			{
				System.Console.WriteLine(string.Format("Clean Up Failed:{0}",ex));
			}
		}

		OPF LoadOPF()
		{
			// Only the first .opf found anywhere under the extracted tree is used. With none,
			// EpubInfo is an empty OPF and convert produces nothing.
			var opfFiles = Directory.GetFiles(unZipFolder, "*.opf", SearchOption.AllDirectories);
			var opfPath = "";
			if (opfFiles != null && opfFiles.Length > 0)
				opfPath = opfFiles[0];
			OPF o = new OPF();
			if (!string.IsNullOrEmpty(opfPath))
			{
				XmlDocument doc = new XmlDocument();
				// With no resolver, Load does not fetch external DTDs or entities that the OPF
				// references.
				doc.XmlResolver = null;
				doc.Load(opfPath);
				XmlElement root = doc.DocumentElement;
				var xnm = new XmlNamespaceManager(doc.NameTable); //获得doc中的Name空间表，以便于对doc中的节点进行查找，必须要这么做！
				// The OPF elements sit in the root's default namespace, and XPath matches
				// namespaced elements only through a prefix, so "ns" is bound to that URI.
				xnm.AddNamespace("ns", root.NamespaceURI); //添加Name空间对应，这里是关键
				var nodes = root.SelectNodes(@"//ns:manifest/ns:item", xnm);
				foreach (XmlNode node in nodes)
				{
					var item = new OPF_Item();
					// Manifest hrefs are relative to the OPF file, so they are joined to its
					// folder here. A missing attribute becomes an empty string.
					item.href = Path.Combine(Path.GetDirectoryName(opfPath), getNodeValue(node, "href"));
					item.id = getNodeValue(node, "id");
					item.mediaType = getNodeValue(node, "media-type");
					o.Items.Add(item);
				}

				nodes = root.SelectNodes(@"//ns:spine/ns:itemref", xnm);
				foreach (XmlNode node in nodes)
				{
					var attrib = getNodeValue(node, "idref");
					if (!string.IsNullOrEmpty(attrib))
						o.spine.Add(attrib);
				}
			}

			this.EpubInfo = o;
			return o;
		}

        string getNodeValue(XmlNode node,string key)
        {
			string obj = string.Empty;
			var attrb = node.Attributes[key];
			if (attrb !=null)
			{
				obj = attrb.Value;
			}
			return obj;
		}


		private void UnZip(string zipFilePath)
		{
			// Replacing the file name with its form without an extension turns ...\book.zip into
			// ...\book. The trailing slash lets entry names be appended to it directly.
			string targetDirPath = zipFilePath.Replace(Path.GetFileName(zipFilePath), Path.GetFileNameWithoutExtension(zipFilePath));
			if (!targetDirPath.EndsWith("/"))
			{
				targetDirPath = targetDirPath + "/";
			}
			if (!Directory.Exists(targetDirPath))
			{
				Directory.CreateDirectory(targetDirPath);
			}
			string targetFullPath = Path.GetFullPath(targetDirPath);

			using (var reader = new ZipInputStream(File.OpenRead(zipFilePath)))
			{
				ZipEntry theEntry;
				while ((theEntry = reader.GetNextEntry()) != null)
				{
					string entryFullPath = Path.GetFullPath(targetDirPath + theEntry.Name);
					// Entries whose resolved path falls outside the target folder, such as names
					// containing "..", are skipped.
					if (!entryFullPath.StartsWith(targetFullPath, StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}
					// Directory-only entries have an empty file name and only create folders; file
					// entries get their parent folder created first.
					string directoryName = Path.GetDirectoryName(theEntry.Name);
					string fileName = Path.GetFileName(theEntry.Name);
					if (!string.IsNullOrEmpty(directoryName))
					{
						Directory.CreateDirectory(targetDirPath + directoryName);
					}
					if (fileName != string.Empty)
					{
						using (FileStream fsout = File.Create(targetDirPath + theEntry.Name))
						{
							int count;
							byte[] data = new byte[2048];
							// Copies the current entry in 2048-byte chunks until Read returns 0 at
							// the end of that entry.
							while ((count = reader.Read(data, 0, data.Length)) > 0)
							{
								fsout.Write(data, 0, count);
							}
						}
					}
				}
			}
		}

		public void Dispose()
		{
			cleanup();
		}


		public class OPF_Item
		{
			public string href { get; set; }
			public string id { get; set; }
			public string mediaType { get; set; }

		}

		public class OPF
        {
			public OPF()
			{
				Items = new List<OPF_Item>();
				spine = new List<string>();
				outPdfs = new List<string>();
			}
            public List<OPF_Item> Items { get; set; }
            public List<string> spine { get; set; }
            /// <summary>
            /// Counts every spine entry, before any filtering by file type or by conversion result.
            /// </summary>
            public int PageCount { get { return spine.Count; } }
            public List<string> outPdfs { get; set; }

        }
    }
}
