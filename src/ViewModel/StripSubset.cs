using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using MvvmFoundation.Wpf;
using Galtevik.Model;

namespace Galtevik.ViewModel
{
	/// <summary>
	/// The strips offered for a report, all of them chosen at first, as the report without a
	/// subset uses them all. Confirmed is set by the dialog on OK.
	/// </summary>
	public class StripSubset
	{
		public StripSubset(IEnumerable<GStrip> strips)
		{
			Strips = new ObservableCollection<StripSubsetItem>(strips.Select(s => new StripSubsetItem(s)));
		}

		public ObservableCollection<StripSubsetItem> Strips { get; }
		public bool Confirmed { get; set; }
		public List<GStrip> Selection { get { return Strips.Where(i => i.Selected).Select(i => i.Strip).ToList(); } }
	}

	public class StripSubsetItem : ObservableObject
	{
		private bool _selected;

		public StripSubsetItem(GStrip strip)
		{
			Strip = strip;
			_selected = true;
		}

		public GStrip Strip { get; }
		public bool Selected
		{
			get { return _selected; }
			set { if (_selected != value) { _selected = value; RaisePropertyChanged("Selected"); } }
		}
	}
}
