// Plain stand-in for the analysis engine (tl.god_wrapper, "the god"). It keeps the imported blots
// and batches, and works on the input image in three stages: the strip area is the bounding box
// of the pixels darker than the background, the strips are the runs of dark columns inside it,
// and each strip's darkness profile along its length is read at the blot's line positions and
// graded by the batch's cut-offs. It is not a real analysis. Geometry is in pixels of the input
// image; blot line positions are in millimetres from the start line, converted with dpi.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using tl.exported;

namespace tl
{
	public class god_wrapper
	{
		class blot_line { public string name, test, warning; public double mm; }

		class blot
		{
			public string type, name;
			public List<string> tests = new List<string>();
			public List<blot_line> lines = new List<blot_line>();
			// batch name -> { positive cut-off, borderline cut-off }
			public Dictionary<string, double[]> batches = new Dictionary<string, double[]>();
		}

		class strip
		{
			public int x0, y0, x1, y1, start;
			public bool corrected, warning;
			public HashSet<string> overturned = new HashSet<string>();
			public double[] profile;
			public strip_info info;
		}

		List<blot> _blots = new List<blot>();
		Dictionary<string, int> _expected = new Dictionary<string, int>();
		Dictionary<string, calib> _scanners = new Dictionary<string, calib>();
		string _series;
		double _minVisibility;
		string _type, _batch;
		blot _blot;
		double _lastPositive, _lastBorderline;
		image_wrapper _image;
		byte[] _grey;
		double _darkBelow;
		int[] _area;
		List<strip> _strips = new List<strip>();
		stage _stage = stage.none;
		calib _calibration = new calib();
		string _logDir, _logPrefix;

		public string log_level { get; set; }
		public int dpi { get; set; } = 300;
		public string dtek_calibration { get; set; }

		public string version() { return "1.0"; }

		public void set_log_dir(string dir, string prefix) { _logDir = dir; _logPrefix = prefix; }

		/// <summary>config.xml: strip count of each protocol type and the precalibrated scanners.</summary>
		public void load_config(string path)
		{
			Read("config_unreadable", () =>
			{
				var doc = new XmlDocument();
				doc.Load(path);
				foreach (XmlElement p in doc.SelectNodes("config/protocols/protocol"))
					_expected[p.GetAttribute("type")] = int.Parse(p.GetAttribute("strips"), CultureInfo.InvariantCulture);
				foreach (XmlElement s in doc.SelectNodes("config/scanners/scanner"))
					_scanners[s.GetAttribute("name")] = new calib { visibility = 1, dark = D(s, "dark"), white = D(s, "white"), gamma = D(s, "gamma"),
						brightness = D(s, "brightness"), contrast = D(s, "contrast") };
			});
		}

		/// <summary>calibration.xml: the series name and the least visibility a calibration needs.</summary>
		public void load_calibration_reference(string path)
		{
			Read("calibration_unreadable", () =>
			{
				var doc = new XmlDocument();
				doc.Load(path);
				var c = (XmlElement)doc.SelectSingleNode("calibration");
				_minVisibility = D(c, "min_visibility");
				_series = c.GetAttribute("series");
			});
		}

		public void import_blots(string xml)
		{
			Read("blot_invalid", () =>
			{
				var doc = new XmlDocument();
				doc.LoadXml(xml);
				foreach (XmlElement b in doc.SelectNodes("test_line_clinical_diagnostics/immunoblot/blots/blot"))
				{
					var bl = new blot { type = b.GetAttribute("protocol"), name = b.GetAttribute("name") };
					foreach (XmlElement t in b.SelectNodes("tests/test")) bl.tests.Add(t.GetAttribute("name"));
					foreach (XmlElement l in b.SelectNodes("lines/line"))
						bl.lines.Add(new blot_line { name = l.GetAttribute("name"), mm = D(l, "position"), test = l.GetAttribute("test"), warning = l.GetAttribute("antigen_warning") });
					// A newer blot replaces the older one and keeps its batches.
					var old = _blots.FirstOrDefault(x => x.type == bl.type && x.name == bl.name);
					if (old != null) { bl.batches = old.batches; _blots.Remove(old); }
					if (_blot == old && old != null) _blot = bl;
					_blots.Add(bl);
				}
			});
		}

		/// <summary>Adds the batches of each blot in the XML; a batch of the same name is replaced.</summary>
		public void import_batch(string xml)
		{
			Read("batch_invalid", () =>
			{
				var doc = new XmlDocument();
				doc.LoadXml(xml);
				foreach (XmlElement b in doc.SelectNodes("test_line_clinical_diagnostics/immunoblot/blots/blot"))
				{
					var bl = Find(b.GetAttribute("protocol"), b.GetAttribute("name"));
					foreach (XmlElement c in b.SelectNodes("batch"))
						bl.batches[c.GetAttribute("name")] = new double[] { D(c, "positive"), D(c, "borderline") };
				}
			});
		}

		public List<string> get_protocol_types() { return _blots.Select(b => b.type).Distinct().ToList(); }

		public List<string> get_protocol_names(string type) { return _blots.Where(b => b.type == type).Select(b => b.name).ToList(); }

		public List<string> get_protocol_lines(string type, string name) { return Find(type, name).lines.Select(l => l.name).ToList(); }

		public List<string> get_protocol_tests(string type, string name) { return new List<string>(Find(type, name).tests); }

		public List<string> get_batches(string type, string name) { return Find(type, name).batches.Keys.ToList(); }

		/// <summary>A new type drops the strips; a new blot of the same type only drops the results.</summary>
		public void set_protocol(string type, string name)
		{
			Drop(type == _type ? stage.strips_separated : stage.none);
			_type = type;
			_blot = name == null ? null : Find(type, name);
		}

		/// <summary>The batch is looked up in the selected blot when the lines are graded.</summary>
		public void set_batch(string batch)
		{
			Drop(stage.strips_separated);
			_batch = batch;
		}

		public int expected_strip_count { get { return _type != null && _expected.ContainsKey(_type) ? _expected[_type] : 0; } }

		public int get_test_number_by_line_name(string type, string name, string line)
		{
			var b = Find(type, name);
			var l = b.lines.FirstOrDefault(x => x.name == line);
			return l == null ? -1 : b.tests.IndexOf(l.test);
		}

		public bool has_antigen_warning(string type, string name) { return Find(type, name).lines.Any(l => l.warning != ""); }

		public bool is_antigen_warning_line(string type, string name, string line) { return Warning(type, name, line) != ""; }

		public bool is_line_antigen_warning(string type, string name, string line) { return is_antigen_warning_line(type, name, line); }

		public bool is_antigen_warning_line_always(string type, string name, string line) { return Warning(type, name, line) == "always"; }

		public image_wrapper input_image
		{
			get { return Need(_image, "no_image"); }
			set { _image = value; Drop(stage.none); }
		}

		public bool load_input_image(string path)
		{
			Read("image_unreadable", () =>
			{
				using (var s = File.OpenRead(path))
				{
					var bgr = new FormatConvertedBitmap(BitmapFrame.Create(s, BitmapCreateOptions.None, BitmapCacheOption.OnLoad), PixelFormats.Bgr24, null, 0);
					var img = new image_wrapper { width = bgr.PixelWidth, height = bgr.PixelHeight, data = new byte[bgr.PixelWidth * bgr.PixelHeight * 3] };
					bgr.CopyPixels(img.data, img.width * 3, 0);
					input_image = img;
				}
			});
			return true;
		}

		public void save_input_image(string path)
		{
			var img = input_image;
			Read("image_not_saved", () =>
			{
				var enc = new JpegBitmapEncoder();
				enc.Frames.Add(BitmapFrame.Create(BitmapSource.Create(img.width, img.height, dpi, dpi, PixelFormats.Bgr24, null, img.data, img.width * 3)));
				using (var s = File.Create(path)) enc.Save(s);
			});
		}

		public void set_calibration_data(double dark, double white, double gamma)
		{
			_calibration.dark = dark;
			_calibration.white = white;
			_calibration.gamma = gamma;
		}

		public void set_extended_calibration_data(double saturation, double contrast, double gamma, double brightness)
		{
			_calibration.extended = true;
			_calibration.extended_saturation = saturation;
			_calibration.extended_contrast = contrast;
			_calibration.extended_gamma = gamma;
			_calibration.extended_brightness = brightness;
		}

		public void clear_calibration_data() { _calibration = new calib(); }

		public calib calibration_data { get { return _calibration; } }

		public IEnumerable<string> known_scanner_list { get { return _scanners.Keys.ToList(); } }

		public calib get_precalibrated_values(string scanner)
		{
			calib c;
			return _scanners.TryGetValue(scanner ?? "", out c) ? c : null;
		}

		public string calibration_series() { return Need(_series, "no_calibration_reference"); }

		/// <summary>
		/// Dark and white are the 1st and 99th percentiles of the grey levels of the input image,
		/// and gamma maps the median to mid-grey. Visibility is white - dark, or 0 below the
		/// reference's least visibility.
		/// </summary>
		public calib compute_calibration()
		{
			calibration_series();
			var hist = new int[256];
			foreach (byte g in Grey(input_image)) hist[g]++;
			var c = new calib { dark = Percentile(hist, 0.01) / 255.0, white = Percentile(hist, 0.99) / 255.0 };
			c.visibility = c.white - c.dark < _minVisibility ? 0 : c.white - c.dark;
			double mid = (Percentile(hist, 0.5) / 255.0 - c.dark) / (c.white - c.dark);
			if (c.visibility > 0 && mid > 0 && mid < 1) c.gamma = Math.Log(0.5) / Math.Log(mid);
			return c;
		}

		public stage current_stage { get { return _stage; } }

		public void run_until(stage s)
		{
			var img = input_image;
			if (_stage < stage.strip_area_locked && s >= stage.strip_area_locked)
			{
				FindArea(img);
				_stage = stage.strip_area_locked;
			}
			if (_stage < stage.strips_separated && s >= stage.strips_separated)
			{
				FindStrips(img);
				_stage = stage.strips_separated;
			}
			if (_stage < stage.all_done && s >= stage.all_done)
			{
				var cut = Cutoffs();
				for (int i = 0; i < _strips.Count; i++) Grade(_strips[i], cut);
				_stage = stage.all_done;
			}
		}

		/// <summary>Recomputes one strip; its results exist only once the image is at all_done.</summary>
		public void run_strip_until(stage s, int strip)
		{
			var st = Strip(strip);
			if (s >= stage.all_done && _stage >= stage.all_done) Grade(st, Cutoffs());
		}

		public double last_positive_th() { return _lastPositive; }

		public double last_borderline_th() { return _lastBorderline; }

		public rotated_rect strip_area_bbox { get { Need(_area, "wrong_stage"); return Box(_area[0], _area[1], _area[2], _area[3]); } }

		public int strip_count { get { if (_stage < stage.strips_separated) throw new error("wrong_stage"); return _strips.Count; } }

		public rotated_rect get_strip_bbox(int strip) { var s = Strip(strip); return Box(s.x0, s.y0, s.x1, s.y1); }

		/// <summary>The strip laid along x with its top end on the right, so turning it by 270 degrees gives it as it lies.</summary>
		public image_wrapper get_strip_image(int strip) { return StripImage(Strip(strip), true); }

		/// <summary>The strip laid along x from its top end, one pixel for each profile sample.</summary>
		public image_wrapper get_strip_detail(int strip) { return StripImage(Strip(strip), false); }

		public double[] get_strip_polyline(int strip) { return Strip(strip).profile; }

		public int get_strip_function_start(int strip) { return Strip(strip).start; }

		public double get_strip_function_scaling(int strip) { Strip(strip); return 1.0; }

		public strip_info get_strip_info(int strip) { return Need(Graded(strip).info, "wrong_stage"); }

		public bool get_antigen_warning(int strip) { return Graded(strip).warning; }

		public void set_strip_start_line(int strip, int position)
		{
			var s = Strip(strip);
			s.start = position;
			s.corrected = true;
		}

		public void overturn_line(int strip, string lineName) { Strip(strip).overturned.Add(KnownLine(lineName)); }

		public void cancel_line_overturn(int strip, string lineName) { Strip(strip).overturned.Remove(KnownLine(lineName)); }

		void FindArea(image_wrapper img)
		{
			_grey = Grey(img);
			var hist = new int[256];
			foreach (byte g in _grey) hist[g]++;
			// The background is the median grey level; dark is below 80 % of it.
			_darkBelow = Percentile(hist, 0.5) * 0.8;
			int x0 = img.width, y0 = img.height, x1 = -1, y1 = -1;
			for (int y = 0; y < img.height; y++)
				for (int x = 0; x < img.width; x++)
					if (_grey[y * img.width + x] < _darkBelow)
					{
						x0 = Math.Min(x0, x); x1 = Math.Max(x1, x);
						y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
					}
			if (x1 < 0) throw new error("no_strip_area");
			_area = new int[] { x0, y0, x1, y1 };
		}

		/// <summary>
		/// A column of the area is dark when half its pixels are; a run of dark columns at least
		/// 1 mm wide is a strip, and it spans the rows where half its columns are dark.
		/// </summary>
		void FindStrips(image_wrapper img)
		{
			int w = img.width, run = -1;
			for (int x = _area[0]; x <= _area[2] + 1; x++)
			{
				bool dark = x <= _area[2] && Enumerable.Range(_area[1], _area[3] - _area[1] + 1).Count(y => _grey[y * w + x] < _darkBelow) * 2 >= _area[3] - _area[1] + 1;
				if (dark && run < 0) run = x;
				if (dark || run < 0) continue;
				var s = new strip { x0 = run, x1 = x - 1, y0 = -1 };
				run = -1;
				if (s.x1 - s.x0 + 1 < dpi / 25.4) continue;
				for (int y = _area[1]; y <= _area[3]; y++)
					if (Enumerable.Range(s.x0, s.x1 - s.x0 + 1).Count(c => _grey[y * w + c] < _darkBelow) * 2 >= s.x1 - s.x0 + 1)
					{
						if (s.y0 < 0) s.y0 = y;
						s.y1 = y;
					}
				if (s.y0 < 0) continue;
				// Darkness of each row against the strip's own (median) level, 0..1.
				var mean = Enumerable.Range(s.y0, s.y1 - s.y0 + 1).Select(y => Enumerable.Range(s.x0, s.x1 - s.x0 + 1).Average(c => (double)_grey[y * w + c])).ToArray();
				double body = mean.OrderBy(m => m).ElementAt(mean.Length / 2);
				s.profile = mean.Select(m => Math.Max(0, (body - m) / Math.Max(body, 1))).ToArray();
				_strips.Add(s);
			}
			if (_strips.Count == 0) throw new error("no_strips");
		}

		/// <summary>
		/// Each blot line is read as the highest darkness within 0.5 mm of its position and graded
		/// by the cut-offs; an overturned line is negative. A test takes the best grade of its
		/// lines, and is unassignable when the reference line is below the borderline cut-off.
		/// </summary>
		void Grade(strip s, double[] cut)
		{
			var si = new strip_info { detected = true, start_line = s.start,
				assignment = strip_info.DETECTED | strip_info.START_LINE_SET | (s.corrected ? strip_info.START_LINE_CORRECTED : 0) };
			int win = (int)Math.Round(dpi / 50.8);
			s.warning = false;
			foreach (var bl in _blot.lines)
			{
				var l = new line { position = Math.Round(bl.mm * dpi / 25.4) };
				int c = s.start + (int)l.position;
				if (c >= 0 && c < s.profile.Length)
				{
					for (int k = Math.Max(0, c - win); k <= Math.Min(s.profile.Length - 1, c + win); k++) l.intensity = Math.Max(l.intensity, s.profile[k]);
					l.flags = s.overturned.Contains(bl.name) ? line.NEGATIVE | line.OVERTURNED
						: l.intensity >= cut[0] ? line.POSITIVE : l.intensity >= cut[1] ? line.BORDERLINE : line.NEGATIVE;
				}
				if (bl.name == "Reference" && l.intensity < cut[1]) si.assignment |= strip_info.REF_LINE_NOT_FOUND;
				if (bl.warning != "" && (l.flags & line.POSITIVE) != 0) s.warning = true;
				si.lines.Add(l);
			}
			foreach (string test in _blot.tests)
			{
				uint r = strip_info.UNASSIGNABLE;
				for (int i = 0; i < _blot.lines.Count && (si.assignment & strip_info.REF_LINE_NOT_FOUND) == 0; i++)
				{
					uint f = si.lines[i].flags;
					if (_blot.lines[i].test != test || f == 0) continue;
					if ((f & line.POSITIVE) != 0) r = strip_info.POSITIVE;
					else if ((f & line.BORDERLINE) != 0 && r != strip_info.POSITIVE) r = strip_info.BORDERLINE;
					else if (r == strip_info.UNASSIGNABLE) r = strip_info.NEGATIVE;
				}
				si.results[test] = r;
			}
			s.info = si;
		}

		double[] Cutoffs()
		{
			double[] cut;
			if (Need(_blot, "no_blot").batches.TryGetValue(_batch ?? "", out cut) == false) throw new error("no_batch");
			_lastPositive = cut[0];
			_lastBorderline = cut[1];
			return cut;
		}

		image_wrapper StripImage(strip s, bool topRight)
		{
			int len = s.y1 - s.y0 + 1, wid = s.x1 - s.x0 + 1;
			var img = new image_wrapper { width = len, height = wid, data = new byte[len * wid * 3] };
			for (int y = 0; y < wid; y++)
				for (int x = 0; x < len; x++)
					Array.Copy(_image.data, ((s.y0 + (topRight ? len - 1 - x : x)) * _image.width + s.x0 + y) * 3, img.data, (y * len + x) * 3, 3);
			return img;
		}

		void Drop(stage s)
		{
			if (_stage > s) _stage = s;
			if (s < stage.strips_separated) _strips.Clear();
			if (s < stage.strip_area_locked) _area = null;
		}

		strip Strip(int i)
		{
			if (i < 0 || i >= _strips.Count) throw new error("bad_strip");
			return _strips[i];
		}

		strip Graded(int i)
		{
			if (_stage < stage.all_done) throw new error("wrong_stage");
			return Strip(i);
		}

		blot Find(string type, string name)
		{
			return Need(_blots.FirstOrDefault(b => b.type == type && b.name == name), "unknown_blot");
		}

		string Warning(string type, string name, string line)
		{
			var l = Find(type, name).lines.FirstOrDefault(x => x.name == line);
			return l == null ? "" : l.warning;
		}

		string KnownLine(string name)
		{
			if (!Need(_blot, "no_blot").lines.Any(l => l.name == name)) throw new error("unknown_line");
			return name;
		}

		static rotated_rect Box(int x0, int y0, int x1, int y1)
		{
			return new rotated_rect { center = new System.Drawing.Point((x0 + x1 + 1) / 2, (y0 + y1 + 1) / 2), size = new System.Drawing.Size(x1 - x0 + 1, y1 - y0 + 1) };
		}

		static byte[] Grey(image_wrapper img)
		{
			var g = new byte[img.width * img.height];
			for (int i = 0; i < g.Length; i++) g[i] = (byte)((img.data[3 * i] + img.data[3 * i + 1] + img.data[3 * i + 2]) / 3);
			return g;
		}

		/// <summary>The lowest grey level at or below which the fraction q of the pixels lies.</summary>
		static int Percentile(int[] hist, double q)
		{
			long total = hist.Sum(), sum = 0;
			for (int v = 0; v < 256; v++)
				if ((sum += hist[v]) >= q * total) return v;
			return 255;
		}

		static double D(XmlElement e, string attribute) { return double.Parse(e.GetAttribute(attribute), CultureInfo.InvariantCulture); }

		static T Need<T>(T value, string code) where T : class
		{
			if (value == null) throw new error(code);
			return value;
		}

		/// <summary>Runs a read or write; any failure but an engine error becomes an engine error with the code.</summary>
		static void Read(string code, Action a)
		{
			try { a(); }
			catch (error) { throw; }
			catch (Exception) { throw new error(code); }
		}
	}
}
