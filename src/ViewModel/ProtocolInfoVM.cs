using System.Collections.Generic;
using System.Linq;

using MvvmFoundation.Wpf;
using Galtevik.Model;

namespace Galtevik.ViewModel
{
	/// <summary>
	/// The protocol type, blot and batch choice. Every choice is passed to the library at once, so
	/// the observers of SelectedType and SelectedName already see the library set to it.
	/// </summary>
	public class ProtocolInfoVM : ObservableObject
	{
		private tl.god_wrapper _god;
		private string _selectedType;
		private ProtocolName _selectedName;
		private string _selectedBatch;

		public ProtocolInfoVM(tl.god_wrapper g)
		{
			_god = g;
			ProtocolNames = new List<ProtocolName>();
			RefreshBlots();
			SetName(null);
		}

		/// <summary>
		/// Conjugate of each blot, keyed by protocol type and blot name joined with no separator.
		/// </summary>
		public Dictionary<string, string> ConjugateTable { get; set; }

		public List<string> ProtocolTypes { get; private set; }
		public IEnumerable<ProtocolName> ProtocolNames { get; private set; }
		public IEnumerable<string> ProtocolTests { get; private set; }
		/// <summary>
		/// Batches of the selected blot, always followed by the ImportBatchComboText entry.
		/// </summary>
		public IEnumerable<string> ProtocolBatches { get; private set; }
		public bool HasBatches { get { return ProtocolBatches.Count() > 1; } }

		/// <summary>
		/// The tests the user enabled: a new blot enables all its tests. It is refilled without
		/// raising SelectedTests, because the results of a new blot are reset anyway.
		/// </summary>
		public List<string> SelectedTests { get; private set; }

		/// <summary>
		/// A new type refills ProtocolNames before any notification and clears the blot.
		/// </summary>
		public string SelectedType
		{
			get { return _selectedType; }
			set
			{
				if (_selectedType != value)
				{
					_selectedType = value;
					List<ProtocolName> names = new List<ProtocolName>();
					try {
						if (value != null) {
							foreach (string name in _god.get_protocol_names(value))
							{
								string conjugate;
								ConjugateTable.TryGetValue(value + name, out conjugate);
								names.Add(new ProtocolName { Name = name, Lines = _god.get_protocol_lines(value, name), Conjugate = conjugate,
								                             HasAntigenWarnign = _god.has_antigen_warning(value, name) });
							}
						}
					} catch (tl.exported.error e) { GodErrorHandler.HandleError(e.code); }
					ProtocolNames = names;
					RaisePropertyChanged("ProtocolNames");
					SetName(null);
					RaisePropertyChanged("SelectedType");
				}
			}
		}

		public ProtocolName SelectedName
		{
			get { return _selectedName; }
			set { if (_selectedName != value) { SetName(value); } }
		}

		/// <summary>
		/// The ImportBatchComboText entry is kept as the selection while "Import batch" is sent, and
		/// is not passed to the library. The receiver selects a batch afterwards.
		/// </summary>
		public string SelectedBatch
		{
			get { return _selectedBatch; }
			set
			{
				if (_selectedBatch != value)
				{
					_selectedBatch = value;
					if (value != Galtevik.Resources.Resources.ImportBatchComboText)
					{
						try { _god.set_batch(value); }
						catch (tl.exported.error e) { GodErrorHandler.HandleError(e.code); }
					}
					RaisePropertyChanged("SelectedBatch");
					if (value == Galtevik.Resources.Resources.ImportBatchComboText) { App.Messenger.NotifyColleagues("Import batch"); }
				}
			}
		}

		public void RefreshBlots()
		{
			ProtocolTypes = _god.get_protocol_types();
			RaisePropertyChanged("ProtocolTypes");
			SelectedType = null;
		}

		public void RefreshBatches()
		{
			List<string> batches = new List<string>();
			try {
				if (_selectedName != null) { batches = _god.get_batches(_selectedType, _selectedName.Name); }
			} catch (tl.exported.error e) { GodErrorHandler.HandleError(e.code); }
			batches.Add(Galtevik.Resources.Resources.ImportBatchComboText);
			ProtocolBatches = batches;
			RaisePropertyChanged("ProtocolBatches");
			RaisePropertyChanged("HasBatches");
		}

		/// <summary>
		/// Passes the blot to the library and clears its batch there, then refills the tests, all
		/// enabled, and the batches, with none selected.
		/// </summary>
		private void SetName(ProtocolName value)
		{
			_selectedName = value;
			_selectedBatch = null;
			List<string> tests = new List<string>();
			try {
				_god.set_protocol(_selectedType, value == null ? null : value.Name);
				_god.set_batch(null);
				if (value != null) { tests = _god.get_protocol_tests(_selectedType, value.Name); }
			} catch (tl.exported.error e) { GodErrorHandler.HandleError(e.code); }
			ProtocolTests = tests;
			SelectedTests = new List<string>(tests);
			RefreshBatches();
			RaisePropertyChanged("ProtocolTests");
			RaisePropertyChanged("SelectedBatch");
			RaisePropertyChanged("SelectedName");
		}
	}
}
