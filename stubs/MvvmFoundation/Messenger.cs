// Stand-in for MvvmFoundation.Wpf's Messenger: string-keyed broadcast between view models and views.
// Delivery is synchronous, and receivers are held by strong references.
using System;
using System.Collections.Generic;

namespace MvvmFoundation.Wpf
{
	public class Messenger
	{
		private readonly Dictionary<string, List<Action<object>>> _receivers = new Dictionary<string, List<Action<object>>>();

		public void Register(string message, Action callback)
		{
			Add(message, parameter => callback());
		}

		public void Register<T>(string message, Action<T> callback)
		{
			Add(message, parameter => callback((T)parameter));
		}

		public void NotifyColleagues(string message)
		{
			NotifyColleagues(message, null);
		}

		public void NotifyColleagues(string message, object parameter)
		{
			List<Action<object>> receivers;
			if (!_receivers.TryGetValue(message, out receivers))
				return;
			// A copy, so a receiver may register while it is called.
			foreach (Action<object> receiver in receivers.ToArray())
				receiver(parameter);
		}

		private void Add(string message, Action<object> receiver)
		{
			List<Action<object>> receivers;
			if (!_receivers.TryGetValue(message, out receivers))
				_receivers[message] = receivers = new List<Action<object>>();
			receivers.Add(receiver);
		}
	}
}
