// Stands in for System.Windows.ResourceDictionary, Style, Setter, DataTemplate and ItemsPanelTemplate: resources and templates read from XAML.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Markup;
using System.Xml.Linq;

namespace System.Windows
{
	public class ResourceDictionary : Dictionary<object, object>
	{
		private readonly Collection<ResourceDictionary> mergedDictionaries = new Collection<ResourceDictionary>();
		private Uri source;

		public Collection<ResourceDictionary> MergedDictionaries { get { return mergedDictionaries; } }

		// Setting Source reads that XAML dictionary into this one.
		public Uri Source
		{
			get { return source; }
			set
			{
				source = value;
				XamlLoader.LoadSource(this, value);
			}
		}

		// A missing key gives null; merged dictionaries are searched after this one, the last merged first.
		public new object this[object key]
		{
			get
			{
				object value;
				return TryGetResource(key, out value) ? value : null;
			}
			set { base[key] = value; }
		}

		public bool Contains(object key)
		{
			object value;
			return TryGetResource(key, out value);
		}

		internal bool TryGetResource(object key, out object value)
		{
			if (TryGetValue(key, out value))
				return true;
			for (var i = mergedDictionaries.Count - 1; i >= 0; i--)
				if (mergedDictionaries[i].TryGetResource(key, out value))
					return true;
			return false;
		}
	}

	public sealed class Setter
	{
		public Setter() { }

		public Setter(string property, object value)
		{
			Property = property;
			Value = value;
		}

		// The property's name, as XAML gives it.
		public string Property { get; set; }
		public object Value { get; set; }
	}

	public sealed class Style
	{
		// Elements whose implicit style was already looked for, so it is applied once only.
		private static readonly ConditionalWeakTable<FrameworkElement, object> implicitDone = new ConditionalWeakTable<FrameworkElement, object>();

		private readonly Collection<Setter> setters = new Collection<Setter>();

		public Style() { }

		public Style(Type targetType) { TargetType = targetType; }

		public Type TargetType { get; set; }
		public Style BasedOn { get; set; }
		public Collection<Setter> Setters { get { return setters; } }

		internal void Apply(FrameworkElement element)
		{
			Apply(element, false);
		}

		private void Apply(FrameworkElement element, bool keepLocalValues)
		{
			if (BasedOn != null)
				BasedOn.Apply(element, keepLocalValues);
			foreach (var setter in setters)
				XamlLoader.SetMember(element, setter.Property, setter.Value, keepLocalValues);
		}

		// Applies the style keyed by the element's type, found in its ancestors' or the application's
		// resources, to an element without a style; only once per element.
		internal static void ApplyImplicit(FrameworkElement element)
		{
			object done;
			if (implicitDone.TryGetValue(element, out done))
				return;
			implicitDone.Add(element, null);
			if (element.Style != null)
				return;
			var scope = new List<object>();
			for (var e = element; e != null; e = e.Parent as FrameworkElement)
				scope.Insert(0, e);
			var style = XamlLoader.FindResource(scope, element.GetType()) as Style;
			if (style != null)
				style.Apply(element, true);
		}

		// The loader applies implicit styles itself; later ApplyImplicit calls leave the element alone.
		internal static void MarkImplicitDone(FrameworkElement element)
		{
			object done;
			if (!implicitDone.TryGetValue(element, out done))
				implicitDone.Add(element, null);
		}
	}

	// A piece of XAML kept unread until LoadContent builds a fresh tree from it.
	public abstract class FrameworkTemplate
	{
		internal XElement Xml;
		// The object whose methods handle the template's events: the page or dictionary whose XAML holds it.
		internal object Component;
		// The objects that enclosed the template while it was read, for its {StaticResource} look-ups.
		internal object[] Scope;

		public DependencyObject LoadContent()
		{
			return Xml == null ? null : XamlLoader.LoadTemplate(this) as DependencyObject;
		}
	}

	public class DataTemplate : FrameworkTemplate
	{
	}

	public sealed class ItemsPanelTemplate : FrameworkTemplate
	{
	}
}
