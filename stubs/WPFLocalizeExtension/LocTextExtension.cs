// Stand-in for WPFLocalizeExtension's LocTextExtension: looks an "Assembly:Dictionary:Key" text up in
// the resources of that assembly, in a given culture.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace WPFLocalizeExtension.Extensions
{
	public class LocTextExtension
	{
		private readonly string _key;

		public LocTextExtension(string key)
		{
			_key = key;
		}

		public bool ResolveLocalizedValue<T>(out T value, CultureInfo culture)
		{
			value = default(T);
			string[] parts = _key.Split(':');
			Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == parts[0]);
			if (parts.Length != 3 || assembly == null)
				return false;
			object found = new ResourceManager(parts[0] + ".Resources." + parts[1], assembly).GetObject(parts[2], culture);
			if (!(found is T))
				return false;
			value = (T)found;
			return true;
		}
	}
}
