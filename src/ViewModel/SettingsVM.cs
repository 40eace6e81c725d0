/*
 * Backs a WPF settings dialog. It edits application settings, writes them to the settings store
 * and the logging library wrapper, and can run a scanner calibration on a background worker. Each
 * editable value is a pending field paired with a dirty flag. The getter shows the pending value
 * while the flag is set and the stored setting otherwise. Submit writes only flagged values and
 * then calls Reset, which clears every flag so getters fall back to the stored settings. SetGod
 * supplies the wrapper that the scanner list, calibration and precalibrated values rely on.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows.Data;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using MvvmFoundation.Wpf;
using WPFLocalizeExtension.Engine;
using WPFLocalizeExtension.Extensions;
using TaskDialogInterop;

namespace Galtevik.ViewModel
{
	/// <summary>
	/// The calibration state in _bw, _cp and _calibrationDone is shared between the worker thread,
	/// the completion handler and Submit.
	/// </summary>
	internal class SettingsVM : ObservableObject
	{
		#region Private members
		/// <summary>
		/// Library wrapper supplied by SetGod. CalibrationProtocolSeries and the logging updates in
		/// Submit handle it being null.
		/// </summary>
		private tl.god_wrapper _god;
		/// <summary>
		/// Worker of the latest calibration run, replaced on each CalibrateScanner call. The
		/// CanExecute checks of the calibrate and cancel commands read it to tell whether a run is
		/// busy or cancelling.
		/// </summary>
		private BackgroundWorker _bw;
		/// <summary>
		/// Names offered by LogLevels, listed in this order.
		/// </summary>
		private static string lldebug = "debug";
		private static string llinfo = "info";
		private static string llwarning = "warning";
		private static string llerror = "error";
		private static string llfatal = "fatal";
		private ObservableCollection<string> _languages;
		/// <summary>
		/// Maps each localized language name shown in Languages to its culture. Only the Languages
		/// getter builds it, and Submit reads it.
		/// </summary>
		private Dictionary<string, CultureInfo> _languageCultureDict;
		private ObservableCollection<string> _precalibratedScanners;
		private ObservableCollection<string> _logLevels;
		/// <summary>
		/// Each setting below has a pending value and a dirty flag, and the value is only
		/// meaningful while its flag is true.
		/// </summary>
		private string _language;
		private bool _languageDirty;
		private string _logDir;
		private bool _logDirDirty;
		private string _logLevel;
		private bool _logLevelDirty;
		private string _logPrefix;
		private bool _logPrefixDirty;
		private string _configFile;
		private bool _configFileDirty;
		private bool _showStripImg;
		private bool _showStripImgDirty;
		private bool _enableResize;
		private bool _enableResizeDirty;
		private string _labId;
		private bool _labIdDirty;
		private string _downloadURL;
		private bool _downloadURLDirty;
		private ProxyType _proxyType;
		private bool _proxyTypeDirty;
		private DisplayValueType _displayValueType;
		private bool _displayValueTypeDirty;
		private string _proxyAddress;
		private bool _proxyAddressDirty;
		private ushort _proxyPort;
		private bool _proxyPortDirty;
		private bool _openPdf;
		private bool _openPdfDirty;
		private bool _enableLisExport;
		private bool _enableLisExportDirty;
		private bool _lisExportPositiveBorderlineOnly;
		private bool _lisExportPositiveBorderlineOnlyDirty;
		private string _exportDir;
		private bool _exportDirDirty;
		private string _precalibratedScanner;
		private bool _precalibratedScannerDirty;
		/// <summary>
		/// Set when a calibration in this dialog succeeded. Reset does not clear it, so any later
		/// Submit with the Calibrate entry in this instance saves _cp again.
		/// </summary>
		private bool _calibrationDone;
		/// <summary>
		/// Result of the last successful calibration. It is written on the worker thread and saved
		/// to the registry at once, then again by Submit.
		/// </summary>
		private Galtevik.Model.CalibrationParams _cp;
		/// <summary>
		/// Bound to controls that must be disabled while a calibration runs.
		/// </summary>
		private bool _enabledWhileCalibration;
		private Visibility _calibrationVisibility;
		private string _calibrationLabel;

		private RelayCommand _selectLogFolderCommand;
		private RelayCommand _selectConfigFileCommand;
		private RelayCommand _selectExportDirCommand;
		private RelayCommand _calibrateScannerCommand;
		private RelayCommand _cancelCalibrationCommand;
		private RelayCommand _submitCommand;
		private RelayCommand _resetCommand;
		#endregion Private members

		#region Properties
		public string LogLevel
		{
			// Returns the pending value only after a set; until then it reads the stored setting
			// on every get, so Reset brings the stored value back without copying it. Example:
			// after setting "warning" the getter yields "warning"; after Reset it yields
			// Settings.GodLogLevel again.
			get { return (_logLevelDirty == true) ? _logLevel : Galtevik.Model.Settings.GodLogLevel; }
			set
			{
				// The flag is set even when the new value equals the current one, so Dirty turns
				// true on any write.
				_logLevel = value;
				_logLevelDirty = true;
				RaisePropertyChanged("LogLevel");
				// Dirty is computed from the flags, so it must be raised by hand for bindings to
				// see the change.
				RaisePropertyChanged("Dirty");
			}
		}
		public ObservableCollection<string> LogLevels
		{
			get
			{
				// Built once on first read. The list is fixed and not localized.
				if (_logLevels == null)
				{
					_logLevels = new ObservableCollection<string>();
					_logLevels.Add(lldebug);
					_logLevels.Add(llinfo);
					_logLevels.Add(llwarning);
					_logLevels.Add(llerror);
					_logLevels.Add(llfatal);
				}
				return _logLevels;
			}
		}
		public string LogDir
		{
			get { return (_logDirDirty == true) ? _logDir : Galtevik.Model.Settings.GodLogDir; }
			set
			{
				_logDir = value;
				_logDirDirty = true;
				RaisePropertyChanged("LogDir");
				RaisePropertyChanged("Dirty");
			}
		}
		public string LogPrefix
		{
			get { return (_logPrefixDirty == true) ? _logPrefix : Galtevik.Model.Settings.GodLogPrefix; }
			set
			{
				_logPrefix = value;
				_logPrefixDirty = true;
				RaisePropertyChanged("LogPrefix");
				RaisePropertyChanged("Dirty");
			}
		}
		public string ConfigFile
		{
			get { return (_configFileDirty == true) ? _configFile : Galtevik.Model.Settings.ConfigFile; }
			set
			{
				_configFile = value;
				_configFileDirty = true;
				RaisePropertyChanged("ConfigFile");
				RaisePropertyChanged("Dirty");
			}
		}
		public string Language
		{
			// The stored side is the LanguageName resource, the same resource Languages resolves
			// for each culture, so it can match one of those entries.
			get { return (_languageDirty == true) ? _language : Galtevik.Resources.Resources.LanguageName; }
			set
			{
				_language = value;
				_languageDirty = true;
				RaisePropertyChanged("Language");
				RaisePropertyChanged("Dirty");
			}
		}
		public ObservableCollection<string> Languages
		{
			get
			{
				if (_languages == null)
				{
					// The dictionary is created here and nowhere else, so this getter must have
					// run before Submit applies a language change.
					_languageCultureDict = new Dictionary<string, CultureInfo>();

					LocTextExtension locString = new LocTextExtension("Galtevik:Resources:LanguageName");
					foreach (CultureInfo ci in LocalizeDictionary.Instance.MergedAvailableCultures)
					{
						CultureInfo ciMapped = ci;
						// The invariant culture is mapped to en-US, so the default resources get a
						// concrete culture that can be stored and assigned.
						if (ciMapped == CultureInfo.InvariantCulture)
						{
							ciMapped = new CultureInfo("en-US");
						}
						string localizedName = null;
						// A culture is kept only when it resolves a non-blank name not seen
						// before. When two cultures share a name, the first one enumerated wins.
						if (locString.ResolveLocalizedValue<string>(out localizedName, ciMapped) == true && !string.IsNullOrWhiteSpace(localizedName) && !_languageCultureDict.ContainsKey(localizedName))
						{
							_languageCultureDict[localizedName] = ciMapped;
						}
					}
					List<string> languageNames = new List<string>(_languageCultureDict.Keys);
					// Entries are ordered by display name, not by culture code.
					languageNames.Sort();
					_languages = new ObservableCollection<string>(languageNames);
				}
				return _languages;
			}
		}
		public bool ShowStripImg
		{
			get { return (_showStripImgDirty == true) ? _showStripImg : Galtevik.Model.Settings.ShowStripImgInResults; }
			set
			{
				_showStripImg = value;
				_showStripImgDirty = true;
				RaisePropertyChanged("ShowStripImg");
				RaisePropertyChanged("Dirty");
			}
		}
		public bool EnableResize
		{
			get { return (_enableResizeDirty == true) ? _enableResize : Galtevik.Model.Settings.EnableResize; }
			set
			{
				_enableResize = value;
				_enableResizeDirty = true;
				RaisePropertyChanged("EnableResize");
				RaisePropertyChanged("Dirty");
			}
		}
		public string LabId
		{
			get { return (_labIdDirty == true) ? _labId : Galtevik.Model.Settings.LabId; }
			set
			{
				_labId = value;
				_labIdDirty = true;
				RaisePropertyChanged("LabId");
				RaisePropertyChanged("Dirty");
			}
		}
		public string DownloadURL
		{
			get { return (_downloadURLDirty == true) ? _downloadURL : Galtevik.Model.Settings.DownloadURL; }
			set
			{
				_downloadURL = value;
				_downloadURLDirty = true;
				RaisePropertyChanged("DownloadURL");
				RaisePropertyChanged("Dirty");
			}
		}
		public DisplayValueType DisplayValueType
		{
			get { return (_displayValueTypeDirty == true) ? _displayValueType : Galtevik.Model.Settings.DisplayValueType; }
			set
			{
				_displayValueType = value;
				_displayValueTypeDirty = true;
				RaisePropertyChanged("DisplayValueType");
				RaisePropertyChanged("Dirty");
				// Sent on every set, before Submit, so other views show the new value type at
				// once. Reset sends the stored type back if the change is not submitted.
				App.Messenger.NotifyColleagues("Line display value changed", value);
			}
		}
		public ProxyType ProxyType
		{
			get { return (_proxyTypeDirty == true) ? _proxyType : Galtevik.Model.Settings.ProxyType; }
			set
			{
				_proxyType = value;
				_proxyTypeDirty = true;
				RaisePropertyChanged("ProxyType");
				RaisePropertyChanged("Dirty");
			}
		}
		public string ProxyAddress
		{
			get { return (_proxyAddressDirty == true) ? _proxyAddress : Galtevik.Model.Settings.ProxyAddress; }
			set
			{
				_proxyAddress = value;
				_proxyAddressDirty = true;
				RaisePropertyChanged("ProxyAddress");
				RaisePropertyChanged("Dirty");
			}
		}
		public ushort ProxyPort
		{
			get { return (_proxyPortDirty == true) ? _proxyPort : Galtevik.Model.Settings.ProxyPort; }
			set
			{
				_proxyPort = value;
				_proxyPortDirty = true;
				RaisePropertyChanged("ProxyPort");
				RaisePropertyChanged("Dirty");
			}
		}
		public bool OpenPdf
		{
			get { return (_openPdfDirty == true) ? _openPdf : Galtevik.Model.Settings.OpenPdf; }
			set
			{
				_openPdf = value;
				_openPdfDirty = true;
				RaisePropertyChanged("OpenPdf");
				RaisePropertyChanged("Dirty");
			}
		}
		public bool EnableLisExport
		{
			get { return (_enableLisExportDirty == true) ? _enableLisExport : Galtevik.Model.Settings.EnableExport; }
			set
			{
				_enableLisExport = value;
				_enableLisExportDirty = true;
				RaisePropertyChanged("EnableLisExport");
				RaisePropertyChanged("Dirty");
			}
		}
		public bool LisExportPositiveBorderlineOnly
		{
			get { return (_lisExportPositiveBorderlineOnlyDirty == true) ? _lisExportPositiveBorderlineOnly : Galtevik.Model.Settings.LisExportPositiveBorderlineOnly; }
			set
			{
				_lisExportPositiveBorderlineOnly = value;
				_lisExportPositiveBorderlineOnlyDirty = true;
				RaisePropertyChanged("LisExportPositiveBorderlineOnly");
				RaisePropertyChanged("Dirty");
			}
		}
		public string ExportDir
		{
			get { return (_exportDirDirty == true) ? _exportDir : Galtevik.Model.Settings.ExportDir; }
			set
			{
				_exportDir = value;
				_exportDirDirty = true;
				RaisePropertyChanged("ExportDir");
				RaisePropertyChanged("Dirty");
			}
		}
		public string PrecalibratedScanner
		{
			// With no stored scanner, this falls back to entry 0, the Calibrate item, so the combo
			// always has a selection.
			get { return (_precalibratedScannerDirty == true) ? _precalibratedScanner : Galtevik.Model.Settings.PrecalibratedScanner ?? PrecalibratedScanners[0]; }
			set
			{
				_precalibratedScanner = value;
				_precalibratedScannerDirty = true;
				RaisePropertyChanged("PrecalibratedScanner");
				RaisePropertyChanged("Dirty");
			}
		}
		public ObservableCollection<string> PrecalibratedScanners
		{
			get
			{
				if (_precalibratedScanners == null)
				{
					// Entry 0 is always the Calibrate item, and the library's known scanners
					// follow in its order. The list is built once and needs _god to be set.
					_precalibratedScanners = new ObservableCollection<string>() { Galtevik.Resources.Settings.ScannerComboCalibrate };
					foreach (string scanner in _god.known_scanner_list)
					{
						_precalibratedScanners.Add(scanner);
					}
				}
				return _precalibratedScanners;
			}
		}
		public bool Dirty
		{
			// True when any of the eighteen flags is set.
			get { return _configFileDirty || _languageDirty || _logDirDirty || _logLevelDirty || _logPrefixDirty || _showStripImgDirty || _enableResizeDirty || _labIdDirty || _downloadURLDirty || _proxyTypeDirty || _proxyAddressDirty || _proxyPortDirty || _displayValueTypeDirty || _openPdfDirty || _enableLisExportDirty || _exportDirDirty || _lisExportPositiveBorderlineOnlyDirty || _precalibratedScannerDirty; }
		}
		public bool EnabledWhileCalibration
		{
			get { return _enabledWhileCalibration; }
			set
			{
				// Unlike the settings setters, the calibration UI properties raise only on a real
				// change and never affect Dirty.
				if (_enabledWhileCalibration != value)
				{
					_enabledWhileCalibration = value;
					RaisePropertyChanged("EnabledWhileCalibration");
				}
			}
		}
		public Visibility CalibrationVisibility
		{
			get { return _calibrationVisibility; }
			set
			{
				if (_calibrationVisibility != value)
				{
					_calibrationVisibility = value;
					RaisePropertyChanged("CalibrationVisibility");
				}
			}
		}
		public string CalibrationLabel
		{
			get { return _calibrationLabel; }
			set
			{
				if (_calibrationLabel != value)
				{
					_calibrationLabel = value;
					RaisePropertyChanged("CalibrationLabel");
				}
			}
		}
		public string CalibrationProtocolSeries
		{
			get
			{
				// Before SetGod there is no library to ask, so a localized placeholder is
				// returned.
				if (_god == null)
				{
					return Galtevik.Resources.Settings.CalibrationProtocolSeriesUndefined;
				}
				return _god.calibration_series();
			}
		}
		#endregion Properties

		#region RelayCommands
		public ICommand SelectLogFolderCommand
		{
			get
			{
				if (_selectLogFolderCommand == null)
				{
					_selectLogFolderCommand = new RelayCommand(new Action(() => { SelectLogFolder(); }));
				}
				return _selectLogFolderCommand;
			}
		}

		public ICommand SelectConfigFileCommand
		{
			get
			{
				if (_selectConfigFileCommand == null)
				{
					_selectConfigFileCommand = new RelayCommand(new Action(() => { SelectConfigFile(); }));
				}
				return _selectConfigFileCommand;
			}
		}

		public ICommand SelectExportDirCommand
		{
			get
			{
				if (_selectExportDirCommand == null)
				{
					_selectExportDirCommand = new RelayCommand(new Action(() => { SelectExportDir(); }));
				}
				return _selectExportDirCommand;
			}
		}

		public ICommand CalibrateScannerCommand
		{
			get
			{
				if (_calibrateScannerCommand == null)
				{
					_calibrateScannerCommand = new RelayCommand(
						new Action(() => { CalibrateScanner(); }),
						new Func<bool>(() =>
							{
								// Calibration can start only while the Calibrate item is selected
								// and no worker is running. The completion handler invalidates
								// requery so this condition is checked again.
								return PrecalibratedScanner == PrecalibratedScanners[0] && (_bw == null || !_bw.IsBusy);
							})
						);
				}
				return _calibrateScannerCommand;
			}
		}

		public ICommand CancelCalibrationCommand
		{
			get
			{
				if (_cancelCalibrationCommand == null)
				{
					_cancelCalibrationCommand = new RelayCommand(
						new Action(() => { CancelCalibration(); }),
						new Func<bool>(() =>
							{
								// Cancel is offered once per run: after CancelAsync sets
								// CancellationPending, the command becomes unavailable.
								return _bw != null && _bw.IsBusy && !_bw.CancellationPending;
							})
						);
				}
				return _cancelCalibrationCommand;
			}
		}

		public ICommand SubmitCommand
		{
			get
			{
				if (_submitCommand == null)
				{
					_submitCommand = new RelayCommand(new Action(() => { Submit(); }));
				}
				return _submitCommand;
			}
		}

		public ICommand ResetCommand
		{
			get
			{
				if (_resetCommand == null)
				{
					_resetCommand = new RelayCommand(new Action(() => { Reset(); }));
				}
				return _resetCommand;
			}
		}
		#endregion RelayCommands

		/// <summary>
		/// _god stays null here; SetGod is the only place it is set.
		/// </summary>
		public SettingsVM()
		{
			//initially settings dialog is enabled and the calbration panel is invisible
			EnabledWhileCalibration = true;
			CalibrationVisibility = Visibility.Collapsed;
			_calibrationDone = false;

			// reset all settings to their current values;
			// will discard all changed settings that have not been submitted yet
			Reset();
		}

		public void SelectLogFolder()
		{
			using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
			{
				dialog.Description = Galtevik.Resources.Settings.SelectLogFolderTitle;
				// The dialog opens at the folder currently shown, pending or stored. Cancelling it
				// leaves LogDir and its flag untouched.
				dialog.SelectedPath = LogDir;
				dialog.ShowNewFolderButton = true;
				System.Windows.Forms.DialogResult result = dialog.ShowDialog();
				if (result == System.Windows.Forms.DialogResult.OK)
				{
					LogDir = dialog.SelectedPath;
				}
			}
		}

		public void SelectConfigFile()
		{
			using (var dialog = new System.Windows.Forms.OpenFileDialog())
			{
				dialog.Title = Galtevik.Resources.Settings.SelectConfigFileTitle;
				dialog.Filter = Galtevik.Resources.Settings.SelectConfigFileFilter;
				// The start folder is kept in the settings store and updated right away on OK,
				// even if the chosen file is later reset.
				dialog.InitialDirectory = Galtevik.Model.Settings.ConfigFileDialogPath;
				dialog.RestoreDirectory = true;
				System.Windows.Forms.DialogResult result = dialog.ShowDialog();
				if (result == System.Windows.Forms.DialogResult.OK)
				{
					// save the path to use as initial path next time
					Galtevik.Model.Settings.ConfigFileDialogPath = System.IO.Path.GetDirectoryName(dialog.FileName);
					ConfigFile = dialog.FileName;
				}
			}
		}

		public void SelectExportDir()
		{
			using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
			{
				dialog.Description = Galtevik.Resources.Settings.SelectExportDirTitle;
				dialog.SelectedPath = ExportDir;
				dialog.ShowNewFolderButton = true;
				System.Windows.Forms.DialogResult result = dialog.ShowDialog();
				if (result == System.Windows.Forms.DialogResult.OK)
				{
					ExportDir = dialog.SelectedPath;
				}
			}
		}

		public void CalibrateScanner()
		{
			// Each run gets a new worker, and the previous one is no longer referenced.
			_bw = new BackgroundWorker();
			_bw.WorkerReportsProgress = true;
			_bw.WorkerSupportsCancellation = true;
			_bw.DoWork += delegate(object s, DoWorkEventArgs e)
				{
					// Brightness starts at 0.0 and drops by 0.33 after each failed phase, clamped
					// at -1.0: 0.0, -0.33, -0.66, -0.99, then -1.0. With nophases at 1, only 0.0
					// is tried.
					double step = 0.33;
					double brightness = 0.0;
					int nophases = 1;

					// Result stays false unless a phase yields a usable calibration, so the
					// completion handler can tell a failed run from a successful one.
					e.Result = false;
					for (int i = 1; i <= nophases; i++)
					{
						// CancelAsync only sets a flag, so cancellation is polled before and after
						// the blocking scan. A scan already in progress finishes first.
						if (_bw.CancellationPending)
						{
							e.Cancel = true;
							return;
						}
						// Progress carries the phase number as a string, which ProgressChanged
						// turns into the label.
						_bw.ReportProgress(0, i.ToString());

						var scanner = new Scanner(0.0, 0.0);
						scanner.setBrightness(brightness);
						scanner.setContrast(0.0);

						tl.exported.calib res = Calibrate(scanner);

						// exit if cancelling
						if (_bw.CancellationPending)
						{
							e.Cancel = true;
							return;
						}

						// a valid calibration has visibility > 0
						if (res.visibility > 0)
						{
							e.Result = true;

							// keep the calibration params in _cp to be able to save them on Submit
							_cp = new Galtevik.Model.CalibrationParams()
							{
								Calibrated = DateTime.Now,
								Dark = res.dark,
								White = res.white,
								Gamma = res.gamma,
								Brightness = 0.0,
								Contrast = 0.0
							};

							// The parameters are saved under the DeviceId of a newly created
							// scanner object. Submit saves them again when the Calibrate item is
							// submitted.
							var myscanner = new Scanner(0.0, 0.0);
							_cp.SaveToRegistry(myscanner.DeviceId);

							return;
						}
						brightness = (brightness - step) < -1.0 ? -1.0 : (brightness - step); // max -1
					}
				};

			_bw.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs e)
				{
					// Posts the UI updates at Send priority to the dispatcher of the thread
					// raising this event.
					System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
						System.Windows.Threading.DispatcherPriority.Send,
						new System.Threading.SendOrPostCallback(
							delegate
							{
							// Error is checked first, then Cancelled, because reading e.Result
							// throws when either is set.
							if (e.Error != null) // check if an exception was thrown?
							{
								// Library errors carry a code that is looked up as a resource name
								// in GodErrors. Any other exception gets the general scanner
								// message.
								if (e.Error is tl.exported.error)
								{
									// If the resource lookup throws or knows no such code, this
									// text stays.
									string errMsg = "missing resources";
									try
									{
										errMsg = Galtevik.Resources.GodErrors.ResourceManager.GetString(((tl.exported.error)e.Error).code) ?? errMsg;
									}
									catch (Exception) { }

									CalibrationLabel = errMsg;
								}
								else
								{
									CalibrationLabel = Galtevik.Resources.AppErrorMessages.ScannerGeneralError;
								}
							}
							else if (e.Cancelled)
							{
								CalibrationLabel = Galtevik.Resources.Settings.CalibrationWasCancelledLabel;
							}
							else if ((bool)e.Result)
							{
								CalibrationLabel = Galtevik.Resources.Settings.CalibrationOkLabel;
								// Only a successful run lets Submit save _cp.
								_calibrationDone = true;
							}
							else
							{
								CalibrationLabel = Galtevik.Resources.Settings.CalibrationFailLabel;
							}
							// The dialog is re-enabled and the panel hidden in every outcome.
							// InvalidateRequerySuggested makes the calibrate and cancel commands
							// recheck _bw.IsBusy after the background change.
							EnabledWhileCalibration = true;
							CalibrationVisibility = Visibility.Collapsed;
							CommandManager.InvalidateRequerySuggested(); //threads
							}
						),
						null);
				};

			_bw.ProgressChanged += delegate(object s, ProgressChangedEventArgs e)
				{
					// Progress arriving after a cancel request is ignored, so it does not
					// overwrite the cancelling label.
					if (!_bw.CancellationPending)
					{
						string phase = string.Empty;
						if (e.UserState is string)
						{
							// For example, phase "1" gives the CalibrationPhaseLabel text followed
							// by "1/1".
							phase = Galtevik.Resources.Settings.CalibrationPhaseLabel + (e.UserState as string) + "/1";
						}
						CalibrationLabel = phase;
					}
				};

			// The dialog is disabled and the panel shown after the worker starts, and the
			// completion handler reverses both.
			_bw.RunWorkerAsync();
			EnabledWhileCalibration = false;
			CalibrationVisibility = Visibility.Visible;
		}

		private void CancelCalibration()
		{
			if (_bw != null)
			{
				// This only requests cancellation. The worker stops at its next check, and the
				// completion handler sets the final label.
				_bw.CancelAsync();
			}
			CalibrationLabel = Galtevik.Resources.Settings.CancellingCalibrationLabel;
		}

		private tl.exported.calib Calibrate(Scanner scanner_)
		{
			// Scans at ImageVM.GodDPI, wraps the returned file bytes in a stream and decodes them
			// as a WPF bitmap for ImageSerializer to convert.
			using (var stream = new System.IO.MemoryStream(((WIA.IImageFile)scanner_.scan(ImageVM.GodDPI)).FileData.BinaryData as Byte[]))
			{
				var bitmap = new System.Windows.Media.Imaging.BitmapImage();
				bitmap.BeginInit();
				bitmap.StreamSource = stream;
				bitmap.EndInit();
				var imagePayload = ImageSerializer.convert(bitmap);

				_god.input_image = imagePayload;
				_god.dpi = 300;
				// Runs on the worker thread, so _god is used off the UI thread during calibration.
				return _god.compute_calibration();
			}
		}

		public void SetGod(tl.god_wrapper god_)
		{
			// Replaces the wrapper, but a scanner list already built is not rebuilt.
			_god = god_;
		}

		/// <summary>
		/// Clear "dirty" variables after applying the change to the Settings and God
		/// </summary>
		public void Submit()
		{
			try
			{
				// Language must be a key of _languageCultureDict, which means a name taken from
				// Languages. Both the stored setting and the live localization culture are
				// switched.
				if (_languageDirty)
				{
					Galtevik.Model.Settings.Language = _languageCultureDict[Language];
					LocalizeDictionary.Instance.Culture = _languageCultureDict[Language];
				}
				// Directory and prefix are written together because set_log_dir takes both, so a
				// change to either also resends the other's current value.
				if (_logDirDirty || _logPrefixDirty)
				{
					Galtevik.Model.Settings.GodLogDir = LogDir;
					Galtevik.Model.Settings.GodLogPrefix = LogPrefix;
					if (_god != null)
					{
						// A library error here is shown, and the other settings are still written.
						try { _god.set_log_dir(LogDir, LogPrefix); }
						catch (tl.exported.error err) { GodErrorHandler.HandleError(err.code); }
					}
				}

				if (_logLevelDirty)
				{
					Galtevik.Model.Settings.GodLogLevel = LogLevel;
					if (_god != null)
					{
						// Same pattern as the log folder: a library error is reported and Submit
						// continues.
						try { _god.log_level = LogLevel; }
						catch (tl.exported.error err) { GodErrorHandler.HandleError(err.code); }
					}
				}
				if (_configFileDirty)
				{
					Galtevik.Model.Settings.ConfigFile = ConfigFile;
					// The new path is only stored here, and a message is shown over the active
					// window.
					Galtevik.View.TaskDialogLocalizedWrapper.ShowMessage(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), Galtevik.Resources.Settings.ConfigFileChangedMsgBox);
				}
				if (_showStripImgDirty)
				{
					Galtevik.Model.Settings.ShowStripImgInResults = ShowStripImg;
					// Other views are told the strip display changed, with this view model as the
					// payload.
					App.Messenger.NotifyColleagues("Show strip changed", this);
				}
				if (_enableResizeDirty)
				{
					Galtevik.Model.Settings.EnableResize = EnableResize;
				}
				if (_labIdDirty)
				{
					Galtevik.Model.Settings.LabId = LabId;
				}
				if (_downloadURLDirty)
				{
					Galtevik.Model.Settings.DownloadURL = DownloadURL;
				}
				if (_proxyTypeDirty)
				{
					Galtevik.Model.Settings.ProxyType = ProxyType;
				}
				if (_displayValueTypeDirty)
				{
					Galtevik.Model.Settings.DisplayValueType = DisplayValueType;
				}
				if (_proxyAddressDirty)
				{
					Galtevik.Model.Settings.ProxyAddress = ProxyAddress;
				}
				if (_proxyPortDirty)
				{
					Galtevik.Model.Settings.ProxyPort = ProxyPort;
				}
				if (_openPdfDirty)
				{
					Galtevik.Model.Settings.OpenPdf = OpenPdf;
				}
				if (_enableLisExportDirty)
				{
					Galtevik.Model.Settings.EnableExport = EnableLisExport;
				}
				if (_exportDirDirty)
				{
					Galtevik.Model.Settings.ExportDir = ExportDir;
				}
				if (_lisExportPositiveBorderlineOnlyDirty)
				{
					Galtevik.Model.Settings.LisExportPositiveBorderlineOnly = LisExportPositiveBorderlineOnly;
				}
				if (_precalibratedScannerDirty)
				{
					try
					{
						// The device id comes from a fresh scanner object, so values are saved for
						// whichever device it opens now.
						var scanner = new Scanner(0.0, 0.0);
						if (PrecalibratedScanner != PrecalibratedScanners[0])	// not the "Calibrate" entry
						{
							// A named scanner's values come from the library. When none exist,
							// nothing is saved and the stored selection stays unchanged.
							tl.exported.calib cp = _god.get_precalibrated_values(PrecalibratedScanner);
							if (cp != null)
							{
								var cp2 = new Galtevik.Model.CalibrationParams()
								{
									Calibrated = DateTime.Now,
									Dark = cp.dark,
									White = cp.white,
									Gamma = cp.gamma,
									Brightness = cp.brightness,
									Contrast = cp.contrast,
									Extended = cp.extended,
									ExtendedSaturation = cp.extended_saturation,
									ExtendedContrast = cp.extended_contrast,
									ExtendedGamma = cp.extended_gamma,
									ExtendedBrightness = cp.extended_brightness
								};
								cp2.SaveToRegistry(scanner.DeviceId);
								Galtevik.Model.Settings.PrecalibratedScanner = PrecalibratedScanner;
							}
						}
						else
						{
							// Choosing Calibrate clears the stored name, and the session's
							// calibration is saved for the current device if one succeeded.
							Galtevik.Model.Settings.PrecalibratedScanner = null;
							if (_calibrationDone)
							{
								_cp.SaveToRegistry(scanner.DeviceId);
							}
						}

					}
					catch (Exception err)
					{
						// A failure while writing scanner calibration is printed to the debug
						// output and shown as the general scanner error. The outer try still
						// continues to Reset.
						System.Diagnostics.Debug.Print("Settingsvm: {0}\n", err.Message);
						Galtevik.View.TaskDialogLocalizedWrapper.ShowMessage(Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive), Galtevik.Resources.AppErrorMessages.ScannerGeneralError);
					}
				}
			}
			catch (tl.exported.error err)
			{
				// A library error that reaches this handler stops the remaining writes. Values
				// already written stay written, and Reset below still clears every pending edit.
				GodErrorHandler.HandleError(err.code);
			}

			// After Reset the getters read back what was just stored, and unsubmitted edits are
			// dropped.
			Reset();
		}

		public void Reset()
		{
			// The pending values stay in their fields but are ignored while the flags are false;
			// every property is raised here, and other views get the stored display type back.
			if (_displayValueTypeDirty)
			{
				App.Messenger.NotifyColleagues("Line display value changed", Galtevik.Model.Settings.DisplayValueType);
			}
			// Chained assignment sets all eighteen flags false in one statement. A flag added to
			// the class must be added here and in Dirty.
			_configFileDirty =
			_languageDirty =
			_logDirDirty =
			_logLevelDirty =
			_logPrefixDirty =
			_showStripImgDirty =
			_enableResizeDirty =
			_labIdDirty =
			_downloadURLDirty =
			_proxyTypeDirty =
			_proxyAddressDirty =
			_proxyPortDirty =
			_displayValueTypeDirty =
			_openPdfDirty =
			_enableLisExportDirty =
			_exportDirDirty =
			_lisExportPositiveBorderlineOnlyDirty =
			_precalibratedScannerDirty =
			false;
			// An empty property name tells WPF bindings that every property changed, so all fields
			// reread the stored settings.
			RaisePropertyChanged(String.Empty);
		}
	}

	/// <summary>
	/// Binds a DisplayValueType property to a group of radio buttons, each passing its own value as
	/// the converter parameter.
	/// </summary>
	[ValueConversion(typeof(ProxyType), typeof(bool))]
	public class DisplayValueTypeCheckConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
#pragma warning disable 1591
			// Both values must be boxed DisplayValueType values. A parameter given as plain text
			// converts to null, so the button shows unchecked.
			DisplayValueType? checkboxsetting = value as DisplayValueType?;
			DisplayValueType? radiobuttonsetting = parameter as DisplayValueType?;

			if (checkboxsetting != null && radiobuttonsetting != null)
			{
				return checkboxsetting.Value == radiobuttonsetting.Value;
			}
			return false;
#pragma warning restore 1591
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
#pragma warning disable 1591
			// A checked button returns its parameter as the new value; unchecked returns null.
			if ((bool)value)
				return parameter;
			return null;
#pragma warning restore 1591

		}
	}

	/// <summary>
	/// Same radio button mapping, for ProxyType values.
	/// </summary>
	[ValueConversion(typeof(ProxyType), typeof(bool))]
	public class ProxyCheckConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
#pragma warning disable 1591
			// A parameter that is not a boxed ProxyType yields null here, and the button shows
			// unchecked.
			ProxyType? checkboxsetting = value as ProxyType?;
			ProxyType? radiobuttonsetting = parameter as ProxyType?;

			if (checkboxsetting != null && radiobuttonsetting != null)
			{
				return checkboxsetting.Value == radiobuttonsetting.Value;
			}
			return false;
#pragma warning restore 1591
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
#pragma warning disable 1591
			// Checking a button writes its parameter back; unchecking returns null.
			if ((bool)value)
				return parameter;
			return null;
#pragma warning restore 1591

		}
	}
}
