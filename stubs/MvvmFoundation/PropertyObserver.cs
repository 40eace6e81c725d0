// Stand-in for MvvmFoundation.Wpf's PropertyObserver<T>: calls a handler when a named property of an
// INotifyPropertyChanged source raises PropertyChanged.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;

namespace MvvmFoundation.Wpf
{
	public class PropertyObserver<T> where T : INotifyPropertyChanged
	{
		private readonly T _source;
		private readonly Dictionary<string, Action<T>> _handlers = new Dictionary<string, Action<T>>();

		public PropertyObserver(T source)
		{
			_source = source;
			_source.PropertyChanged += OnPropertyChanged;
		}

		public PropertyObserver<T> RegisterHandler(Expression<Func<T, object>> expression, Action<T> handler)
		{
			// A value-type property arrives boxed, wrapped in a Convert node.
			Expression body = expression.Body;
			if (body is UnaryExpression)
				body = ((UnaryExpression)body).Operand;
			string name = ((MemberExpression)body).Member.Name;

			Action<T> existing;
			_handlers[name] = _handlers.TryGetValue(name, out existing) ? existing + handler : handler;
			return this;
		}

		private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			Action<T> handler;
			if (e.PropertyName != null && _handlers.TryGetValue(e.PropertyName, out handler))
				handler(_source);
		}
	}
}
