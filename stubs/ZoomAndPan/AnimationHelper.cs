// Stand-in for the ZoomAndPan library's AnimationHelper: animates a double dependency property.
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace ZoomAndPan
{
	public static class AnimationHelper
	{
		/// <summary>
		/// Animates the property from its current value to toValue over the given seconds, then
		/// calls completed. The end value is set as the property's own value, so the property can
		/// be set again once the animation is over.
		/// </summary>
		public static void StartAnimation(UIElement element, DependencyProperty property, double toValue, double seconds, EventHandler completed)
		{
			double fromValue = (double)element.GetValue(property);
			element.SetValue(property, toValue);
			DoubleAnimation animation = new DoubleAnimation(fromValue, toValue, TimeSpan.FromSeconds(seconds));
			animation.FillBehavior = FillBehavior.Stop;
			if (completed != null)
				animation.Completed += completed;
			element.BeginAnimation(property, animation);
		}
	}
}
