// Stands in for System.Windows.Media.Animation: a storyboard's Begin sets each animation's final value at once.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace System.Windows.Media.Animation
{
	public enum EasingMode { EaseOut, EaseIn, EaseInOut }

	public interface IEasingFunction
	{
		double Ease(double normalizedTime);
	}

	public class EasingFunctionBase : DependencyObject, IEasingFunction
	{
		public EasingMode EasingMode { get; set; }

		/// <summary>
		/// Returns the time unchanged for every EasingMode and subclass, while Silverlight's easing
		/// functions bend it into their curves.
		/// </summary>
		public double Ease(double normalizedTime) { return normalizedTime; }
	}

	public class QuadraticEase : EasingFunctionBase
	{
	}

	public struct KeyTime
	{
		public TimeSpan TimeSpan { get; private set; }

		public static KeyTime FromTimeSpan(TimeSpan timeSpan) { return new KeyTime { TimeSpan = timeSpan }; }

		public static implicit operator KeyTime(TimeSpan timeSpan) { return FromTimeSpan(timeSpan); }
	}

	public class Timeline : DependencyObject
	{
		public Duration Duration { get; set; }
		public TimeSpan? BeginTime { get; set; }
		public bool AutoReverse { get; set; }

		public event EventHandler Completed;

		internal void RaiseCompleted()
		{
			if (Completed != null)
				Completed(this, EventArgs.Empty);
		}

		// The value the animation ends on, or null when it has none.
		internal virtual double? FinalValue { get { return null; } }
	}

	public class DoubleAnimation : Timeline
	{
		public double? From { get; set; }
		public double? To { get; set; }
		public double? By { get; set; }
		public IEasingFunction EasingFunction { get; set; }

		internal override double? FinalValue
		{
			// With By but no From this gives null, so Begin leaves the target alone, while
			// Silverlight animates from the current value by By.
			get { return To ?? (From.HasValue && By.HasValue ? From + By : From); }
		}
	}

	public abstract class DoubleKeyFrame : DependencyObject
	{
		public KeyTime KeyTime { get; set; }
		public double Value { get; set; }
	}

	public class DiscreteDoubleKeyFrame : DoubleKeyFrame { }
	public class LinearDoubleKeyFrame : DoubleKeyFrame { }

	public class DoubleKeyFrameCollection : Collection<DoubleKeyFrame> { }

	public class DoubleAnimationUsingKeyFrames : Timeline
	{
		public DoubleAnimationUsingKeyFrames() { KeyFrames = new DoubleKeyFrameCollection(); }

		public DoubleKeyFrameCollection KeyFrames { get; private set; }

		internal override double? FinalValue
		{
			get
			{
				var last = KeyFrames.OrderBy(k => k.KeyTime.TimeSpan).LastOrDefault();
				return last == null ? (double?)null : last.Value;
			}
		}
	}

	public class TimelineCollection : Collection<Timeline> { }

	public class Storyboard : Timeline
	{
		public static readonly DependencyProperty TargetNameProperty =
			DependencyProperty.RegisterAttached("TargetName", typeof(string), typeof(Storyboard), new PropertyMetadata(null));
		public static readonly DependencyProperty TargetPropertyProperty =
			DependencyProperty.RegisterAttached("TargetProperty", typeof(PropertyPath), typeof(Storyboard), new PropertyMetadata(null));

		private static readonly ConditionalWeakTable<Timeline, DependencyObject> targets = new ConditionalWeakTable<Timeline, DependencyObject>();

		public Storyboard() { Children = new TimelineCollection(); }

		public TimelineCollection Children { get; private set; }

		public static void SetTarget(Timeline timeline, DependencyObject target) { targets.AddOrUpdate(timeline, target); }

		public static void SetTargetName(Timeline element, string name) { element.SetValue(TargetNameProperty, name); }

		public static string GetTargetName(Timeline element) { return (string)element.GetValue(TargetNameProperty); }

		public static void SetTargetProperty(Timeline element, PropertyPath path) { element.SetValue(TargetPropertyProperty, path); }

		public static PropertyPath GetTargetProperty(Timeline element) { return (PropertyPath)element.GetValue(TargetPropertyProperty); }

		// The element that declares the storyboard (the XAML loader sets it); target names are looked up from it.
		internal FrameworkElement NameScope;

		/// <summary>
		/// Duration, BeginTime and AutoReverse are ignored, and Completed is raised before Begin
		/// returns, while Silverlight animates over time and raises Completed later.
		/// </summary>
		public void Begin()
		{
			foreach (var child in Children.ToList())
			{
				var value = child.FinalValue;
				var target = FindTarget(child);
				var path = GetTargetProperty(child) ?? GetTargetProperty(this);
				if (value.HasValue && target != null && path != null)
					SetFinal(target, path.Path, value.Value);
				child.RaiseCompleted();
			}
			RaiseCompleted();
		}

		/// <summary>
		/// Does nothing, so the values Begin set stay in place, while Silverlight's Stop returns
		/// the properties to their non-animated values.
		/// </summary>
		public void Stop() { }

		private DependencyObject FindTarget(Timeline child)
		{
			DependencyObject target;
			if (targets.TryGetValue(child, out target) || targets.TryGetValue(this, out target))
				return target;
			var name = GetTargetName(child) ?? GetTargetName(this);
			if (name == null)
				return null;
			var scope = NameScope ?? Application.Current.RootVisual as FrameworkElement;
			return scope == null ? null : scope.FindName(name) as DependencyObject;
		}

		// Sets "Name", "(Owner.Name)" or "(Owner.Name).(Other.Name)"-free simple paths on the target.
		private static void SetFinal(DependencyObject target, string path, double value)
		{
			var name = path.Trim('(', ')');
			var dot = name.LastIndexOf('.');
			if (dot >= 0)
				name = name.Substring(dot + 1);
			var dp = DependencyProperty.Find(target.GetType(), name);
			if (dp != null)
			{
				target.SetValue(dp, value);
				return;
			}
			var property = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
			if (property != null && property.CanWrite)
				property.SetValue(target, Convert.ChangeType(value, property.PropertyType), null);
		}
	}
}
