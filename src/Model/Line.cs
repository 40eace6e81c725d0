/*
 * Observable model of one detected line on a strip, holding its position, raw value, assignment
 * flags and name. It also keeps the protocol type and name needed to localize that name through
 * TextTable. DisplayValue passes the raw value through the shared PositivityIndexDecorator.
 * Setting Value raises only "Value", so callers call Update to refresh DisplayValue. CanEdit can
 * only become true for lines built with modification allowed.
 */
using System;
using MvvmFoundation.Wpf;
using Galtevik.Resources;
using Galtevik.ViewModel;

namespace Galtevik.Model
{
  public class Line : ObservableObject
  {
    private double _position;
    private double _value;
    private uint _assignmentFlag;
    private string _name;
    private readonly bool _modificationAllowed;
    private bool _canEdit;
    private string _protocol_type;
    private string _protocol_name;
    #region Movable positions of lines

    public double Position
    {
      get
      {
        return _position;
      }
      set
      {
        if (value != _position)
        {
          _position = value;
          RaisePropertyChanged("Position");
        }
      }
    }

    #endregion

    #region Line value

    public double Value
    {
      get
      {
        return _value;
      }
      set
      {
        if (value != _value)
        {
          _value = value;
          RaisePropertyChanged("Value");
        }
      }
    }
    /// <summary>
    /// Computed on every read from the decorator's current mode and thresholds, which are static
    /// state shared by all lines.
    /// </summary>
    public double DisplayValue
    {
      get
      {
        return PositivityIndexDecorator.RenderValue(_value);
      }
    }

    #endregion

    #region Assignment flag

    public uint Assignment
    {
      get { return _assignmentFlag; }
      set
      {
        if (value != _assignmentFlag)
        {
          _assignmentFlag = value;
          RaisePropertyChanged("Assignment");
        }
      }
    }

    #endregion

    public string Name
    {
      get { return _name; }
      set
      {
        if (value != _name)
        {
          _name = value;
          RaisePropertyChanged("Name");
        }
      }
    }

    /// <summary>
    /// Looks the name up for the current culture, using en-US when the culture name is empty. Falls
    /// back to the raw Name when TextTable returns null.
    /// </summary>
    public string LocalizedName
    {
      get
      {
        // Hledani jazyka
        string cultureName = String.IsNullOrEmpty(System.Globalization.CultureInfo.CurrentCulture.Name) ? ("en-US") : (System.Globalization.CultureInfo.CurrentCulture.Name);
        //hodnota nebo default 
        return TextTable.GetText(_protocol_type, _protocol_name, this.Name, cultureName) ?? this.Name;
      }
    }

    public int TestNumber { get; set; }

    public bool IsAntigenWarning { get; set; }
    public bool IsAntigenWarningIndependent { get; set; }

    /// <summary>
    /// For a line built without modification allowed, CanEdit always reads false and the setter
    /// neither stores the value nor raises an event.
    /// </summary>
    public bool CanEdit
    {
      get
      {
        return _modificationAllowed && _canEdit;
      }
      set
      {
        if (_modificationAllowed && (value != _canEdit))
        {
          _canEdit = value;
          RaisePropertyChanged("CanEdit");
        }
      }
    }

    #region Construction
    /// <summary>
    /// Builds a line with zero position, value and flags, an empty name and modification not
    /// allowed.
    /// </summary>
    public Line(string protocol_type, string protocol_name) : this(protocol_type, protocol_name, 0, 0, 0, "")
    {

    }

    /// <summary>
    /// _modificationAllowed is assigned before CanEdit is set, so the CanEdit setter already sees
    /// the final permission.
    /// </summary>
    public Line(string protocol_type, string protocol_name, double position_, double value_, uint assignment_, string name_, bool modificationAllowed_ = false)
    {
      _protocol_type = protocol_type;
      _protocol_name = protocol_name;
      Position = position_;
      Value = value_;
      Assignment = assignment_;
      Name = name_;
      _modificationAllowed = modificationAllowed_;
      CanEdit = false;
      IsAntigenWarning = false;
    }
    #endregion

    /// <summary>
    /// Call after Value or the decorator's mode or thresholds change, so that bindings re-read
    /// DisplayValue.
    /// </summary>
    public void Update()
    {
      this.RaisePropertyChanged("DisplayValue");
    }
  }
}
