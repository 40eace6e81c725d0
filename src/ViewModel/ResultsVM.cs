/*
 * Keeps a results table of analysed strips in step with an analysis engine (the `tl.god_wrapper`
 * held in `_god`) and builds that table's `DataGrid` columns in code. Changes to the protocol type
 * or name reset the table to numbered placeholder rows. A change of protocol name also rebuilds
 * the column definitions. Messenger events (strip selection, start-line edits, line overturn or
 * revert) each rerun the engine for one strip up to the `all_done` stage. `AddResult` and
 * `PopulateGStrip` then copy lines, warnings, tests, the intensity curve and the strip image into
 * the strip's `GStrip`. `ResultsState` bit flags record whether the filled results still need
 * saving, printing or exporting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Collections.ObjectModel;

using MvvmFoundation.Wpf;
using System.ComponentModel;
using tl;
using Galtevik.Model;
using Galtevik.Lib;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Controls;
using Galtevik.Resources;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Globalization;

namespace Galtevik.ViewModel
{
	/// <summary>
	/// `Results` holds the rows shown in the table, kept sorted by `StripNumber`, while `_gstrips`
	/// holds every strip; `AddResults` and the selection message decide which strips appear as
	/// rows.
	/// </summary>
	class ResultsVM : ObservableObject
	{		
		private ImageVM _imagevm;
		public ImageVM ImageVM { get { return _imagevm; } }
		/// <summary>
		/// Set to true by `PopulateGStrip` when a strip's antigen check fails; only `Reset` clears
		/// it, so once set it stays true across later strips.
		/// </summary>
		public bool AntigenWarning { get; set; }
		
		/// <summary>
		/// The string keys passed to `App.Messenger` must match the senders' keys exactly, or the
		/// handler is simply never called.
		/// </summary>
		public ResultsVM(ObservableCollection<GStrip> gstrips_, ProtocolInfoVM protocolInfo_, 
		                 SettingsVM settings_, tl.god_wrapper g, StripDescriptions stripDescriptions_,
		                 ImageVM imagevm_)
		{
			_gstrips = gstrips_;
			_protocolInfoVM = protocolInfo_;
			_god = g;
			_stripDescriptions = stripDescriptions_;
			_imagevm = imagevm_;
			
			_isFocused = false;
			ResultsState = EResultsState.None;
			
			// The observer is kept in a field so its handlers stay registered for the life of this
			// view model.
			_protocolObserver = new PropertyObserver<ProtocolInfoVM>(_protocolInfoVM)
				.RegisterHandler(p => p.SelectedType, onProtocolTypeChanged)
				.RegisterHandler(p => p.SelectedName, onProtocolNameChanged)
				.RegisterHandler(p => p.SelectedTests, onProtocolTestsChanged);
			
			App.Messenger.Register<object>("GStrip selection changed", GStripSelectionChanged);
			App.Messenger.Register<object>("GStrip start line modified", GStripStartLineModified);
			App.Messenger.Register<object []>("GStrip line overturned", GStripLineOverturned);
			App.Messenger.Register<object []>("GStrip line revert", GStripLineRevert);
			App.Messenger.Register<object []>("Test icon clicked", TestIconClicked);
			App.Messenger.Register<object>("Show strip changed", onShowStripImgChanged);
			
			App.Messenger.Register<object>("Line display value changed", lineValueTypeChanged);
			
			// Four is only the starting value; `SetDataGridHeader` replaces it when a protocol
			// name is selected, and leaves it unchanged when none is.
			FrozenColumns = 4;
			SetDataGridHeader(_protocolInfoVM.SelectedName, _protocolInfoVM.ProtocolTests);
		}

		
		private ObservableCollection<GStrip> _gstrips;
		private ProtocolInfoVM _protocolInfoVM;
		private ObservableCollection<GStrip> _results;
		/// <summary>
		/// Created on first access, so callers never see null.
		/// </summary>
		public ObservableCollection<GStrip> Results 
		{ 
			get 
			{
				if (_results == null) { _results = new ObservableCollection<GStrip>(); }
				return _results; 
			} 
		}
		public ProtocolInfoVM ProtocolInfo { get { return _protocolInfoVM; } }
		private GStrip _selected;
		private StripDescriptions _stripDescriptions;
		
		private PropertyObserver<ProtocolInfoVM> _protocolObserver;
		
		/// <summary>
		/// A single bit (bit 16) set in `Test.Value` to mark a test as switched off; it is always
		/// tested with `&amp;`, so it can share the value with other bits.
		/// </summary>
		public const uint TEST_DISABLED = 0x00010000;
		
		private tl.god_wrapper _god;
		
		/// <summary>
		/// Null when there is no engine; otherwise the engine's most recent borderline threshold.
		/// `LastPositiveThreshold` follows the same pattern.
		/// </summary>
		public double? LastBorderlineThreshold 
		{
			get { return _god != null ? _god.last_borderline_th() : (double?)null; }
		}
		public double? LastPositiveThreshold 
		{
			get { return _god != null ? _god.last_positive_th() : (double?)null; }
		}
		
		/// <summary>
		/// `AddResult` runs before `Selected` is read, because `PopulateGStrip` refreshes
		/// `Assignment` from the engine first. Strips without the `DETECTED` bit are then dropped
		/// from the rows. If the engine has not reached `all_done`, `Assignment` keeps its earlier
		/// value.
		/// </summary>
		public void AddResults()
		{
			foreach(var sv in _gstrips)
			{
				AddResult(sv, false);
				sv.Selected = (sv.Assignment & tl.exported.strip_info.DETECTED) != 0;
				if (!sv.Selected) { RemoveResult(sv); }
			}
			
			// Copies the engine thresholds into the static `PositivityIndexDecorator`, so line
			// values are shown against the current thresholds.
			if (LastBorderlineThreshold != null) { PositivityIndexDecorator.Borderline = LastBorderlineThreshold.Value; }
			if (LastPositiveThreshold != null) { PositivityIndexDecorator.Positive = LastPositiveThreshold.Value; }
		}
		
		/// <summary>
		/// Replaces all rows with placeholders and returns the state to `None`, so nothing counts
		/// as unsaved after a protocol change.
		/// </summary>
		public void Reset()
		{
			Results.Clear();
			AddProxyResults();
			ResultsState = EResultsState.None;
			AntigenWarning = false;
		}
		
		/// <summary>
		/// Does nothing beyond setting the description until the engine stage is `all_done`. A
		/// strip with the same number replaces an existing row, such as a placeholder; otherwise it
		/// goes before the first row with a larger number. Example: for rows 1, 3, 5, adding strip
		/// 4 finds index 2 and gives 1, 3, 4, 5. `IndexOf(null)` yields -1 when no row matches.
		/// </summary>
		private void AddResult(GStrip gstrip, bool sameTests)
		{
			if (gstrip == null) { return; }
			
			SetDescription(gstrip);
			
			try {
			if (_god.current_stage >= tl.exported.stage.all_done)
			{
				if (!Results.Contains(gstrip))
				{
					int index = Results.IndexOf(Results.FirstOrDefault(r => r.StripNumber == gstrip.StripNumber));
					if (index != -1) { Results[index] = gstrip; }
					else {
						index = Results.IndexOf(Results.FirstOrDefault(r => r.StripNumber > gstrip.StripNumber));
						if (index == -1) { Results.Add(gstrip); }
						else { Results.Insert(index, gstrip); }
					}
				}
				PopulateGStrip(gstrip, sameTests);
				if (this.SelectedResult == null) { this.SelectedResult = gstrip; }

				RaisePropertyChanged("Results");

				// Any filled result overwrites the state with `Filled` plus all three "not" bits,
				// i.e. 1|2|4|8 = 15.
				ResultsState = EResultsState.Filled | EResultsState.NotSaved | EResultsState.NotPrinted | EResultsState.NotExported; 
			} }
				catch (tl.exported.error e) { GodErrorHandler.HandleError(e.code); }
		}

		/// <summary>
		/// Every derived field is cleared first, so a strip that has no protocol or is not detected
		/// ends up blank rather than keeping stale values. With `sameTests` the existing `Test`
		/// objects, and their disabled bits, are kept and only their values are refreshed further
		/// down.
		/// </summary>
		private void PopulateGStrip(GStrip gstrip, bool sameTests = false) 
		{
			try{
				gstrip.Assignment = 0;
				gstrip.IntensityPolyline = null;
				gstrip.IntensityPolylineHidden = null;
				gstrip.Lines.Clear();
				gstrip.PolylineStart = 0;
				gstrip.StartLine.Assignment = 0;
				gstrip.StartLine.Position = 0;
				gstrip.StartLine.Value = 0;
				gstrip.ConjugateControlName = null;
                gstrip.ConjugateControlResult = null;

				if (!sameTests) { gstrip.Tests.Clear(); }

				if (_protocolInfoVM.SelectedName == null) { return; }
				
				gstrip.ConjugateControlName = ProtocolInfo.SelectedName.Conjugate;
				
				if (_god.current_stage >= tl.exported.stage.all_done)
				{	
					// The engine numbers strips from zero, while `StripNumber` starts at 1; the
					// same `- 1` appears in every engine call.
					tl.exported.strip_info si = _god.get_strip_info(gstrip.StripNumber - 1);
					gstrip.Assignment = si.assignment;
					
					if (!si.detected) { return; }
					
					gstrip.StartLine.Position = si.start_line;
					gstrip.StartLine.CanEdit = true;
					
					// Collects lines whose name starts with "Control" (case-insensitive) for the
					// conjugate control check below.
					List<Line> line_ctrl = new List<Line>();
					int count = si.size();
					for (int i = 0; i < count; i++)
					{
						// Engine lines are paired with protocol line names by position, so
						// `SelectedName.Lines` needs at least `si.size()` entries. Intensity is
						// scaled by 100, so 0.37 becomes 37; the threshold of 25 further down uses
						// this scale.
						Line line = new Line(_protocolInfoVM.SelectedType, _protocolInfoVM.SelectedName.Name, 
						                     si.at(i).position, si.at(i).intensity * 100, (uint)(si.at(i).flags), 
						                     _protocolInfoVM.SelectedName.Lines[i]);
						line.TestNumber = _god.get_test_number_by_line_name(_protocolInfoVM.SelectedType, _protocolInfoVM.SelectedName.Name, 
						                                                   _protocolInfoVM.SelectedName.Lines[i]);
						line.IsAntigenWarning = _god.is_line_antigen_warning(_protocolInfoVM.SelectedType, _protocolInfoVM.SelectedName.Name, 
						                                                    _protocolInfoVM.SelectedName.Lines[i]);
						
						gstrip.Lines.Add(line);
						
						if (line.Name.StartsWith("Control", true, CultureInfo.InvariantCulture)) { line_ctrl.Add(line); }
						
						string line_name = _protocolInfoVM.SelectedName.Lines[i];
						// `IsAntigenWarningIndependent` is set only on antigen warning lines of
						// protocols that have an antigen warning; all other lines keep the default
						// from `Line`.
						if (_god.has_antigen_warning(_protocolInfoVM.SelectedType, _protocolInfoVM.SelectedName.Name) && 
                        _god.is_antigen_warning_line(_protocolInfoVM.SelectedType, _protocolInfoVM.SelectedName.Name, line_name))
						{
							bool always = _god.is_antigen_warning_line_always(_protocolInfoVM.SelectedType, _protocolInfoVM.SelectedName.Name, 
							                                                  line_name);
							line.IsAntigenWarningIndependent = always;
						}
					}

					gstrip.LinesEdited();

					if (_god.has_antigen_warning(_protocolInfoVM.SelectedType, _protocolInfoVM.SelectedName.Name)) {
						// `AntigenWarningResult` is the negation of the engine's flag, so false
						// means a warning. The message is looked up under "<name>.warning". The
						// culture falls back to "en-US" when the current culture has an empty
						// name, as the invariant culture does.
						gstrip.AntigenWarningResult = !_god.get_antigen_warning(gstrip.StripNumber - 1);
						if (gstrip.AntigenWarningResult.HasValue && !gstrip.AntigenWarningResult.Value)
						{
							gstrip.Assignment |= tl.exported.strip_info.ANTIGEN_WARNING;
							string culture = string.IsNullOrEmpty(System.Globalization.CultureInfo.CurrentCulture.Name) ? "en-US" : System.Globalization.CultureInfo.CurrentCulture.Name;
							gstrip.AntigenWarningMessage = TextTable.GetText(_protocolInfoVM.SelectedType, 
							                                                 _protocolInfoVM.SelectedName.Name, 
							                                                 _protocolInfoVM.SelectedName.Name + ".warning", 
							                                                 culture);
							AntigenWarning = true;
						}
					}

					// Example with conjugate "IgG": positive lines ControlIgG at 60 and ControlIgM
					// at 30 both pass the filter, two remain, and the result is false. With
					// ControlIgM at 20 only ControlIgG remains, and the result is true. With no
					// control lines the result is false.
					if (gstrip.ConjugateControlName != null) {
						if (line_ctrl.Count == 0) { gstrip.ConjugateControlResult = false; }
						else {
							var lines = line_ctrl.OrderByDescending(l => l.Value);
							List<Line> not_rejected = new List<Line>();
							foreach (var l in lines)
							{
								// A line passes the filter only if it is positive, not unclear and
								// not broken. The conjugate's own line always passes; any other
								// control line passes only when its value is above 25.
								if ((l.Assignment & tl.exported.line.POSITIVE) != 0 && (l.Assignment & tl.exported.line.UNCLEAR) == 0 && (l.Assignment & tl.exported.line.BROKEN) == 0)
								{
									if (!l.Name.EndsWith(gstrip.ConjugateControlName, true, CultureInfo.InvariantCulture) && l.Value > 25) { not_rejected.Add(l); }
									if (l.Name.EndsWith(gstrip.ConjugateControlName, true, CultureInfo.InvariantCulture)) { not_rejected.Add(l); }
								}
							}
							gstrip.ConjugateControlResult = false;
							// True only when exactly one line passes and it is the conjugate's own
							// line. That line's `POSITIVE` bit was already required by the filter.
							if (not_rejected.Count == 1)
							{
								Line top = not_rejected[0];
								if (!top.Name.EndsWith(gstrip.ConjugateControlName, true, CultureInfo.InvariantCulture))	{ gstrip.ConjugateControlResult = false; }
								else { gstrip.ConjugateControlResult = (top.Assignment & tl.exported.line.POSITIVE) != 0; }
							}
						}
					}

					try {
					// `function_start` is clamped into [0, `Length`-1]. Points before it go to the
					// hidden curve, the rest to the visible one. y = 150 - v*150 maps v from 0..1
					// onto 150..0, so larger values are drawn higher (for example 0.2 gives 120).
					// For an empty polyline the clamp leaves -1 and both collections stay empty.
					double[] polyline = _god.get_strip_polyline(gstrip.StripNumber - 1);
					int function_start = _god.get_strip_function_start(gstrip.StripNumber-1);
					if(function_start < 0)
						function_start = 0;
					if(function_start >= polyline.Length)
						function_start = polyline.Length-1;
					
					PointCollection points = new PointCollection();
					PointCollection points_hidden = new PointCollection();
					for (int i = 0; i < polyline.Length; i++) 
					{ 
						if (i < function_start) {
							points_hidden.Add(new System.Windows.Point(i, 150 - polyline[i] * 150));
						} else {
							points.Add(new System.Windows.Point(i, 150 - polyline[i] * 150)); 
						}
					}
					gstrip.IntensityPolyline = points;
					gstrip.IntensityPolylineHidden = points_hidden;
					gstrip.PolylineStart = function_start;
					} catch (tl.exported.error) { 
						gstrip.IntensityPolyline = null; 
						gstrip.IntensityPolylineHidden = null;						
					}
					
					try { 
						// `TransformedBitmap` accepts `Source` and `Transform` only between
						// `BeginInit` and `EndInit`. `ScaleTransform(1,-1)` flips the image
						// vertically, and it is converted at 96 DPI.
						tl.exported.image_wrapper strip_detail = _god.get_strip_detail(gstrip.StripNumber - 1);
						var tb = new TransformedBitmap();
						tb.BeginInit();
						tb.Source = ImageSerializer.convert(strip_detail, 96,96);
						tb.Transform = new ScaleTransform(1,-1);
						tb.EndInit();
						gstrip.StripImg = tb;
					}
					catch (tl.exported.error e) { GodErrorHandler.HandleError(e.code); }
					
					try 
					{ 
						bool containsPositive = false;
						
						// Refreshes values only for tests that are not disabled and that have an
						// engine result. A disabled test keeps `TEST_DISABLED` and never counts as
						// positive.
						if (sameTests)
						{
							foreach (Test t in gstrip.Tests)
							{
								bool contains_result = si.results.ContainsKey(t.Name);
								bool is_disabled = (t.Value & TEST_DISABLED) != 0;
								if (contains_result && !is_disabled) { t.Value = si.results[t.Name]; }
								if (!is_disabled && (t.Value & tl.exported.strip_info.POSITIVE) != 0) { containsPositive = true; }
							}
						}
						else
						{
							// Rebuilds the tests in `ProtocolTests` order. `SetDataGridHeader`
							// binds test columns by this position. Unselected tests get
							// `TEST_DISABLED`; selected ones get the engine value, or
							// `UNASSIGNABLE` when there is none.
							foreach (string test_name in ProtocolInfo.ProtocolTests)
							{
								if (si.results.ContainsKey(test_name)) 
								{ 
									if (ProtocolInfo.SelectedTests.Contains(test_name))
									{
										gstrip.Tests.Add(new Test { Name = test_name, Value = si.results[test_name] });
										if ((si.results[test_name] & tl.exported.strip_info.POSITIVE) != 0) { containsPositive = true; }
									} else {
										gstrip.Tests.Add(new Test { Name = test_name, Value = TEST_DISABLED });
									}
								}
								// A test without a result keeps its place, so the test columns stay in order.
								else { gstrip.Tests.Add(new Test { Name = test_name, Value = ProtocolInfo.SelectedTests.Contains(test_name) ? tl.exported.strip_info.UNASSIGNABLE : TEST_DISABLED }); }
							}
						}
						
						// When any enabled test is positive, antigen warnings are cleared from every
						// line not marked as independent.
						if (containsPositive)
						{
							foreach (Line line in gstrip.Lines)
							{
								if (!line.IsAntigenWarningIndependent) { line.IsAntigenWarning = false; }
							}
						}
						
						gstrip.TestsEdited();
					} catch (tl.exported.error e) { GodErrorHandler.HandleError(e.code); }
					
					// Each engine step has its own try, so a failure in one leaves the steps
					// already applied in place.
					try { gstrip.Scale = _god.get_strip_function_scaling(gstrip.StripNumber-1); }
					catch (tl.exported.error e) { GodErrorHandler.HandleError(e.code); }
				}
			} catch (tl.exported.error e) { GodErrorHandler.HandleError(e.code); }
		}
		
		/// <summary>
		/// Only raises change notices if the strip was actually a row. The state becomes `Dirty`,
		/// which has no `Filled` bit.
		/// </summary>
		private void RemoveResult(GStrip gstrip)
		{
			bool removed = Results.Remove(gstrip);
			if (removed) { RaisePropertyChanged("Results"); ResultsState = EResultsState.Dirty; }
		}
		
		private int _frozenColumns;
		public int FrozenColumns
		{
			get { return _frozenColumns; }
			set { if (_frozenColumns != value) { _frozenColumns = value; RaisePropertyChanged("FrozenColumns"); } }
		}
		
		/// <summary>
		/// A new protocol name changes both the rows and the columns. A type change only resets the
		/// rows; a change of tests repopulates every strip with its tests rebuilt.
		/// </summary>
		private void onProtocolNameChanged(ProtocolInfoVM p)
		{
			Reset();
			SetDataGridHeader(p.SelectedName, p.ProtocolTests); 
		}
		private void onProtocolTestsChanged(ProtocolInfoVM p) { AddResults(); }
		private void onProtocolTypeChanged(ProtocolInfoVM p) 
		{
			Reset();
		}
		private void onShowStripImgChanged(object o) { SetDataGridHeader(_protocolInfoVM.SelectedName, _protocolInfoVM.ProtocolTests); }
		
		/// <summary>
		/// Creates one empty numbered row per expected strip, so the table shows rows before
		/// analysis. `AddResult` later replaces these rows by `StripNumber`. Without a selected
		/// type, or after an engine error, the count is 0 and the table is empty.
		/// </summary>
		private void AddProxyResults()
		{
			int count = 0;
			try 
			{ 
				if (_protocolInfoVM.SelectedType != null) { count = _god.expected_strip_count; }
			} catch (tl.exported.error e) { GodErrorHandler.HandleError(e.code); }

			Results.Clear();

			for (int i = 0; i < count; i++) { GStrip g = new GStrip(); g.StripNumber = i + 1; SetDescription(g); Results.Add(g); }
			RaisePropertyChanged("Results");

			ResultsState = EResultsState.None;
		}
				
		/// <summary>
		/// Moves the `Highlighted` flag from the old row to the new one.
		/// </summary>
		public GStrip SelectedResult 
		{
			get { return _selected; }
			set 
			{ 
				if (_selected != value) 
				{ 
					if (_selected != null) { _selected.Highlighted = false; }
					_selected = value;
					if (_selected != null) { _selected.Highlighted = true; }
					RaisePropertyChanged("SelectedResult");
				} 
			}
		}
		
		private ObservableCollection<DataGridColumn> _tableColumns;
		public ObservableCollection<DataGridColumn> TableColumns
		{
			get 
			{
				if (_tableColumns == null) { _tableColumns = new ObservableCollection<DataGridColumn>(); }
				return _tableColumns;
			}
		}
		
		bool _isFocused;
		/// <summary>
		/// Losing focus clears the selection; gaining focus selects the first row when nothing is
		/// selected and there are rows.
		/// </summary>
		public bool IsFocused 
		{ 
			get { return _isFocused; } 
			set { 
				if (_isFocused != value) 
				{ 
					_isFocused = value;
					if (!_isFocused) { this.SelectedResult = null; }
					else if (_isFocused && SelectedResult == null && Results.Count > 0) { this.SelectedResult = Results[0]; }
					RaisePropertyChanged("IsFocused"); 
				} 
			} 
		}
		
		/// <summary>
		/// Bit flags: `Filled`=1, `NotSaved`=2, `NotPrinted`=4, `NotExported`=8, `Dirty`=14.
		/// Example: after `AddResult` the state is 15; setting `Saved`=true then flips bit 2 and
		/// gives 13.
		/// </summary>
		public enum EResultsState 
		{ 
			None = 0, 
			Filled = 1, 
			NotSaved = 1 << 1, 
			NotPrinted = 1 << 2, 
			NotExported = 1 << 3, 
			
			Dirty = NotSaved | NotPrinted | NotExported
		}
		
		EResultsState _state;
		public EResultsState ResultsState 
		{ 
			get { return _state; } 
			set { if (_state != value) { _state = value; RaisePropertyChanged("ResultsState"); } }
		}
		/// <summary>
		/// XOR is applied only when the requested value differs, so it always sets or clears the
		/// one bit and never inverts a bit that is already correct. With the state at `None`,
		/// `Saved`, `Printed` and `Exported` all read true.
		/// </summary>
		public bool Saved
		{
			get { return (this.ResultsState & EResultsState.NotSaved) == 0; }
			set { if (value != Saved) { ResultsState ^= EResultsState.NotSaved; } }
		}
		public bool Printed
		{
			get { return (this.ResultsState & EResultsState.NotPrinted) == 0; }
			set { if (value != Printed) { ResultsState ^= EResultsState.NotPrinted; } }
		}
		public bool Exported
		{
			get { return (this.ResultsState & EResultsState.NotExported) == 0; }
			set { if (value != Exported) { ResultsState ^= EResultsState.NotExported; } }
		}
		
		/// <summary>
		/// Looks up the description by `StripNumber`; a missing key sets null, so a removed
		/// description does not linger on the strip.
		/// </summary>
		private void SetDescription(GStrip gstrip)
		{
			if (gstrip != null)
			{
				if (_stripDescriptions.Descriptions.ContainsKey(gstrip.StripNumber))
				{
					gstrip.Description = _stripDescriptions.Descriptions[gstrip.StripNumber];
				} else {
					gstrip.Description = null;
				}
			}
		}
		
		/// <summary>
		/// Covers only strips that are rows. Other strips pick up their description when
		/// `AddResult` next handles them.
		/// </summary>
		public void UpdateDescriptions()
		{
			foreach(GStrip g in Results)
			{ 
				SetDescription(g);
			}
		}
		
		/// <summary>
		/// Shared converter instances exposed as static fields for bindings. `LinesIndex` and
		/// `TestsIndex` are also used by `SetDataGridHeader` below.
		/// </summary>
		public static readonly TestToColorConverter TestToColor = new TestToColorConverter();
		public static readonly TestToStringConverter TestToString = new TestToStringConverter();
		
		public static readonly SIAssignmentToReferenceVisibilityConverter SIAssignmentToReferenceVisibility = new SIAssignmentToReferenceVisibilityConverter();
		public static readonly SIAssignmentInfoVisbilityConverter SIAssignmentInfoVisbility = new SIAssignmentInfoVisbilityConverter();
		public static readonly SIAssignmentInfoStringConverter SIAssignmentInfoString = new SIAssignmentInfoStringConverter();
		
		public static readonly StripConjugateControlVisibilityConverter ConjugateControlVisibility = new StripConjugateControlVisibilityConverter();
		
		public static readonly AntigenWarningVisibilityConverter AntigenWarningVisibility = new AntigenWarningVisibilityConverter();
		
		public static readonly LineAssignmentSpecialMarkSymbolConverter LineSpecialMarkSymbol = new LineAssignmentSpecialMarkSymbolConverter();
		public static readonly LineAssignmentSpecialMarkStringConverter LineSpecialMarkString = new LineAssignmentSpecialMarkStringConverter();
		public static readonly LineAssignmentSpecialMarkVisibilityConverter LineSpecialMarkVisibility = new LineAssignmentSpecialMarkVisibilityConverter();
		public static readonly LineValueVisibilityConverter LineValueVisibility = new LineValueVisibilityConverter();
		public static readonly LineAssignmentBrushConverter LineAssignmentToBrush = new LineAssignmentBrushConverter();
		
		public static readonly LinesIndexConverter LinesIndex = new LinesIndexConverter();
		public static readonly TestsIndexConverter TestsIndex = new TestsIndexConverter();
		
		/// <summary>
		/// Column order: number, description, optional strip image, then, with a protocol,
		/// analysis, one column per test, and the line columns. `FrozenColumns` counts every column
		/// up to the last test, so only line columns scroll. Example: image shown and 3 tests gives
		/// 1+1+1+1+3 = 7.
		/// </summary>
		public void SetDataGridHeader(Model.ProtocolName protocolName, IEnumerable<string> protocolTests)
		{
			TableColumns.Clear();
			int frozenColumns = 0;
			
			System.Windows.FrameworkElementFactory resultsNumberTemplate = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
			resultsNumberTemplate.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding("StripNumber"));
			this.TableColumns.Add(CreateDataGridColumn(Galtevik.Resources.Resources.ResultTableNumHeader, double.NaN, resultsNumberTemplate));
			frozenColumns++;

			// `Application.FindResource` throws when the key is missing, so the "TLTextBox" style
			// must be defined in application resources.
			System.Windows.Style TLTextBox = System.Windows.Application.Current.FindResource("TLTextBox") as System.Windows.Style;
			
			System.Windows.FrameworkElementFactory resultsDescriptionTemplate = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.TextBox));
			resultsDescriptionTemplate.SetValue(System.Windows.Controls.TextBox.StyleProperty, TLTextBox);
			resultsDescriptionTemplate.SetValue(System.Windows.Controls.TextBox.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Stretch);
			// Two-way binding with `PropertyChanged` writes the description back on each keystroke
			// rather than when the cell loses focus.
			resultsDescriptionTemplate.SetBinding(System.Windows.Controls.TextBox.TextProperty, 
			      new System.Windows.Data.Binding("Description") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
			this.TableColumns.Add(CreateDataGridColumn(Galtevik.Resources.Resources.ResultTableDescriptionHeader, 100, resultsDescriptionTemplate));
			frozenColumns++;

			if (Galtevik.Model.Settings.ShowStripImgInResults) 
			{
				System.Windows.FrameworkElementFactory resultsStripImgTemplate = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Image));
				resultsStripImgTemplate.SetBinding(System.Windows.Controls.Image.SourceProperty, 
				      new System.Windows.Data.Binding("StripImg"));
				resultsStripImgTemplate.SetValue(System.Windows.Controls.Image.StretchProperty, Stretch.Fill);
				this.TableColumns.Add(CreateDataGridColumn(Galtevik.Resources.Resources.ResultTableStripHeader, 400, resultsStripImgTemplate));
				frozenColumns++;
			}
			
			if (protocolName != null) {
			
			System.Windows.FrameworkElementFactory assignmentCellTemplate = new System.Windows.FrameworkElementFactory (typeof (Galtevik.View.AssignmentCell));
			
			System.Windows.Controls.DataGridColumn col = CreateDataGridColumn(Galtevik.Resources.Resources.ResultTableAnalysisHeader, double.NaN, assignmentCellTemplate);
			col.Width = System.Windows.Controls.DataGridLength.SizeToHeader;
			col.MinWidth = 30;
			this.TableColumns.Add(col);
			frozenColumns++;
			
			int i = 0;
			// `ConverterParameter` is the test's position, which must match the order
			// `PopulateGStrip` builds in `gstrip.Tests`.
			foreach (string testName in protocolTests) {
				System.Windows.FrameworkElementFactory testCellTemplate = new System.Windows.FrameworkElementFactory (typeof (Galtevik.View.TestCell));
				System.Windows.Data.Binding testsIndex = new System.Windows.Data.Binding("Tests");
				testsIndex.Converter = TestsIndex;
				testsIndex.ConverterParameter = i;
				testCellTemplate.SetBinding(System.Windows.Controls.TextBox.DataContextProperty, testsIndex);
				
				System.Windows.Controls.DataGridColumn col1 = CreateDataGridColumn(testName, double.NaN, testCellTemplate);
				col1.Width = System.Windows.Controls.DataGridLength.SizeToHeader;
				col1.MinWidth = 30;
				this.TableColumns.Add(col1);
				i++;
				frozenColumns++;
			}
			
			FrozenColumns = frozenColumns;

			string culture = string.IsNullOrEmpty(System.Globalization.CultureInfo.CurrentCulture.Name) ? "en-US" : System.Globalization.CultureInfo.CurrentCulture.Name;
			// "Reference" gets a `ReferenceCell`. When a conjugate is set, only the control line
			// ending with its name gets a `ConjugateControlCell`, and other control lines get no
			// column. All other lines get a `LineCell` bound by line name. Cells without their own
			// binding keep the row's `GStrip` as `DataContext`.
			foreach (string line in protocolName.Lines) {
				System.Windows.FrameworkElementFactory lineCellTemplate = null;
				if (line == "Reference") {
					lineCellTemplate = new System.Windows.FrameworkElementFactory (typeof (Galtevik.View.ReferenceCell));
				} else if (protocolName.Conjugate != null && line.StartsWith("Control", true, CultureInfo.InvariantCulture)) {
					if (!line.EndsWith(protocolName.Conjugate, true, CultureInfo.InvariantCulture)) { continue; }
					lineCellTemplate = new System.Windows.FrameworkElementFactory (typeof (Galtevik.View.ConjugateControlCell));
				} else {
					lineCellTemplate = new System.Windows.FrameworkElementFactory (typeof (Galtevik.View.LineCell));
					System.Windows.Data.Binding linesIndex = new System.Windows.Data.Binding("Lines");
					linesIndex.Converter = LinesIndex;
					linesIndex.ConverterParameter = line;
					lineCellTemplate.SetBinding(System.Windows.Controls.TextBox.DataContextProperty, linesIndex);
				}
								
				// The header text comes from the text table under "<line>.TableHeader"; the raw
				// line name is used when the lookup returns null.
				string lineName = Model.TextTable.GetText(_protocolInfoVM.SelectedType, _protocolInfoVM.SelectedName.Name, line + ".TableHeader", culture);
				System.Windows.Controls.DataGridColumn col2 = CreateDataGridColumn(lineName ?? line, double.NaN, lineCellTemplate);
				col2.Width = System.Windows.Controls.DataGridLength.SizeToHeader;
				col2.MinWidth = 45;
				this.TableColumns.Add(col2);
			}
			}
		}

		private DataGridColumn CreateDataGridColumn(string header, double width, FrameworkElementFactory fef) 
		{
			DataGridTemplateColumn result = new DataGridTemplateColumn();
			result.Header = header;
			// `double.Equals` treats NaN as equal to NaN, unlike `==`, so this test works; NaN
			// here means size to the cell contents.
			if (width.Equals(double.NaN)) {
				result.Width = System.Windows.Controls.DataGridLength.SizeToCells;
			} else {
				result.Width = width;
			}
			DataTemplate template = new DataTemplate();
			template.VisualTree= fef;
			result.CellTemplate = template;
			return result;
		}
		
		/// <summary>
		/// The payload must be a `DisplayValueType`, since the cast throws otherwise. Every line of
		/// every strip in `_gstrips` is updated, not only those in rows.
		/// </summary>
		private void lineValueTypeChanged(object o)
		{
			if (LastBorderlineThreshold != null) { PositivityIndexDecorator.Borderline = LastBorderlineThreshold.Value; }
			if (LastPositiveThreshold != null) { PositivityIndexDecorator.Positive = LastPositiveThreshold.Value; }
			
			PositivityIndexDecorator.Change((DisplayValueType)o);
			foreach(GStrip gs in _gstrips)
			{
				foreach(Line l in gs.Lines)
				{
					l.Update();
				}
			}
		}
		
		/// <summary>
		/// A newly selected strip is run to `all_done` before `AddResult`, since `AddResult`
		/// ignores strips the engine has not finished. Payloads that are not `GStrip` are ignored.
		/// </summary>
		private void GStripSelectionChanged(object o)
		{
			GStrip gstrip = o as GStrip;
			if (gstrip != null)
			{
				if (gstrip.Selected)
				{
					try {
						_god.run_strip_until(tl.exported.stage.all_done, gstrip.StripNumber - 1);
						AddResult(gstrip, false);
					} catch (tl.exported.error e) { GodErrorHandler.HandleError(e.code); }
				} else {
					RemoveResult(gstrip);
				}
			}
		}
		
		/// <summary>
		/// The new start position is truncated to an int and sent to the engine, which is rerun
		/// before the strip is repopulated with its tests kept. The warning message is copied to
		/// `ImageVM` whenever the shared `AntigenWarning` flag is set, not only when this strip
		/// caused it.
		/// </summary>
		private void GStripStartLineModified(object o)
		{
			GStrip gstrip = o as GStrip;
			if (gstrip != null)
			{
				try {
					_god.set_strip_start_line(gstrip.StripNumber - 1, (int)(gstrip.StartLine.Position));
					_god.run_strip_until(tl.exported.stage.all_done, gstrip.StripNumber - 1);
					
					AddResult(gstrip, true);
					if (AntigenWarning) {
						string culture = string.IsNullOrEmpty(System.Globalization.CultureInfo.CurrentCulture.Name) ? "en-US" : System.Globalization.CultureInfo.CurrentCulture.Name;
						ImageVM.AntigenWarningMessage = Model.TextTable.GetText(_protocolInfoVM.SelectedType, _protocolInfoVM.SelectedName.Name, 
							_protocolInfoVM.SelectedName.Name + ".warning", culture);
					}
				} catch (tl.exported.error e) { GodErrorHandler.HandleError(e.code); }
			}
		}
		
		/// <summary>
		/// The payload must be exactly [`GStrip`, `Line`], and other shapes are ignored. The engine
		/// identifies the line by name, and the strip is rerun and repopulated with its tests kept.
		/// </summary>
		private void GStripLineOverturned(object[] values)
		{
			if (values.Length == 2 && values[0] is GStrip && values[1] is Line)
			{
				GStrip gstrip = values[0] as GStrip;
				Line line = values[1] as Line;
				
				try {
					_god.overturn_line(gstrip.StripNumber - 1, line.Name);
					_god.run_strip_until(tl.exported.stage.all_done, gstrip.StripNumber - 1);
					AddResult(gstrip, true);
				} catch (tl.exported.error e) { GodErrorHandler.HandleError(e.code); }
			}
		}
		
		/// <summary>
		/// Undoes an overturn by line name, using the same payload rules and rerun as
		/// `GStripLineOverturned`.
		/// </summary>
		private void GStripLineRevert(object[] values)
		{
			if (values.Length == 2 && values[0] is GStrip && values[1] is Line)
			{
				GStrip gstrip = values[0] as GStrip;
				Line line = values[1] as Line;
				
				try {
					_god.cancel_line_overturn(gstrip.StripNumber - 1, line.Name);
					_god.run_strip_until(tl.exported.stage.all_done, gstrip.StripNumber - 1);
					AddResult(gstrip, true);
				} catch (tl.exported.error e) { GodErrorHandler.HandleError(e.code); }
			}
		}
		
		/// <summary>
		/// Toggles a test. A disabled test gets the engine's value back, or stays disabled if the
		/// engine has none for it. An enabled test becomes disabled. The engine is not rerun; only
		/// the display is told the tests changed.
		/// </summary>
		private void TestIconClicked(object[] values)
		{
			if (values.Length == 2 && values[0] is GStrip && values[1] is Test)
			{
				GStrip gstrip = values[0] as GStrip;
				Test test = values[1] as Test;
				
				if ((test.Value & TEST_DISABLED) != 0)
				{
					try {
					tl.exported.strip_info si = _god.get_strip_info(gstrip.StripNumber - 1);
					if (si.results.ContainsKey(test.Name))
					{
						test.Value = si.results[test.Name];
					}
					} catch (tl.exported.error e) { GodErrorHandler.HandleError(e.code); }
				} else { test.Value = TEST_DISABLED; }

				gstrip.TestsEdited();
			}
		}
	}
}
