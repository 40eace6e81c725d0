/*
 * Supplies the files for a batch import, either from a local file dialog or by downloading them.
 * ImportFileCommand lets the user pick XML files and records them in FileToImport and
 * FilesToImport. DownloadFileCommand fetches a resources.xml index from Settings.DownloadURL,
 * keeps the entries whose name equals Batch, and downloads each listed file to a temp folder. Both
 * paths end by sending the "Close batch import dialog" message, except when the file dialog is
 * cancelled. Failures are reported in error dialogs owned by the active window, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Xml;
using Galtevik.Model;
using Galtevik.Resources;
using Settings = Galtevik.Model.Settings;
using Galtevik.View;
using MvvmFoundation.Wpf;
using TaskDialogInterop;

namespace Galtevik.ViewModel
{
	class BatchImportVM : ObservableObject
	{
		private string _batch;
		private RelayCommand _importFileCommand;
		private RelayCommand _downloadFileCommand;

		public string ProtocolType { get; set; }

		public string ProtocolName { get; set; }

		public string Batch
		{
			get { return _batch; }
			set
			{
				if (_batch != value)
				{
					_batch = value;
					RaisePropertyChanged("Batch");
				}
			}
		}

		public string FileToImport { get; private set; }

		public List<string> FilesToImport { get; private set; }

		public ICommand ImportFileCommand
		{
			get
			{
				return _importFileCommand ?? (_importFileCommand = new RelayCommand(() => { ImportFile(); }));
			}
		}

		public ICommand DownloadFileCommand
		{
			get
			{
				// Download is enabled only while Batch has non-blank text.
				return _downloadFileCommand ?? (_downloadFileCommand = new RelayCommand(
					() => { DownloadBatches(); },
					() => { return !string.IsNullOrWhiteSpace(Batch); }));
			}
		}

		private void ImportFile()
		{
			var dialog = new OpenFileDialog()
			{
				Title = Import.ImportBatchTitle,
				Filter = Import.XMLFileFilter,
				InitialDirectory = Settings.BatchImportDialogPath,
				RestoreDirectory = true
			};

			// On cancel, neither list changes and no close message is sent.
			if (dialog.ShowDialog() == DialogResult.OK)
			{
				FileToImport = dialog.FileName;
				FilesToImport = new List<string>();
				FilesToImport.AddRange(dialog.FileNames);
				App.Messenger.NotifyColleagues("Close batch import dialog");
			}
		}

		private void DownloadBatches()
		{
			// Reset first so no earlier result survives; the list stays empty if the index
			// download or parse fails.
			FilesToImport = new List<string>();
			var filename = "resources.xml";
			var tempfile = DownloadFile(filename);
			//Downloading failed, tempfile will be null
			if (File.Exists(tempfile))
			{
				using (var sr = new StreamReader(tempfile))
				{
					var xml = sr.ReadToEnd();
					var batches = ParseResourcesXML(xml);
					foreach (var b in batches)
					{
						// Exact, case-sensitive match on the batch name; several entries with the
						// same name are all downloaded.
						if (b.Item1 == Batch)
						{
							//Downloading a particular file failed, tempfile will be null
							FilesToImport.Add(DownloadFile(b.Item2));
						}
					}
				}
				// Zero entries means the index listed no batch of this name, or could not be
				// parsed.
				if (FilesToImport.Count == 0)
				{
					TaskDialogLocalizedWrapper.ShowMessage(System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), 
						AppErrorMessages.BatchNotFound, 
						AppErrorMessages.MessageBoxCaptionError,
						TaskDialogCommonButtons.Close,
						VistaTaskDialogIcon.Error);
				}
			}
			// Sent whether or not anything was downloaded.
			App.Messenger.NotifyColleagues("Close batch import dialog");
		}

		private List<Tuple<string, string>> ParseResourcesXML(string xml_)
		{
			// Use local var rather than member for multi-threading
			var ret = new List<Tuple<string, string>>();
			var doc = new XmlDocument();
			// With no resolver, loading does not fetch external DTDs or entities.
			doc.XmlResolver = null;
			// Malformed XML, or a document without the
			// test_line_clinical_diagnostics/web_resources element, throws into the outer catch,
			// which shows a parse error; entries added before that point are still returned.
			try
			{
				// Load the XML in our XmlDocument.
				doc.LoadXml(xml_);
				// Select the node with the batches
				foreach (XmlNode batch in doc.SelectSingleNode("test_line_clinical_diagnostics/web_resources").SelectNodes("batches/batch"))
				{
					// Within the batch node get the particular attributes based on our requirement.
					try
					{
						// A batch lacking a name or file attribute gets a null attribute, throws
						// here and is skipped by the catch below.
						string name = batch.Attributes["name"].Value;
						string file = batch.Attributes["file"].Value;
						ret.Add(new Tuple<string, string>(name, file));
					}
					catch (Exception)
					{
						// we are intentially ignoring the exception
						// no single batch should stop whole parsing
					}
				}
			}
			catch (Exception)
			{
				TaskDialogLocalizedWrapper.ShowMessage(System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), 
					AppErrorMessages.ParsingFileError, 
					AppErrorMessages.MessageBoxCaptionError,
					TaskDialogCommonButtons.Close,
					VistaTaskDialogIcon.Error);
			}
			return ret;
		}

		private string DownloadFile(string fileName)
		{
			// The name is appended to the configured base after a slash; the local copy keeps only
			// the last path segment, so "sub/a.xml" is saved as a.xml in a fixed subfolder of the
			// user's temp directory.
			string uri = Settings.DownloadURL + "/" + fileName;
			string tmpdir = Path.Combine(Path.GetTempPath(), "Immunoblot\\");
			Directory.CreateDirectory(tmpdir); //Already existing directory will not be touched
			string tempfile = Path.Combine(tmpdir, Path.GetFileName(fileName));
			try
			{
				using (WebClient wc = new WebClient())
				{
					// A ProxyType not listed here leaves WebClient's default proxy in place.
					switch (Settings.ProxyType)
					{
						case ProxyType.None:
							wc.Proxy = new WebProxy(); //This is the same as no proxy
							break;
						case ProxyType.SystemDefault:
							wc.Proxy = WebRequest.GetSystemWebProxy();
							break;
						case ProxyType.Manual:
							// Do not set anything without http in the beginning
							string prefix = "http://";
							string proxyAddress = Settings.ProxyAddress;
							if (proxyAddress.Length > 0 && proxyAddress.IndexOf(prefix) == 0)
							{
								proxyAddress = proxyAddress.Substring(prefix.Length);
							}
							wc.Proxy = new WebProxy(proxyAddress, (int)Settings.ProxyPort);
							break;
					}
					wc.DownloadFile(uri, tempfile);
					return tempfile;
				}
			}
			catch (Exception)
			{
				TaskDialogLocalizedWrapper.ShowMessage(System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), 
					AppErrorMessages.DownloadFailed, 
					AppErrorMessages.MessageBoxCaptionError,
					TaskDialogCommonButtons.Close,
					VistaTaskDialogIcon.Error);
			}
			// Null signals a failed download, after the error dialog has been shown.
			return null;
		}
	}
}
