/*
 * Drives the main window: it composes an optional editor plugin, sets up the _god wrapper, and
 * builds the child view models, which all share that one _god instance. InitGod prepares _god in a
 * fixed order: log target, config, calibration, then blot, batch and text XML files from folders
 * beside the config file. A one-time registry migration runs between InitGod and the creation of
 * the child view models. Commands are RelayCommands created on first use, and most are disabled
 * while GodNotBusy is false, that is, during startup, file imports and analysis. RunAnalysis moves
 * _god through its stages on a BackgroundWorker and sends each UI update back to the captured
 * dispatcher. Proceed guards image changes and closing whenever a scan or results have not been
 * saved, printed or exported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Globalization;
using MvvmFoundation.Wpf;

using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;

using System.Xml;
using Void = System.Object;
using System.ComponentModel;
using Utility.ModifyRegistry;
using Galtevik.Model;
using Galtevik.View;
using Galtevik.ViewModel;
using TaskDialogInterop;

namespace Galtevik.ViewModel
{
	/// <summary>
	/// Owns the single _god wrapper, which ProtocolInfoVM, ImageVM, ResultsVM and SettingsVM all
	/// receive in the constructor, so every call they make acts on the same state.
	/// </summary>
	internal class MainWindowVM : ObservableObject
	{
		/// <summary>
		/// Filled by ComposeParts in the constructor when the working directory holds a matching
		/// IPlugin export; it stays null if composition fails, and BlotEditorCommand checks for
		/// that.
		/// </summary>
		[Import(typeof(IPlugin))]
		IPlugin _blotEditorPlugin; 
		/// <summary>
		/// Created by the field initializer, before the constructor body runs, so InitGod can use
		/// it straight away.
		/// </summary>
		tl.god_wrapper _god = new tl.god_wrapper();

		/// <summary>
		/// False from construction until InitGod ends, and again while an import or an analysis
		/// runs; the CanExecute checks of most commands read it.
		/// </summary>
		bool _godNotBusy;

		ImageVM _imageVM;
		ProtocolInfoVM _protocolInfoVM;
		ResultsVM _resultsVM;
		SettingsVM _settingsVM;		// used for settings that are neither stored in Settings, nor in Config
		/// <summary>
		/// Routes SelectedResult changes on ResultsVM to onResultSelected, which copies the
		/// selection into DetailStrip.
		/// </summary>
		PropertyObserver<ResultsVM> _resultsObserver;

		/// <summary>
		/// The strip shown in detail; set from the results selection, or from the strip under the
		/// mouse while the protocol pane is focused.
		/// </summary>
		GStrip _detailStrip;

		/// <summary>
		/// Reset on every image change; loaded and saved through file dialogs, and marked Dirty
		/// when it has unsaved edits.
		/// </summary>
		StripDescriptions _stripDescriptions;
		/// <summary>
		/// Holds, for each protocol/test pair, the highest blot and text version imported so far
		/// and the file it came from; AddBlot, AddBatch and AddText consult it to skip duplicate or
		/// older files.
		/// </summary>
		XMLVersionTable _versionTable;
		/// <summary>
		/// Filled from every blot XML passed to AddBlot, and handed to Export and to the QR code
		/// processor.
		/// </summary>
		LISCodesTable _LISCodesTable;
		Export _export;
		/// <summary>
		/// Run on each image change to read a blot type and name from the image.
		/// </summary>
		QRCodeProcessor _qrCode;

		/// <summary>
		/// Decides which pane is focused; the strip mouse handlers act only while it is protocol.
		/// </summary>
		FocusedArea _focusedArea;

		/// <summary>
		/// Copied into Export before each export and passed into reports; RunAnalysis refuses to
		/// start while it is blank.
		/// </summary>
		string _author;
		/// <summary>
		/// RunAnalysis sets this to false and then true, so the view gets two change notifications
		/// and moves focus to the author field even when the value was already true.
		/// </summary>
		bool _focusAuthor;

		public ResultsVM ResultsVM { get { return _resultsVM; } }
		public ImageVM ImageVM { get { return _imageVM; } }
		public ProtocolInfoVM ProtocolInfoVM { get { return _protocolInfoVM; } }
		public SettingsVM SettingsVM { get { return _settingsVM; } }

		GridLength _leftPanelWidth;
		/// <summary>
		/// Accepts star widths only, and stores the left share of the total in Settings; for
		/// example, left 1* and right 2* give 1 / (1 + 2) ≈ 0.333.
		/// </summary>
		public GridLength LeftPanelWidth
		{
			get
			{
				return _leftPanelWidth;
			}
			set
			{
				if(value.IsStar)
				{
					_leftPanelWidth = value;

					Settings.WindowPanelRatio = _leftPanelWidth.Value / (_leftPanelWidth.Value + _rightPanelWidth.Value);
				}
			}
		}

		GridLength _rightPanelWidth;
		/// <summary>
		/// Mirrors LeftPanelWidth; the stored ratio always has the left width in its numerator,
		/// whichever side changed.
		/// </summary>
		public GridLength RightPanelWidth
		{
			get
			{
				return _rightPanelWidth;
			}
			set
			{
				if(value.IsStar)
				{
					_rightPanelWidth = value;

					Settings.WindowPanelRatio = _leftPanelWidth.Value / (_leftPanelWidth.Value + _rightPanelWidth.Value);
				}
			}
		}

		public GStrip DetailStrip
		{
			get
			{
				return _detailStrip;
			}
			set
			{
				// Notifies only on a real change, so observers of DetailStrip are not triggered
				// again by repeated hover events on the same strip.
				if(_detailStrip != value)
				{
					_detailStrip = value;

					RaisePropertyChanged("DetailStrip");
				}
			}
		}

		/// <summary>
		/// Raises the change on every set, even when the value is the same.
		/// </summary>
		public bool GodNotBusy
		{
			get
			{
				return _godNotBusy;
			}
			set
			{
				_godNotBusy = value;

				RaisePropertyChanged("GodNotBusy");
			}
		}

		/// <summary>
		/// Queries _god on every read; on an error it calls the error handler and returns null, and
		/// AddBlot treats null as an unparseable version.
		/// </summary>
		public string GodVersion
		{
			get
			{
				try
				{
					return _god.version();
				}
				catch(tl.exported.error ex)
				{
					GodErrorHandler.HandleError(ex.code);
				}

				return null;
			}
		}

		public FocusedArea FocusedArea
		{
			get
			{
				return _focusedArea;
			}
			set
			{
				// Pushes IsFocused to both child view models, so at most one is focused: results
				// focuses ResultsVM, protocol focuses ImageVM, and any other value clears both.
				if(_focusedArea != value)
				{
					_focusedArea = value;

					ResultsVM.IsFocused = (_focusedArea == FocusedArea.results);
					ImageVM.IsFocused = (_focusedArea == FocusedArea.protocol);

					RaisePropertyChanged("FocusedArea");
				}
			}
		}

		public string Author
		{
			get
			{
				return _author;
			}
			set
			{
				if(_author != value)
				{
					_author = value;

					RaisePropertyChanged("Author");
				}
			}
		}

		/// <summary>
		/// Maps Protocol + Test, joined with no separator, to the conjugate attribute of the blot.
		/// AddBlot fills it, and the same instance is shared with ProtocolInfoVM and the QR code
		/// processor.
		/// </summary>
		Dictionary<string, string> _conjugateTable;

		public bool FocusAuthor
		{
			get { return _focusAuthor; }
			set { _focusAuthor = value; RaisePropertyChanged("FocusAuthor"); }
		}

		/// <summary>
		/// The objects that AddBlot, AddBatch and AddText use (version table, LIS codes, conjugate
		/// table), and SettingsVM, which supplies the log directory, are created before InitGod
		/// runs.
		/// </summary>
		public MainWindowVM()
		{
			// The "." catalog is resolved against the current working directory, not against the
			// folder of the executable.
			CompositionContainer container = new CompositionContainer(new DirectoryCatalog("."));
			_brightnessCorrection = 0.0;
			_contrastCorrection = 0.0;
			try
			{
				// A failed composition is swallowed: the window still opens, with the blot editor
				// command disabled.
				container.ComposeParts(this);
			}
			catch(CompositionException) { }

			_stripDescriptions = new StripDescriptions();
			_settingsVM = new SettingsVM();
			_versionTable = new XMLVersionTable();
			_LISCodesTable = new LISCodesTable();
			_conjugateTable = new Dictionary<string, string>();

			// the order of these statements seems important
			InitGod();

			// The migration runs while the HKLM value VersionTag2 is missing or not a string;
			// writing it as the first step makes later starts skip this block.
			ModifyRegistry RegKey = new ModifyRegistry();
			RegKey.SubKey = "SOFTWARE\\Galtevik\\Immunoblot";
			RegKey.BaseRegistryKey = Microsoft.Win32.Registry.LocalMachine;
			object val = RegKey.Read("VersionTag2");
			if (!(val is String))
			{
				// A user who is not an administrator cannot write HKLM, so that user only sees a
				// message, and the application is asked to shut down.
				if (!App.IsUserAdministrator())
				{
					TaskDialogLocalizedWrapper.ShowMessage(System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), Galtevik.Resources.ScannerCalibration.MessageScannerUpgrade, null, TaskDialogCommonButtons.OK, VistaTaskDialogIcon.Information);
					System.Windows.Application.Current.Shutdown();
				}
				else
				{
					// After the marker is written, the Scanner subtree and the
					// PRECALIBRATEDSCANNER value under Config are removed in HKLM, and then the
					// same two are removed in HKCU.
					RegKey.Write("VersionTag2", "1.5.0");
					RegKey.SubKey += "\\Scanner"; 
					RegKey.DeleteSubKeyTree();
					// SubKey is reset to the base path before each append, because appending to
					// the path that already ends in \Scanner would point at a nested key.
					RegKey.SubKey = "SOFTWARE\\Galtevik\\Immunoblot";
					RegKey.SubKey += "\\Config";
					RegKey.DeleteKey("PRECALIBRATEDSCANNER");
					RegKey.BaseRegistryKey = Microsoft.Win32.Registry.CurrentUser;
					RegKey.SubKey = "SOFTWARE\\Galtevik\\Immunoblot";
					RegKey.SubKey += "\\Scanner";
					RegKey.DeleteSubKeyTree();
					RegKey.SubKey = "SOFTWARE\\Galtevik\\Immunoblot";
					RegKey.SubKey += "\\Config";
					RegKey.DeleteKey("PRECALIBRATEDSCANNER");
				}
			}
			FocusAuthor = false;
			// Every child view model gets the same _god; ResultsVM also gets ImageVM's GStrips
			// collection, so both work on the same strips.
			_protocolInfoVM = new ProtocolInfoVM(_god);
			_protocolInfoVM.ConjugateTable = _conjugateTable;
			_imageVM = new ImageVM(_god, _protocolInfoVM);
			_resultsVM = new ResultsVM(_imageVM.GStrips, _protocolInfoVM, _settingsVM, _god, _stripDescriptions, _imageVM);
			_settingsVM.SetGod(_god);
			// Author is still null at this point, so each export method sets _export.Author again
			// just before it exports.
			_export = new Export()
			{
				Author = _author,
				LISCodesTable = _LISCodesTable,
				ProtocolInfoVM = this.ProtocolInfoVM,
				ResultsVM = this.ResultsVM
			};

			_resultsObserver = new PropertyObserver<ResultsVM>(_resultsVM);
			_resultsObserver.RegisterHandler(p => p.SelectedResult, onResultSelected);

			_qrCode = new QRCodeProcessor();

			// The view sends strip mouse events as messages whose payload should be a GStrip;
			// payloads of any other type are ignored by the handlers.
			App.Messenger.Register<Object>("Mouse over strip", MouseOverGstrip);
			App.Messenger.Register<Object>("Mouse enter strip", MouseEnterGstrip);
			App.Messenger.Register<Object>("Mouse leave strip", MouseLeaveGstrip);

			// The "Import batch" message runs the same flow as BatchImportCommand.
			App.Messenger.Register("Import batch", ImportBatch);

			// A stored ratio outside [0, 1] falls back to 1/3, which gives star widths of 0.333*
			// on the left and 0.667* on the right.
			if(Settings.WindowPanelRatio < 0.0 || 1.0 < Settings.WindowPanelRatio)
				Settings.WindowPanelRatio = 1.0 / 3.0;

			// These assignments go to the fields and bypass the setters, so restoring the layout
			// does not write Settings again.
			_leftPanelWidth = new GridLength(Settings.WindowPanelRatio, GridUnitType.Star);
			_rightPanelWidth = new GridLength(1 - Settings.WindowPanelRatio, GridUnitType.Star);
		}

		/// <summary>
		/// Each _god call has its own try block, so a failing step is reported without an owner
		/// window and the next step still runs. Batches are loaded after blots because AddBatch
		/// accepts a batch only when its protocol/test pair is already in the version table.
		/// </summary>
		public void InitGod()
		{
			try
			{
				// The trailing backslash is added here because _god receives the directory and the
				// prefix as separate arguments.
				_god.set_log_dir(SettingsVM.LogDir + @"\", SettingsVM.LogPrefix);
			}
			catch(tl.exported.error ex)
			{
				GodErrorHandler.HandleErrorWithoutOwner(ex.code);
			}

			try
			{
				_god.log_level = Settings.GodLogLevel;
			}
			catch(tl.exported.error ex)
			{
				GodErrorHandler.HandleErrorWithoutOwner(ex.code);
			}

			string configFilenameAndPath = Settings.ConfigFile;

			// if config file is not present, no way for the application run
			// must be the first thing after setting the log destination
			if(!File.Exists(configFilenameAndPath))
			{
				// A missing config file ends initialization early, but GodNotBusy is still set so
				// that the commands become usable.
				TaskDialogLocalizedWrapper.ShowMessage(null, Galtevik.Resources.AppErrorMessages.ConfigFileNotFound, Galtevik.Resources.AppErrorMessages.MessageBoxCaptionError, TaskDialogCommonButtons.OK, VistaTaskDialogIcon.Error);
				GodNotBusy = true;
				return;
			}

			// The blots, batches and texts folders and the calibration file are all expected
			// beside the config file.
			string dir = Path.GetDirectoryName(configFilenameAndPath);
			string blotDir = Path.Combine(dir, "blots");
			string batchDir = Path.Combine(dir, "batches");
			string textDir = Path.Combine(dir, "texts");
			string calibrationFile = Path.Combine(dir, "calibration.xml");

			// load the initial config from file
			try
			{
				_god.load_config(configFilenameAndPath);
			}
			catch(tl.exported.error ex)
			{
				GodErrorHandler.HandleErrorWithoutOwner(ex.code);
			}
			try
			{
				_god.load_calibration_reference(calibrationFile);
			}
			catch(tl.exported.error ex)
			{
				GodErrorHandler.HandleErrorWithoutOwner(ex.code);
			}

			if(Directory.Exists(blotDir))
			{
				string fileName = "";
				// One try block wraps the whole loop, so the first file that fails stops the
				// remaining files in this folder; fileName records which file was being read, for
				// the message.
				try
				{
					foreach(string file in Directory.GetFiles(blotDir, "*.xml"))
					{
						fileName = file;
						AddBlot(file);
					}
				}
				catch(tl.exported.error ex)
				{
					GodErrorHandler.HandleErrorWithoutOwner(ex.code);
				}
				catch(Exception)
				{
					// Other exceptions, such as I/O or XML parse errors, are shown with the path
					// of the file that failed.
					TaskDialogLocalizedWrapper.ShowMessage(null, Galtevik.Resources.AppErrorMessages.ParsingFileError + fileName, Galtevik.Resources.AppErrorMessages.MessageBoxCaptionError, TaskDialogCommonButtons.OK, VistaTaskDialogIcon.Error);
				}
			}
			else
			{
				TaskDialogLocalizedWrapper.ShowMessage(null, Galtevik.Resources.AppErrorMessages.BlotsFolderNotFound, Galtevik.Resources.AppErrorMessages.MessageBoxCaptionError, TaskDialogCommonButtons.OK, VistaTaskDialogIcon.Error);
			}

			if(Directory.Exists(batchDir))
			{
				string fileName = "";
				// Same pattern as the blots: the first failing batch stops the rest of this
				// folder.
				try
				{
					foreach(string file in Directory.GetFiles(batchDir, "*.xml"))
					{
						fileName = file;
						AddBatch(file);
					}
				}
				catch(tl.exported.error ex)
				{
					GodErrorHandler.HandleErrorWithoutOwner(ex.code);
				}
				catch(Exception)
				{
					TaskDialogLocalizedWrapper.ShowMessage(null, Galtevik.Resources.AppErrorMessages.ParsingFileError + fileName, Galtevik.Resources.AppErrorMessages.MessageBoxCaptionError, TaskDialogCommonButtons.OK, VistaTaskDialogIcon.Error);
				}
			}
			else
			{
				TaskDialogLocalizedWrapper.ShowMessage(null, Galtevik.Resources.AppErrorMessages.BatchesFolderNotFound, Galtevik.Resources.AppErrorMessages.MessageBoxCaptionError, TaskDialogCommonButtons.OK, VistaTaskDialogIcon.Error);
			}

			if(Directory.Exists(textDir))
			{
				string fileName = "";
				// Text files have only the general catch, and the message names the file that
				// failed.
				try
				{
					foreach(string file in Directory.GetFiles(textDir, "*.xml"))
					{
						fileName = file;
						AddText(file);
					}
				}
				catch(Exception)
				{
					TaskDialogLocalizedWrapper.ShowMessage(null, Galtevik.Resources.AppErrorMessages.ParsingFileError + fileName, Galtevik.Resources.AppErrorMessages.MessageBoxCaptionError, TaskDialogCommonButtons.OK, VistaTaskDialogIcon.Error);
				}
			}
			else
			{
				TaskDialogLocalizedWrapper.ShowMessage(null, Galtevik.Resources.AppErrorMessages.TextsFolderNotFound, Galtevik.Resources.AppErrorMessages.MessageBoxCaptionError, TaskDialogCommonButtons.OK, VistaTaskDialogIcon.Error);
			}

			// Reached after every folder has been handled, or has been reported as missing.
			GodNotBusy = true;
		}

		public void Closing(System.ComponentModel.CancelEventArgs e)
		{
			// Cancelling the CancelEventArgs keeps the window open when the user declines in the
			// not-saved dialog.
			if(!Proceed())
				e.Cancel = true;
		}

		double _brightnessCorrection = 0.0;

		double _contrastCorrection = 0.0;

		// resets the god
		// imports the selected blot
		// returns true on success, false otherwise
		public bool ImportBlotFile(string FileName)
		{
			// Requires the config file, because the copy goes to the blots folder beside it; the
			// copy is made only after AddBlot succeeds, so InitGod imports that file again on the
			// next start.
			try
			{
				// check file exists
				if(!File.Exists(FileName))
				{
					// The early returns happen before GodNotBusy is cleared, so its value is left
					// as it was.
					return false;
				}
				// get config file
				string configFilenameAndPath = Settings.ConfigFile;
				if(!File.Exists(configFilenameAndPath))
				{
					return false;
				}
				// get directory for import
				string dir = Path.GetDirectoryName(configFilenameAndPath);
				string blotDir = Path.Combine(dir, "blots");
				string fileName = Path.GetFileName(FileName);
				string filePath = Path.Combine(blotDir, fileName);
				GodNotBusy = false;
				// try importing blot
				if(AddBlot(FileName))
				{
					// if successful, copy file
					File.Copy(FileName, filePath, true);
					GodNotBusy = true;
					return true;
				}
			}
			catch(tl.exported.error ex)
			{
				// _god errors go through the handler that uses an owner window; all other
				// exceptions end silently with false.
				GodErrorHandler.HandleError(ex.code);
			}
			catch(Exception)
			{
			}
			// Every path that does not succeed, including AddBlot returning false, ends here with
			// GodNotBusy restored.
			GodNotBusy = true;
			return false;
		}

		// imports the selected batch
		// returns true on success, false otherwise
		public bool ImportBatchFile(string FileName)
		{
			// Works like ImportBlotFile, but the target is the batches folder and the import is
			// done by AddBatch.
			try
			{
				// check file exists
				if(!File.Exists(FileName))
				{
					return false;
				}
				// get config file
				string configFilenameAndPath = Settings.ConfigFile;
				if(!File.Exists(configFilenameAndPath))
				{
					return false;
				}
				// get directory for import
				string dir = Path.GetDirectoryName(configFilenameAndPath);
				string batchDir = Path.Combine(dir, "batches");
				string fileName = Path.GetFileName(FileName);
				string filePath = Path.Combine(batchDir, fileName);
				GodNotBusy = false;
				// try importing batch
				if(AddBatch(FileName))
				{
					// if successful, copy file
					File.Copy(FileName, filePath, true);
					GodNotBusy = true;
					return true;
				}
			}
			catch(tl.exported.error ex)
			{
				GodErrorHandler.HandleError(ex.code);
			}
			catch(Exception)
			{
			}
			GodNotBusy = true;
			return false;
		}

		// imports the selected file containing texts
		// returns true on success, false otherwise
		public bool ImportTextFile(string FileName)
		{
			// Works like ImportBlotFile with the texts folder, but GodNotBusy is never changed and
			// every exception simply gives false.
			try
			{
				// check file exists
				if(!File.Exists(FileName))
				{
					return false;
				}
				// get config file
				string configFilenameAndPath = Settings.ConfigFile;
				if(!File.Exists(configFilenameAndPath))
				{
					return false;
				}
				// get directory for import
				string dir = Path.GetDirectoryName(configFilenameAndPath);
				string textDir = Path.Combine(dir, "texts");
				string fileName = Path.GetFileName(FileName);
				string filePath = Path.Combine(textDir, fileName);
				// try importing text file
				if(AddText(FileName))
				{
					// if successful, copy file
					File.Copy(FileName, filePath, true);
					return true;
				}
			}
			catch(Exception)
			{
			}
			return false;
		}

		/// <summary>
		/// Parses the whole string and returns the InnerText of the first node that the XPath
		/// matches, or null when nothing matches; malformed XML throws from LoadXml.
		/// </summary>
		private string ParseXmlNodeValue(string xml_, string xpath_)
		{
			// Create XmlDocument object
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(xml_);

			XmlNode node = xmlDocument.SelectSingleNode(xpath_);
			if(node != null)
				return node.InnerText;

			return null;
		}

		/// <summary>
		/// Returns null when either the node or the attribute is missing, so callers cannot tell
		/// the two cases apart.
		/// </summary>
		private string ParseXmlNodeAttribute(string xml_, string xpath_, string attribute_)
		{
			// Create XmlDocument object
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(xml_);

			XmlNode node = xmlDocument.SelectSingleNode(xpath_);
			if(node != null)
			{
				if(node.Attributes[attribute_] != null)
					return node.Attributes[attribute_].Value;
				else
					return null;
			}
			return null;
		}

		//////////////////////////////////////////////////////////////////////////
		// import methods
		//////////////////////////////////////////////////////////////////////////

		// returns true if import succeeds
		// return false if import is skipped, due to an older version
		// or if an error occurs
		private bool AddBlot(string BlotFileName)
		{
			Version godMaxSupportedVersion;
			// A null or malformed version from _god gives 1.0 as the highest supported version, so
			// any blot newer than 1.0 is then rejected.
			if(!Version.TryParse(GodVersion, out godMaxSupportedVersion))
			{
				// if we cant parse version, set it to a lower version number
				godMaxSupportedVersion = new Version(1,0);
			}

			using(StreamReader sr = new StreamReader(BlotFileName))
			{
				String xml = sr.ReadToEnd();

				sr.Close();

				// LIS codes are read before any version check, so blots that are later skipped
				// still add their codes.
				_LISCodesTable.ParseBlotXml(xml);

				// get blot version info from the header
				String Protocol;
				String Test;
				Version BlotVersion;
				_versionTable.ParseBlotXml(xml, out Protocol, out Test, out BlotVersion);

				// check if protocol version can be supported by this god
				Version immunoblotVersion;
				// A file with no readable immunoblot version attribute is skipped silently, with
				// no message.
				if(!Version.TryParse(ParseXmlNodeAttribute(xml, "test_line_clinical_diagnostics/immunoblot", "version"), out immunoblotVersion))
				{
					return false;
				}
				// check if protocol version can be supported by this god
				if(immunoblotVersion > godMaxSupportedVersion)
				{
					TaskDialogLocalizedWrapper.ShowMessage(null, Protocol + " " + Test + Environment.NewLine + Galtevik.Resources.AppErrorMessages.ImmunoblotVersionError, Galtevik.Resources.AppErrorMessages.MessageBoxCaptionError, TaskDialogCommonButtons.OK, VistaTaskDialogIcon.Error);
					return false;
				}

				Version bTestSupportedVersion;
				String bTestFile;
				// Imports when the pair is unknown or the file is newer; example: with 1.3
				// recorded, a 1.4 file is imported, while 1.3 or 1.2 falls through to false.
				if(!_versionTable.GetBlotVersionAndFile(Protocol, Test, out bTestSupportedVersion, out bTestFile)
					|| bTestSupportedVersion < BlotVersion)
				{
					// blot not previously imported, or imported with lower version
					_god.import_blots(xml);

					// Takes the conjugate from the first blot element; it may be null, and null is
					// stored as it is.
					string conjugate = ParseXmlNodeAttribute(xml, "test_line_clinical_diagnostics/immunoblot/blots/blot", "conjugate");
					
					_conjugateTable[Protocol + Test] = conjugate;

					// Recorded only after a successful import, so a failed import_blots leaves the
					// table unchanged.
					_versionTable.SetBlotVersionAndFile(Protocol, Test, BlotVersion, BlotFileName);
					return true;
				}
			}

			// blot was previously imported, with
			// supported version higher or equal to current blot version
			return false;
		}

		// returns true if the batch is added
		// in that case a copy of the batch is made in the config/batches folder
		// returns false either if there is a previously imported batch
		// or if an error occurs
		private bool AddBatch(String BatchFileName)
		{
			using(StreamReader sr = new StreamReader(BatchFileName))
			{
				String xml = sr.ReadToEnd();

				sr.Close();

				// get batch version info from the header
				String Protocol = ParseXmlNodeAttribute(xml, "test_line_clinical_diagnostics/immunoblot/blots/blot", "protocol");
				String Test = ParseXmlNodeAttribute(xml, "test_line_clinical_diagnostics/immunoblot/blots/blot", "name");

				Version bTestSupportedVersion;
				String bTestFile;
				if(!_versionTable.GetBlotVersionAndFile(Protocol, Test, out bTestSupportedVersion, out bTestFile))
				{
					// blot for this batch has not been imported
					return false;
				}

				// batch can be imported
				// if a previous one exists, it is replaced
				_god.import_batch(xml);
			}
			return true;
		}

		// returns true if the text file is added
		// returns false either if there is a higher version text file previously imported
		// or if an error occurs
		private bool AddText(String TextFileName)
		{
			using(StreamReader sr = new StreamReader(TextFileName))
			{
				String xml = sr.ReadToEnd();

				sr.Close();
				
				String Protocol;
				String Test;
				Version TextVersion;
				_versionTable.ParseTextXml(xml, out Protocol, out Test, out TextVersion);

				// if same protocol, test and version is already imported, return false
				Version tTestSupportedVersion;
				String tTestFile;
				if(!_versionTable.GetTextVersionAndFile(Protocol, Test, out tTestSupportedVersion, out tTestFile)
					|| tTestSupportedVersion < TextVersion)
				{
					// import text file in the TextTable
					TextTable.Parse(xml);

					_versionTable.SetTextVersionAndFile(Protocol, Test, TextVersion, TextFileName);
					return true;
				}
			}
			return false;
		}

		//////////////////////////////////////////////////////////////////////////
		// import commands
		//////////////////////////////////////////////////////////////////////////
		void ImportBatch()
		{
			// ToList takes a copy, so RefreshBatches calls later on do not change this snapshot.
			List<string> oldBatches = ProtocolInfoVM.ProtocolBatches.ToList();
			string oldSelectedBatch = ProtocolInfoVM.SelectedBatch;
			BatchImportVM data = new BatchImportVM();

			data.ProtocolType = ProtocolInfoVM.SelectedType;
			if(ProtocolInfoVM.SelectedName != null)
			{
				data.ProtocolName = ProtocolInfoVM.SelectedName.Name;
			}
			// notify editor
			App.Messenger.NotifyColleagues("Display batch import dialog", data);

			// only import if not cancelled
			if(data.FilesToImport != null)
			{
				// import one by one
				foreach(var fileName in data.FilesToImport)
				{
					// Each file is reported on its own, so importing three files can show three
					// message boxes.
					if(ImportBatchFile(fileName))
					{
						// if import was successful,
						// update interface
						ProtocolInfoVM.RefreshBatches();
						TaskDialogLocalizedWrapper.ShowMessage(System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
							Galtevik.Resources.Resources.ImportBatchOk,
							null,
							TaskDialogCommonButtons.OK,
							VistaTaskDialogIcon.Information);
					}
					else
					{
						// if import failed,  display error message
						TaskDialogLocalizedWrapper.ShowMessage(System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
							System.IO.Path.GetFileName(fileName) + ": " + Galtevik.Resources.AppErrorMessages.ImportFailed,
							Galtevik.Resources.AppErrorMessages.MessageBoxCaptionError,
							TaskDialogCommonButtons.OK,
							VistaTaskDialogIcon.Error);
					}
				}
			}

			// find newly imported batch to select
			// LINQ takes first batch from newly imported batches
			var newBatches = ProtocolInfoVM.ProtocolBatches.Except(oldBatches).ToList();
			string selectBatch = newBatches.FirstOrDefault();
			// if nothing was imported
			if(selectBatch == null)
			{
				// select previously selected batch if it exists
				if(oldSelectedBatch != Galtevik.Resources.Resources.ImportBatchComboText)
				{
					selectBatch = oldSelectedBatch;
				}
			}
			// asynchronous selection of batch
			System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
				System.Windows.Threading.DispatcherPriority.Background,
				new Action(() =>
				{
					ProtocolInfoVM.SelectedBatch = selectBatch;
				}
			));
		}

		void UpdateBlots()
		{
			// Passes this view model and the version table to the dialog's view model; the dialog
			// itself is shown by whichever colleague handles the message.
			BlotUpdateVM data = new BlotUpdateVM(this, _versionTable);

			// notify editor
			App.Messenger.NotifyColleagues("Display blot update dialog", data);
		}

		void RunAnalysis()
		{
			// If the author dialog leaves the name blank, the analysis does not start, and focus
			// is sent to the author field.
			if(String.IsNullOrWhiteSpace(Author))
			{
				AuthorWindowVM awvm = new AuthorWindowVM();
				App.Messenger.NotifyColleagues("Display author dialog", awvm);
				Author = awvm.Name;
				if(String.IsNullOrWhiteSpace(Author))
				{
					FocusAuthor = false;
					FocusAuthor = true;
					return;
				}
			}

			while(LogFolderManager.NumLogFolders >= LogFolderManager.MaxNumLogFolders && LogFolderManager.DeleteOldestLogFolder());
			// When no folder is created, _god keeps logging to its previous directory.
			var folder = LogFolderManager.CreateNewLogFolder();
			if(folder != null)
			{
				try
				{
					_god.set_log_dir(folder + @"\", SettingsVM.LogPrefix);
				} catch(tl.exported.error ex)
				{
					GodErrorHandler.HandleErrorWithoutOwner(ex.code);
				}
			}

			BackgroundWorker worker = new BackgroundWorker();
			// The dispatcher is captured on the calling UI thread, so the worker thread can use it
			// to run UI updates.
			Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
			GodNotBusy = false;
			// Disposed in RunWorkerCompleted, so the wait cursor stays for the whole background
			// run.
			WaitCursor w = new WaitCursor();

			worker.DoWork += delegate
			{
				try
				{
					// Each stage runs only if _god has not reached it yet, so a repeated run
					// continues from where _god stands; Invoke blocks until the UI update has
					// finished before the next stage starts.
					if(_god.current_stage < tl.exported.stage.strip_area_locked)
					{
						_god.run_until(tl.exported.stage.strip_area_locked);
						
						dispatcher.Invoke(new Action(() =>
							{
								_imageVM.PlaceBBox();
							}
						));
					}

					if(_god.current_stage < tl.exported.stage.strips_separated)
					{
						_god.run_until(tl.exported.stage.strips_separated);

						dispatcher.Invoke(new Action(() =>
							{
								_imageVM.PlaceGStrips();
							}
						));
					}

					if(_god.current_stage < tl.exported.stage.all_done)
					{
						_god.run_until(tl.exported.stage.all_done);

						dispatcher.Invoke(new Action(() =>
							{
								// The selection is cleared before the new results are added.
								ResultsVM.SelectedResult = null;
								ResultsVM.AddResults();
								if(ResultsVM.AntigenWarning)
								{
									// The invariant culture has an empty name, and in that case
									// en-US is used to look up the warning text.
									string culture = String.IsNullOrEmpty(CultureInfo.CurrentCulture.Name) ? "en-US" : CultureInfo.CurrentCulture.Name;
									ImageVM.AntigenWarningMessage = TextTable.GetText(_protocolInfoVM.SelectedType, _protocolInfoVM.SelectedName.Name, _protocolInfoVM.SelectedName.Name + ".warning", culture);
								}
								FocusedArea = FocusedArea.results;
								// hack-UI, why is this not automagic?
								ResultsVM.IsFocused = false;
								ResultsVM.IsFocused = true;
							}
						));
					}
				}
				catch(tl.exported.error ex)
				{
					// _god errors are handled inside the worker and not thrown again, so e.Error
					// in the completion handler is null for them.
					dispatcher.Invoke(new Action(() =>
						{
							GodErrorHandler.HandleError(ex.code);
						}
					));
				}
			};

			// The wait cursor is disposed and the god released after any outcome, including errors
			// caught above; any other error the worker ended with is shown.
			worker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs e)
			{
				dispatcher.Invoke(new Action(() =>
					{
						w.Dispose();
						if(e.Error != null)
						{
							TaskDialogLocalizedWrapper.ShowMessage(null, e.Error.Message, Galtevik.Resources.AppErrorMessages.MessageBoxCaptionError, TaskDialogCommonButtons.OK, VistaTaskDialogIcon.Error);
						}
					}
				));
				GodNotBusy = true;
			};

			worker.RunWorkerAsync();
		}

		#region Commands
		/// <summary>
		/// Each command is created on the first read of its property and reused afterwards; its
		/// CanExecute reads the current state every time it is queried.
		/// </summary>
		RelayCommand _loadImageCommand;
		public ICommand LoadImageCommand
		{
			get
			{
				return _loadImageCommand ?? (_loadImageCommand = new RelayCommand( () => { LoadImage(); }, () => { return GodNotBusy; } ));
			}
		}

		RelayCommand _scanImageCommand;
		public ICommand ScanImageCommand
		{
			get
			{
				return _scanImageCommand ?? (_scanImageCommand = new RelayCommand( () => { ScanImage(); }, () => { return GodNotBusy; } ));
			}
		}

		RelayCommand _saveImageCommand;
		public ICommand SaveImageCommand
		{
			get
			{
				// Enabled whenever an image is present, whatever the value of GodNotBusy.
				return _saveImageCommand ?? (_saveImageCommand = new RelayCommand( () => { _imageVM.Save(); }, () => { return _imageVM.ImageState != ImageVM.EImageState.None; } ));
			}
		}

		RelayCommand _saveReportCommand;
		public ICommand SaveReportCommand
		{
			get
			{
				// The four report commands share one rule: a results state other than None, not
				// busy, and at least one result.
				return _saveReportCommand ?? (_saveReportCommand = new RelayCommand( () => { SaveReport(); }, () => { return ResultsVM.ResultsState != ResultsVM.EResultsState.None && GodNotBusy && ResultsVM.Results.Count > 0; } ));
			}
		}

		RelayCommand _saveIndividualReportCommand;
		public ICommand SaveIndividualReportCommand
		{
			get
			{
				return _saveIndividualReportCommand ?? (_saveIndividualReportCommand = new RelayCommand( () => { SaveReport(true); }, () => { return ResultsVM.ResultsState != ResultsVM.EResultsState.None && GodNotBusy && ResultsVM.Results.Count > 0; } ));
			}
		}

		RelayCommand _printReportCommand;
		public ICommand PrintReportCommand
		{
			get
			{
				return _printReportCommand ?? (_printReportCommand = new RelayCommand( () => { PrintReport(); }, () => { return ResultsVM.ResultsState != ResultsVM.EResultsState.None && GodNotBusy && ResultsVM.Results.Count > 0; } ));
			}
		}

		RelayCommand _printIndividualReportCommand;
		public ICommand PrintIndividualReportCommand
		{
			get
			{
				return _printIndividualReportCommand ?? (_printIndividualReportCommand = new RelayCommand( () => { PrintReport(true); }, () => { return ResultsVM.ResultsState != ResultsVM.EResultsState.None && GodNotBusy && ResultsVM.Results.Count > 0; } ));
			}
		}

		RelayCommand _loadDescriptionsCommand;
		public ICommand LoadDescriptionsCommand
		{
			get
			{
				// Loading descriptions needs a protocol type to be selected.
				return _loadDescriptionsCommand ?? (_loadDescriptionsCommand = new RelayCommand( () => { LoadDescriptions(); }, () => { return ProtocolInfoVM.SelectedType != null; } ));
			}
		}

		RelayCommand _saveDescriptionsCommand;
		public ICommand SaveDescriptionsCommand
		{
			get
			{
				return _saveDescriptionsCommand ?? (_saveDescriptionsCommand = new RelayCommand( () => { SaveDescriptions(); }, () => { return _stripDescriptions.Descriptions.Count > 0; } ));
			}
		}

		RelayCommand _runAnalysisCommand;
		public ICommand RunAnalysisCommand
		{
			get
			{
				// Needs an image, and either a selected batch or a protocol with no batches, and
				// must not be busy.
				return _runAnalysisCommand ?? (_runAnalysisCommand = new RelayCommand( () => { RunAnalysis(); }, () => { return ImageVM.ImageState != ImageVM.EImageState.None && (ProtocolInfoVM.SelectedBatch != null || ProtocolInfoVM.HasBatches == false) && GodNotBusy; } ));
			}
		}

		RelayCommand _batchImportCommand;
		public ICommand BatchImportCommand
		{
			get
			{
				return _batchImportCommand ?? (_batchImportCommand = new RelayCommand(() => { ImportBatch(); }, () => { return GodNotBusy; }));
			}
		}

		RelayCommand _blotUpdateCommand;
		public ICommand BlotUpdateCommand
		{
			get
			{
				return _blotUpdateCommand ?? (_blotUpdateCommand = new RelayCommand( () => { UpdateBlots(); }, () => { return GodNotBusy; } ));
			}
		}

		RelayCommand _blotEditorCommand;
		public ICommand BlotEditorCommand
		{
			get
			{
				// The plugin window is owned by the active window; CanExecute keeps this from
				// running while _blotEditorPlugin is null.
				return _blotEditorCommand ?? (_blotEditorCommand = new RelayCommand( () => 
						{
							Window pluginWindow = _blotEditorPlugin.PluginWindow;
							pluginWindow.Owner = System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
							pluginWindow.Show();
						},
						() =>
						{
							return GodNotBusy && _blotEditorPlugin != null;
						}
				));
			}
		}

		RelayCommand _activationCommand;
		public ICommand ActivationCommand
		{
			get
			{
				// Has no CanExecute, so it is always enabled, even while busy.
				return _activationCommand ?? (_activationCommand = new RelayCommand( () => 
						{
							ActivationVM data = new ActivationVM(new Activation());
							App.Messenger.NotifyColleagues("Display activation dialog", data);
						}
				));
			}
		}

		RelayCommand _exportToLISCommand;
		public ICommand ExportToLISCommand
		{
			get
			{
				// Same rule as the report commands, and Settings.EnableExport must also be on.
				return _exportToLISCommand ?? (_exportToLISCommand = new RelayCommand(() => { ExportToLIS(); }, () => { return ResultsVM.ResultsState != ResultsVM.EResultsState.None && GodNotBusy && ResultsVM.Results.Count > 0 && Settings.EnableExport; }));
			}
		}

		RelayCommand _exportToCSVCommand;
		public ICommand ExportToCSVCommand
		{
			get
			{
				return _exportToCSVCommand ?? (_exportToCSVCommand = new RelayCommand(() => { ExportToCSV(); }, () => { return ResultsVM.ResultsState != ResultsVM.EResultsState.None && GodNotBusy && ResultsVM.Results.Count > 0; }));
			}
		}

		RelayCommand _exportToXLSXCommand;
		public ICommand ExportToXLSXCommand
		{
			get
			{
				return _exportToXLSXCommand ?? (_exportToXLSXCommand = new RelayCommand(() => { ExportToXls(); }, () => { return ResultsVM.ResultsState != ResultsVM.EResultsState.None && GodNotBusy && ResultsVM.Results.Count > 0; }));
			}
		}

		public Visibility ShowExportCSVMenuItem
		{
			get
			{
				return Settings.ShowExportCSVInMenu ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		public Visibility ShowExportXLSXMenuItem
		{
			get
			{
				return Settings.ShowExportCSVInMenu ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		RelayCommand _exitCommand;
		public ICommand ExitCommand
		{
			get
			{
				return _exitCommand ?? (_exitCommand = new RelayCommand( () => { Exit(); } ));
			}
		}
		#endregion Commands

		void onResultSelected(ResultsVM r)
		{
			// Called by the property observer each time ResultsVM.SelectedResult changes,
			// including when it is set to null.
			DetailStrip = r.SelectedResult;
		}

		void MouseOverGstrip(Object o)
		{
			GStrip gstrip = o as GStrip;
			// Hovering changes the detail strip only while the protocol pane is focused.
			if(gstrip != null && FocusedArea == FocusedArea.protocol)
			{
				DetailStrip = gstrip;
			}
		}

		void MouseEnterGstrip(Object o)
		{
			GStrip gstrip = o as GStrip;
			if(gstrip != null && FocusedArea == FocusedArea.protocol)
			{
				// Setting the selection also updates DetailStrip through the results observer.
				ResultsVM.SelectedResult = gstrip;
			}
		}

		void MouseLeaveGstrip(Object o)
		{
			if(o is GStrip && FocusedArea == FocusedArea.protocol)
			{
				ResultsVM.SelectedResult = null;
			}
		}

		void LoadDescriptions()
		{
			// Cancel aborts the load, Yes saves first (even if the save dialog is then cancelled,
			// the load still goes on), and No discards the unsaved edits.
			if(_stripDescriptions.Synch == DescriptionSynchState.Dirty)
			{
				TaskDialogSimpleResult result = TaskDialogLocalizedWrapper.ShowMessage(System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), 
					Galtevik.Resources.Resources.StripDescriptionSavePrompt, 
					Galtevik.Resources.Resources.StripDescriptionSavePromptCaption, 
					TaskDialogCommonButtons.YesNoCancel);
				if(result == TaskDialogSimpleResult.Cancel)
					return;
				if(result == TaskDialogSimpleResult.Yes)
					SaveDescriptions();
			}

			var dlg = new System.Windows.Forms.OpenFileDialog()
			{
				Title = Galtevik.Resources.Resources.StripDescriptionFileDlgTitle,
				Filter = Galtevik.Resources.Resources.StripDescriptionFileFilter,
				InitialDirectory = Settings.DescriptionsFileDialogPath,
				RestoreDirectory = true,
			};

			if(dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				// The folder is remembered before loading, so it is kept even when the load fails.
				Settings.DescriptionsFileDialogPath = Path.GetDirectoryName(dlg.FileName);
				try
				{
					_stripDescriptions.LoadXml(dlg.FileName);

					ResultsVM.UpdateDescriptions();
				}
				catch(Exception e)
				{
					TaskDialogLocalizedWrapper.ShowMessage(System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), 
						e.Message, Galtevik.Resources.AppErrorMessages.MessageBoxCaptionError, TaskDialogCommonButtons.OK, VistaTaskDialogIcon.Error);
				}
			}
		}

		void SaveDescriptions()
		{
			var dlg = new System.Windows.Forms.SaveFileDialog()
			{
				Title = Galtevik.Resources.Resources.StripDescriptionFileDlgTitle,
				Filter = Galtevik.Resources.Resources.StripDescriptionFileFilter,
				InitialDirectory = Settings.DescriptionsFileDialogPath,
				RestoreDirectory = true
			};

			if(dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				// The extension check ignores case; example: "notes.txt" becomes "notes.txt.xml",
				// while "Notes.XML" is kept as it is.
				if(Path.GetExtension(dlg.FileName).ToLowerInvariant() != ".xml")
				{
					dlg.FileName += ".xml";
				}
				Settings.DescriptionsFileDialogPath = Path.GetDirectoryName(dlg.FileName);
				try
				{
					_stripDescriptions.SaveXml(dlg.FileName);
				}
				catch(Exception e)
				{
					TaskDialogLocalizedWrapper.ShowMessage(System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), e.Message, Galtevik.Resources.AppErrorMessages.MessageBoxCaptionError, TaskDialogCommonButtons.OK, VistaTaskDialogIcon.Error);
				}
			}
		}

		void ExportToLIS()
		{
			try
			{ 
				// Author is refreshed here because Export received null at construction; any
				// exception is replaced by the generic LIS error message.
				_export.Author = Author;
				_export.ExportToLis();
			}
			catch(Exception)
			{
				TaskDialogLocalizedWrapper.ShowMessage(System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), Galtevik.Resources.AppErrorMessages.LISExportError, Galtevik.Resources.AppErrorMessages.MessageBoxCaptionError, TaskDialogCommonButtons.OK, VistaTaskDialogIcon.Error);
			}
		}

		void ExportToXls()
		{
			var dlg = new System.Windows.Forms.SaveFileDialog()
			{
				Title = Galtevik.Resources.Resources.ExportCSVFileDlgTitle,
				Filter = Galtevik.Resources.Resources.ExportXLSFileFilter,
				InitialDirectory = Settings.ReportFileDialogPath,
				RestoreDirectory = true
			};

			if(dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				// Same extension rule as the other save dialogs: anything other than .xlsx gets
				// ".xlsx" appended.
				if(Path.GetExtension(dlg.FileName).ToLowerInvariant() != ".xlsx")
				{
					dlg.FileName += ".xlsx";
				}
				Settings.ReportFileDialogPath = Path.GetDirectoryName(dlg.FileName);
				using(new WaitCursor())
				{
					try
					{
						_export.Author = Author;
						_export.ExportToXlsx(dlg.FileName);
					}
					catch(Exception e)
					{
						TaskDialogLocalizedWrapper.ShowMessage(System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), e.Message, Galtevik.Resources.AppErrorMessages.MessageBoxCaptionError, TaskDialogCommonButtons.OK, VistaTaskDialogIcon.Error);
					}
				}
			}
		}

		void ExportToCSV()
		{
			var dlg = new System.Windows.Forms.SaveFileDialog()
			{
				Title = Galtevik.Resources.Resources.ExportCSVFileDlgTitle,
				Filter = Galtevik.Resources.Resources.ExportCSVFileFilter,
				InitialDirectory = Settings.ReportFileDialogPath,
				RestoreDirectory = true
			};

			if(dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				// Any extension other than .csv gets ".csv" appended, and the chosen folder is
				// reused by the report dialogs too.
				if(Path.GetExtension(dlg.FileName).ToLowerInvariant() != ".csv")
				{
					dlg.FileName += ".csv";
				}
				Settings.ReportFileDialogPath = Path.GetDirectoryName(dlg.FileName);
				using(new WaitCursor())
				{
					try
					{
						_export.Author = Author;
						_export.ExportToCsv(dlg.FileName);
					}
					catch(Exception e)
					{
						TaskDialogLocalizedWrapper.ShowMessage(System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), e.Message, Galtevik.Resources.AppErrorMessages.MessageBoxCaptionError, TaskDialogCommonButtons.OK, VistaTaskDialogIcon.Error);
					}
				}
			}
		}

		void PrintReport(bool individual_=false)
		{
			// By default the report covers all results; the individual variant lets the user
			// choose a subset in a dialog, and closing that dialog unconfirmed ends the method.
			List<GStrip> selection = new List<GStrip>(ResultsVM.Results.AsEnumerable());
			if(individual_)
			{
				var data = new StripSubset(ResultsVM.Results.AsEnumerable());
				App.Messenger.NotifyColleagues("Display strip subset dialog", data);
				if(!data.Confirmed) return;
				selection = data.Selection;

			}
			var pd = new System.Windows.Forms.PrintDialog();

			if(pd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				try
				{
					// A fixed Immunoblot folder under the temp path is handed to the report as its
					// TempPath, and it is deleted after printing or when no renderer comes back.
					string tempFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), @"Immunoblot\");
					System.IO.Directory.CreateDirectory(tempFolder);
					var documentRenderer = CreatePdfReport(individual_, selection, tempFolder).DocumentRenderer;
					if(documentRenderer == null)
					{
						System.IO.Directory.Delete(tempFolder, true);
						return;
					}
					var printDocument = new MigraDoc.Rendering.Printing.MigraDocPrintDocument(documentRenderer)
					{
						PrinterSettings = pd.PrinterSettings
					};
					printDocument.Print();
					// Setting Printed is part of what lets Proceed skip the not-saved prompt.
					ResultsVM.Printed = true;
					System.IO.Directory.Delete(tempFolder, true);
				}
				catch(Exception e)
				{
					TaskDialogLocalizedWrapper.ShowMessage(System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), e.Message, Galtevik.Resources.AppErrorMessages.MessageBoxCaptionError, TaskDialogCommonButtons.OK, VistaTaskDialogIcon.Error);
				}
			}
		}

		void SaveReport(bool individual_=false)
		{
			List<GStrip> selection = new List<GStrip>(ResultsVM.Results.AsEnumerable());
			if(individual_)
			{
				var data = new StripSubset(ResultsVM.Results.AsEnumerable());
				App.Messenger.NotifyColleagues("Display strip subset dialog", data);
				if(!data.Confirmed) return;
				selection = data.Selection;
			}

			var dlg = new System.Windows.Forms.SaveFileDialog()
			{
				Title = Galtevik.Resources.Resources.ReportFileDlgTitle,
				Filter = Galtevik.Resources.Resources.ReportFileFilter,
				InitialDirectory = Settings.ReportFileDialogPath,
				RestoreDirectory = true
			};

			if(dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				if(Path.GetExtension(dlg.FileName).ToLowerInvariant() != ".pdf")
				{
					dlg.FileName += ".pdf";
				}
				Settings.ReportFileDialogPath = Path.GetDirectoryName(dlg.FileName);
				using(new WaitCursor())
				{
					try
					{
						// create temporary folder
						string tempFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), @"Immunoblot\");
						System.IO.Directory.CreateDirectory(tempFolder);
						var pdfDocumentRenderer = CreatePdfReport(individual_, selection, tempFolder);
						pdfDocumentRenderer.Save(dlg.FileName);
						// Marked as saved before the optional viewer is opened, so a failure to
						// start the viewer does not reset the flag.
						ResultsVM.Saved = true;
						if(Settings.OpenPdf)
						{
							// Opens the saved PDF with whatever program the shell associates with
							// the file.
							System.Diagnostics.Process.Start(dlg.FileName);
						}
						// delete temporary folder
						System.IO.Directory.Delete(tempFolder, true);
					}
					catch(Exception e)
					{
						TaskDialogLocalizedWrapper.ShowMessage(System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), e.Message, Galtevik.Resources.AppErrorMessages.MessageBoxCaptionError, TaskDialogCommonButtons.OK, VistaTaskDialogIcon.Error);
					}
				}

			}
		}

		MigraDocCore.Rendering.PdfDocumentRenderer CreatePdfReport(bool individual_, List<GStrip> selection, string tempPath)
		{
			// The last argument is true when the image has no calibration parameters; the test
			// list is copied so the report keeps its own list.
			var report = new Report(ProtocolInfoVM.SelectedType, ProtocolInfoVM.SelectedName, new List<string>(ProtocolInfoVM.ProtocolTests), ProtocolInfoVM.SelectedBatch, selection, Author, !_imageVM.HasCalibrationParams);
			report.TempPath = tempPath;
			// The image file is attached only for loaded or saved images, not for a scanned image.
			if(_imageVM.ImageState == ImageVM.EImageState.Loaded || _imageVM.ImageState == ImageVM.EImageState.Saved)
			{
				report.ImageFile = _imageVM.Filename;
			}
			// The thresholds are read from _god, so they reflect the most recent analysis run.
			report.LastBorderlineThreshold = _god.last_borderline_th();
			report.LastPositiveThreshold = _god.last_positive_th();

			if(individual_)
			{
				report.IndividualFancy();
			} else
			{
				report.OverallFancy();
			}

			var pdfDocumentRenderer = new MigraDocCore.Rendering.PdfDocumentRenderer(true)
			{
				Document = report.Document
			};

			// The document is rendered before it is returned, so callers can save it or print it
			// straight away.
			pdfDocumentRenderer.RenderDocument();

			return pdfDocumentRenderer;
		}

		void LoadImage()
		{
			// Proceed runs first, and the && stops the load dialog from opening when the user
			// declines.
			if(Proceed() && _imageVM.Load())
			{
				onImageChange();
			}
		}

		void ScanImage()
		{
			if(Proceed() && _imageVM.Scan())
			{
				onImageChange();
			}
		}

		void onImageChange()
		{
			// Descriptions and results are cleared, and the protocol type is reset, before the QR
			// code is read.
			_stripDescriptions.Reset();
			ResultsVM.Reset();

			// a new image loaded, force the user to specify the protocol type
			ProtocolInfoVM.SelectedType = null;

			// do a lot of stuff
			try
			{
				_qrCode.Process(ImageVM, _LISCodesTable, _conjugateTable);

				// When either QR value is blank, no selection is made and no warning is shown, so
				// the type stays null.
				if(!String.IsNullOrWhiteSpace(_qrCode.BlotType) && !String.IsNullOrWhiteSpace(_qrCode.BlotName))
				{
					if(!ProtocolInfoVM.ProtocolTypes.Contains(_qrCode.BlotType))
					{
						// if the blot type from the qrcode can not be found amongst the blots imported
						throw new QRCodeException();
					}

					// The type is set before the name lookup, which then searches
					// ProtocolInfoVM.ProtocolNames.
					ProtocolInfoVM.SelectedType = _qrCode.BlotType;

					ProtocolName blotName = ProtocolInfoVM.ProtocolNames.FirstOrDefault(pn => pn.Name == _qrCode.BlotName);

					if(blotName == null)
					{
						// if the blot name from the qrcode can not be found amongst the blots imported
						throw new QRCodeException();
					}

					ProtocolInfoVM.SelectedName = blotName;
				}
            }
            catch (QRCodeException)
            {
                TaskDialogLocalizedWrapper.ShowMessage(System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive),
                    Galtevik.Resources.AppErrorMessages.QRCodeNotParsed,
                    Galtevik.Resources.AppErrorMessages.MessageBoxCaptionError, TaskDialogCommonButtons.OK,
                    VistaTaskDialogIcon.Warning);
                // A failed match clears any type that was already set, so the user has to choose
                // one by hand.
                ProtocolInfoVM.SelectedType = null;
            }
        }

		void Exit()
		{
			// Closes the main window; leaving the application this way does not bypass any close
			// handling the window has.
			App.Current.MainWindow.Close();
		}

		bool Proceed()
		{
			// && binds tighter than ||: the prompt appears for a scanned image, or when results
			// exist and are unsaved, unprinted, or unexported while export is enabled; example:
			// saved but not printed prompts, while saved and printed with export off does not.
			if(_imageVM.ImageState == ImageVM.EImageState.Scanned ||
				ResultsVM.Results.Count > 0 && ((!ResultsVM.Saved || !ResultsVM.Printed) || (Settings.EnableExport && !ResultsVM.Exported)))
			{
				NotSavedVM result = new NotSavedVM(this);
				App.Messenger.NotifyColleagues("Display not saved dialog", result);
				// The dialog's handler sets result.Proceed, and that value decides whether the
				// caller goes on.
				return result.Proceed;
			}
			return true;
		}
	}
}
