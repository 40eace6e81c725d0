// Plain stand-in for the analysis engine's exported types (tl.exported): the error, the stages,
// the line and strip records with their flags, the calibration record, the image and the box.
using System;
using System.Collections.Generic;

namespace tl.exported
{
	/// <summary>An engine failure; code is the key of its message in the program's GodErrors.</summary>
	public class error : Exception
	{
		public string code;

		public error(string code_) : base(code_) { code = code_; }
	}

	/// <summary>Stages of the analysis of the input image, in the order they are reached.</summary>
	public enum stage { none, strip_area_locked, strips_separated, all_done }

	/// <summary>
	/// A line of a strip: position in pixels from the start line, intensity 0..1 (darkness
	/// against the strip's own level) and flags. A line beyond the strip end has no flags.
	/// </summary>
	public class line
	{
		public const uint POSITIVE = 0x1, NEGATIVE = 0x2, BORDERLINE = 0x4, UNCLEAR = 0x20, BROKEN = 0x40, OVERTURNED = 0x80;

		public double position;
		public double intensity;
		public uint flags;
	}

	/// <summary>
	/// Result of a strip: assignment flags, start line in pixels from the strip's top end, its
	/// lines in the blot's order, and a POSITIVE/BORDERLINE/NEGATIVE/UNASSIGNABLE word per test.
	/// The grades have the values of the line grades.
	/// </summary>
	public class strip_info
	{
		public const uint POSITIVE = line.POSITIVE, NEGATIVE = line.NEGATIVE, BORDERLINE = line.BORDERLINE, UNASSIGNABLE = 0x8, INVALID = 0x10,
			DETECTED = 0x100, START_LINE_SET = 0x200, START_LINE_CORRECTED = 0x400, REF_LINE_NOT_FOUND = 0x800, ANTIGEN_WARNING = 0x1000;

		public uint assignment;
		public bool detected;
		public double start_line;
		public Dictionary<string, uint> results = new Dictionary<string, uint>();
		internal List<line> lines = new List<line>();

		public int size() { return lines.Count; }

		public line at(int i) { return lines[i]; }
	}

	/// <summary>Scanner calibration; grey levels 0..1. A calibration is valid when visibility is above 0.</summary>
	public class calib
	{
		public double visibility, dark, white = 1, gamma = 1, brightness, contrast;
		public bool extended;
		public double extended_saturation, extended_contrast, extended_gamma, extended_brightness;
	}

	/// <summary>24-bit BGR pixels, 3 bytes a pixel, rows top to bottom, no padding (stride = width * 3).</summary>
	public class image_wrapper
	{
		public byte[] data;
		public int width;
		public int height;
	}

	/// <summary>A box in pixels of the input image: centre, size and angle in radians.</summary>
	public class rotated_rect
	{
		public System.Drawing.Point center;
		public System.Drawing.Size size;
		public double angle;
	}
}
