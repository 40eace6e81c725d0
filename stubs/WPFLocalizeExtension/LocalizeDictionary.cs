// Stand-in for WPFLocalizeExtension's LocalizeDictionary: the cultures the program's resources ship,
// and the switch of the thread's culture and of the UI culture the resources are read in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace WPFLocalizeExtension.Engine
{
	public class LocalizeDictionary
	{
		private static readonly LocalizeDictionary _instance = new LocalizeDictionary();
		private List<CultureInfo> _mergedAvailableCultures;

		public static LocalizeDictionary Instance
		{
			get { return _instance; }
		}

		/// <summary>
		/// InvariantCulture, for the neutral resources, then each culture that has a satellite
		/// resource assembly of the program beside it.
		/// </summary>
		public IEnumerable<CultureInfo> MergedAvailableCultures
		{
			get
			{
				if (_mergedAvailableCultures == null)
				{
					_mergedAvailableCultures = new List<CultureInfo>() { CultureInfo.InvariantCulture };
					Assembly program = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Galtevik");
					if (program != null)
					{
						string satellite = program.GetName().Name + ".resources.dll";
						foreach (string dir in Directory.GetDirectories(Path.GetDirectoryName(program.Location)))
						{
							if (!File.Exists(Path.Combine(dir, satellite)))
								continue;
							try
							{
								_mergedAvailableCultures.Add(CultureInfo.GetCultureInfo(Path.GetFileName(dir)));
							}
							catch (CultureNotFoundException)
							{
							}
						}
					}
				}
				return _mergedAvailableCultures;
			}
		}

		public CultureInfo Culture
		{
			set
			{
				Thread.CurrentThread.CurrentUICulture = value;
				Thread.CurrentThread.CurrentCulture = value;
				CultureInfo.DefaultThreadCurrentUICulture = value;
			}
		}
	}
}
