/*
 * Holds process-wide display settings for line values: a display mode and the positive and
 * borderline thresholds, shared by every Line through static fields. In Intensity mode,
 * RenderValue and the display thresholds return raw intensities. In the other mode they divide by
 * a positivity index of (Positive + Borderline) × 50. Change only switches the mode; existing
 * lines show new values after Update is called.
 */
namespace Galtevik.Model
{
  public static class PositivityIndexDecorator
  {
    #region Static members

    private static ViewModel.DisplayValueType type;
    private static double? _Positive;
    private static double? _Borderline;
    #endregion

    #region Properties
    public static double Positive
    {
      // An unset threshold reads as 1.0, so with neither set the index is (1 + 1) × 50 = 100.
      get { return _Positive ?? 1.0d; }
      set { _Positive = value; }
    }

    public static double Borderline
    {
      get { return _Borderline ?? 1.0d; }
      set { _Borderline = value; }
    }

    public static double PositivityIndex
    {
      get
      {
        return (Positive + Borderline) * 50.0d;
      }
    }
    #endregion

    #region External methods
    public static double DisplayBorderline
    {
      get
      {
        if (type == ViewModel.DisplayValueType.Intensity)
        {
          return Borderline * 100.0d;
        }
        else
        {
          return Borderline * 100.0d / PositivityIndex;
        }
      }
    }
    public static double DisplayPositive
    {
      get
      {
        if (type == ViewModel.DisplayValueType.Intensity)
        {
          return Positive * 100.0d;
        }
        else
        {
          return Positive * 100.0d / PositivityIndex;
        }
      }
    }

    /// <summary>
    /// Example: Positive 0.1 and Borderline 0.085 give an index of 9.25, so a raw 18.5 renders as
    /// 2.0 outside Intensity mode.
    /// </summary>
    public static double RenderValue(double value_)
    {
      if (type == ViewModel.DisplayValueType.Intensity)
      {
        return value_;
      }
      else
      {
        return value_ / PositivityIndex;
      }
    }
    #endregion

    public static void Change(ViewModel.DisplayValueType type_)
    {
      type = type_;
    }
  }
}
