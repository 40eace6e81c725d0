/*
 * Observable model of one strip, holding its image, intensity polylines, detected lines, test
 * results, description and selection state. Most setters raise PropertyChanged only when the value
 * actually changes. Selected and Description also broadcast a messenger notification carrying the
 * strip, so other parts can react without a reference to it. Lines and Tests are created on first
 * read and never return null; changes made to items inside them are announced through LinesEdited
 * and TestsEdited.
 */
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System;
using Galtevik.Resources;




namespace Galtevik.Model
{
  public class GStrip : BBox
  {
    #region Members
    protected bool _selected;
    private bool _highlighted;
    private Line _startLine;
    private PointCollection _intensityPolyline;
    private PointCollection _intensityPolylineHidden;
    private ObservableCollection<Line> _lines;
    private ObservableCollection<Test> _tests;
    private double _scale;
    private double _polylineStart;
    private uint _assignment;
    private string _description;
    private bool? _antigenWarning;
    private bool? _antigenWarningAlways;
    private string _antigenWarningMessage;
    private string _conjugateControlName;
    private bool? _conjugateControlResult;
    #endregion

    #region Public
    public int StripNumber { get; set; }
    /// <summary>
    /// Changing Selected raises the property event and then sends "GStrip selection changed" with
    /// this strip. Assigning the current value sends neither.
    /// </summary>
    public virtual bool Selected
    {
      get
      {
        return _selected;
      }
      set
      {
        if (value != _selected)
        {
          _selected = value;
          RaisePropertyChanged("Selected");
          App.Messenger.NotifyColleagues("GStrip selection changed", this);
        }
      }
    }
    public bool Highlighted
    {
      get
      {
        return _highlighted;
      }
      set
      {
        if (value != _highlighted)
        {
          _highlighted = value;
          RaisePropertyChanged("Highlighted");
        }
      }
    }

    /// <summary>
    /// Created on first read, so callers can add lines without a null check. Later reads return the
    /// same collection object.
    /// </summary>
    public ObservableCollection<Line> Lines
    {
      get { return _lines ?? (_lines = new ObservableCollection<Line>()); }
    }

    public ObservableCollection<Test> Tests
    {
      get { return _tests ?? (_tests = new ObservableCollection<Test>()); }
    }

    private ImageSource _img = null;
    public ImageSource StripImg
    {
      get { return _img; }
      // Unlike the other setters, this one raises PropertyChanged even when the same image is
      // assigned again.
      set { _img = value; RaisePropertyChanged("StripImg"); }
    }

    public uint Assignment
    {
      get { return _assignment; }
      set
      {
        if (_assignment != value)
        {
          _assignment = value;
          RaisePropertyChanged("Assignment");
        }
      }
    }

    public PointCollection IntensityPolyline
    {
      get { return _intensityPolyline; }
      set
      {
        if (_intensityPolyline != value)
        {
          _intensityPolyline = value;
          RaisePropertyChanged("IntensityPolyline");
        }
      }
    }

    public PointCollection IntensityPolylineHidden
    {
      get { return _intensityPolylineHidden; }
      set
      {
        if (_intensityPolylineHidden != value)
        {
          _intensityPolylineHidden = value;
          RaisePropertyChanged("IntensityPolylineHidden");
        }
      }
    }

    public Line StartLine
    {
      get
      {
        // Created once, at position 0 with value 1, no assignment flags and the localized
        // start-line name. It is the only line built here with modification allowed, so its
        // CanEdit can later be switched on.
        return _startLine ?? (_startLine = new Line(null, null, 0, 1, 0, Resources.Resources.StartLineName, true));
      }
    }

    public double DPI { get; set; }

    /// <summary>
    /// A changed description also sends "GStrip description changed"; both table exports read this
    /// value and treat null as empty.
    /// </summary>
    public string Description
    {
      get
      {
        return _description;
      }
      set
      {
        if (value != _description)
        {
          _description = value;
          RaisePropertyChanged("Description");
          App.Messenger.NotifyColleagues("GStrip description changed", this);
        }
      }
    }

    public double Scale
    {
      get { return _scale; }
      set
      {
        if (_scale != value)
        {
          _scale = value;
          RaisePropertyChanged("Scale");
        }
      }
    }

    public double PolylineStart
    {
      get { return _polylineStart; }
      set
      {
        if (_polylineStart != value)
        {
          _polylineStart = value;
          RaisePropertyChanged("PolylineStart");
        }
      }
    }

    public string ConjugateControlName
    {
      get { return _conjugateControlName; }
      set
      {
        if (_conjugateControlName != value)
        {
          _conjugateControlName = value;
          RaisePropertyChanged("ConjugateControlName");
        }
      }
    }

    public bool? ConjugateControlResult
    {
      get { return _conjugateControlResult; }
      set
      {
        if (_conjugateControlResult != value)
        {
          _conjugateControlResult = value;
          RaisePropertyChanged("ConjugateControlResult");
        }
      }
    }

    public bool? AntigenWarningResult
    {
      get { return _antigenWarning; }
      set
      {
        if (_antigenWarning != value)
        {
          _antigenWarning = value;
          RaisePropertyChanged("AntigenWarningResult");
        }
      }
    }
    //Varovani o antigenu 
    public string AntigenWarningMessage
    {
      get { return _antigenWarningMessage; }
      set
      {
        if (_antigenWarningMessage != value)
        {
          _antigenWarningMessage = value;
          RaisePropertyChanged("AntigenWarningMessage");
        }
      }
    }
    #endregion
    #region Construction
    /// <summary>
    /// A new strip starts selected and unhighlighted, with scale and DPI at 1.0 and no assignment
    /// flags.
    /// </summary>
    public GStrip()
    {
      _selected = true;
      _highlighted = false;
      _scale = 1.0f;
      _assignment = 0;
      DPI = 1.0;
    }
    #endregion
    #region Functions
    /// <summary>
    /// Called after Line objects inside Lines are edited, because changing an item's properties
    /// does not make the collection report a change to the Lines property.
    /// </summary>
    public void LinesEdited()
    {
      RaisePropertyChanged("Lines");
    }

    public void TestsEdited()
    {
      RaisePropertyChanged("Tests");
    }

    #endregion
  }
}
