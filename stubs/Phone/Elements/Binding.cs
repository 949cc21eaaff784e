// Stands in for System.Windows.Data: one-way bindings that follow INotifyPropertyChanged and dependency property changes.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace System.Windows
{
	public class PropertyPath
	{
		public PropertyPath(string path) { Path = path ?? ""; }

		public PropertyPath(string path, params object[] pathParameters) : this(path) { }

		public string Path { get; private set; }
	}
}

namespace System.Windows.Data
{
	public enum BindingMode { OneWay, TwoWay }

	public interface IValueConverter
	{
		object Convert(object value, Type targetType, object parameter, CultureInfo culture);
		object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
	}

	public class Binding
	{
		public Binding() { Path = new PropertyPath(""); }

		public Binding(string path) { Path = new PropertyPath(path); }

		public PropertyPath Path { get; set; }
		public object Source { get; set; }
		/// <summary>
		/// Mode is stored but BindingExpression never reads it, so a TwoWay binding never writes
		/// the target's changes back to the source, unlike Silverlight.
		/// </summary>
		public BindingMode Mode { get; set; }
		public IValueConverter Converter { get; set; }
		public object ConverterParameter { get; set; }
	}

	public class BindingExpression
	{
		private readonly Binding binding;
		private readonly FrameworkElement target;
		private readonly List<Action> unsubscribe = new List<Action>();

		internal BindingExpression(Binding binding, FrameworkElement target, DependencyProperty property)
		{
			this.binding = binding;
			this.target = target;
			TargetProperty = property;
		}

		internal DependencyProperty TargetProperty { get; private set; }

		internal void Attach() { Update(); }

		internal void OnContextChanged()
		{
			if (binding.Source == null)
				Update();
		}

		// Reads the path again, follows its objects for changes, and sets the target.
		private void Update()
		{
			foreach (var action in unsubscribe)
				action();
			unsubscribe.Clear();

			object value;
			if (!Resolve(out value))
			{
				target.ClearValue(TargetProperty);
				return;
			}
			if (binding.Converter != null)
				value = binding.Converter.Convert(value, TargetProperty.PropertyType, binding.ConverterParameter, CultureInfo.CurrentCulture);
			object converted;
			if (TryConvert(value, TargetProperty.PropertyType, out converted))
				target.SetValue(TargetProperty, converted);
			else
				target.ClearValue(TargetProperty);
		}

		private object StartObject()
		{
			if (binding.Source != null)
				return binding.Source;
			if (TargetProperty == FrameworkElement.DataContextProperty)
			{
				var parent = target.Parent as FrameworkElement;
				return parent == null ? null : parent.DataContext;
			}
			return target.DataContext;
		}

		private bool Resolve(out object value)
		{
			value = StartObject();
			if (value == null)
				return binding.Source != null;
			foreach (var name in Segments())
				if (value == null || !Step(ref value, name))
					return false;
			return true;
		}

		private string[] Segments()
		{
			var path = binding.Path == null ? "" : binding.Path.Path.Trim();
			if (path == "" || path == ".")
				return new string[0];
			// Splits on every dot, so an indexer such as Items[0] or an attached property such as
			// (Grid.Row) fails to resolve and the target is cleared, while Silverlight paths
			// accept both.
			return path.Split('.');
		}

		// Moves from an object to the value of one of its properties, following its changes.
		private bool Step(ref object value, string name)
		{
			var source = value;
			var dependencyObject = source as DependencyObject;
			var dp = dependencyObject == null ? null : DependencyProperty.Find(source.GetType(), name);
			Follow(source, name, dp);
			if (dp != null)
			{
				value = dependencyObject.GetValue(dp);
				return true;
			}
			var property = source.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
			if (property == null || property.GetIndexParameters().Length != 0)
				return false;
			value = property.GetValue(source, null);
			return true;
		}

		private void Follow(object source, string name, DependencyProperty dp)
		{
			var notifying = source as INotifyPropertyChanged;
			if (notifying != null)
			{
				PropertyChangedEventHandler handler = (s, e) =>
				{
					if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == name)
						Update();
				};
				notifying.PropertyChanged += handler;
				unsubscribe.Add(() => notifying.PropertyChanged -= handler);
			}
			var dependencyObject = source as DependencyObject;
			if (dp != null && dependencyObject != null)
			{
				EventHandler<DependencyPropertyChangedEventArgs> handler = (s, e) =>
				{
					if (e.Property == dp)
						Update();
				};
				dependencyObject.AnyPropertyChanged += handler;
				unsubscribe.Add(() => dependencyObject.AnyPropertyChanged -= handler);
			}
		}

		// Fits a value to the target property's type (numbers, text, and a Uri or path for an image).
		internal static bool TryConvert(object value, Type type, out object result)
		{
			result = value;
			if (value == null)
				return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
			if (type.IsInstanceOfType(value))
				return true;
			var underlying = Nullable.GetUnderlyingType(type) ?? type;
			if (underlying == typeof(string))
			{
				result = value.ToString();
				return true;
			}
			if (typeof(ImageSource).IsAssignableFrom(type) && (value is Uri || value is string))
			{
				var uri = value as Uri ?? new Uri((string)value, UriKind.RelativeOrAbsolute);
				result = new BitmapImage(uri);
				return true;
			}
			if (underlying.IsEnum && value is string)
			{
				result = Enum.Parse(underlying, (string)value, true);
				return true;
			}
			if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(underlying))
			{
				try
				{
					result = System.Convert.ChangeType(value, underlying, CultureInfo.InvariantCulture);
					return true;
				}
				catch (Exception)
				{
					return false;
				}
			}
			return false;
		}
	}
}
