// Stands in for System.Windows.DependencyObject / DependencyProperty / PropertyMetadata: a plain property store with change callbacks.
using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace System.Windows
{
	public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

	public class PropertyMetadata
	{
		public PropertyMetadata() { }
		public PropertyMetadata(object defaultValue) { DefaultValue = defaultValue; }
		public PropertyMetadata(PropertyChangedCallback propertyChangedCallback) { PropertyChangedCallback = propertyChangedCallback; }
		public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
		{
			DefaultValue = defaultValue;
			PropertyChangedCallback = propertyChangedCallback;
		}

		public object DefaultValue { get; set; }
		public PropertyChangedCallback PropertyChangedCallback { get; set; }

		// Whether an element without a local value takes the value of its nearest ancestor that has one.
		internal bool Inherits { get; set; }
	}

	public class DependencyPropertyChangedEventArgs : EventArgs
	{
		public DependencyPropertyChangedEventArgs(DependencyProperty property, object oldValue, object newValue)
		{
			Property = property;
			OldValue = oldValue;
			NewValue = newValue;
		}

		public DependencyProperty Property { get; private set; }
		public object OldValue { get; private set; }
		public object NewValue { get; private set; }
	}

	public class DependencyProperty
	{
		private static readonly List<DependencyProperty> registered = new List<DependencyProperty>();

		private DependencyProperty(string name, Type propertyType, Type ownerType, PropertyMetadata metadata, bool attached)
		{
			Name = name;
			PropertyType = propertyType;
			OwnerType = ownerType;
			Metadata = metadata ?? new PropertyMetadata();
			IsAttached = attached;
			if (Metadata.DefaultValue == null && propertyType.IsValueType && Nullable.GetUnderlyingType(propertyType) == null)
				Metadata.DefaultValue = Activator.CreateInstance(propertyType);
			lock (registered)
				registered.Add(this);
		}

		public string Name { get; private set; }
		public Type PropertyType { get; private set; }
		public Type OwnerType { get; private set; }
		public bool IsAttached { get; private set; }
		internal PropertyMetadata Metadata { get; private set; }

		/// <summary>
		/// The argument is ignored in this stub: every type gets the one metadata given at
		/// registration, unlike the library, where a type can carry its own overriding metadata.
		/// </summary>
		public PropertyMetadata GetMetadata(Type forType) { return Metadata; }

		/// <summary>
		/// This stub does not reject a name registered twice for the same owner type, whereas the
		/// library throws an ArgumentException; Find then returns the earlier registration.
		/// </summary>
		public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
		{
			return new DependencyProperty(name, propertyType, ownerType, typeMetadata, false);
		}

		public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
		{
			return new DependencyProperty(name, propertyType, ownerType, defaultMetadata, true);
		}

		// Finds a property by owner type (or a base of it) and name; the XAML loader uses it.
		// A type's dependency properties are registered by its static fields, which run on first use only.
		public static DependencyProperty Find(Type ownerType, string name)
		{
			for (var t = ownerType; t != null; t = t.BaseType)
				System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(t.TypeHandle);
			lock (registered)
			{
				for (var t = ownerType; t != null; t = t.BaseType)
					foreach (var p in registered)
						if (p.OwnerType == t && p.Name == name)
							return p;
			}
			return null;
		}

		public override string ToString() { return OwnerType.Name + "." + Name; }
	}

	public class DependencyObject
	{
		private readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

		public Dispatcher Dispatcher { get { return Deployment.Current.Dispatcher; } }

		public bool CheckAccess() { return Dispatcher.CheckAccess(); }

		public object GetValue(DependencyProperty dp)
		{
			object value;
			if (values.TryGetValue(dp, out value))
				return value;
			return GetDefaultValue(dp);
		}

		// Where a property without a local value takes its value from (inherited properties override this).
		internal virtual object GetDefaultValue(DependencyProperty dp)
		{
			return dp.Metadata.DefaultValue;
		}

		internal bool HasLocalValue(DependencyProperty dp) { return values.ContainsKey(dp); }

		/// <summary>
		/// This stub checks neither the calling thread nor the value's type, whereas the library
		/// throws when called from a thread other than the object's own or when given a value that
		/// does not fit PropertyType.
		/// </summary>
		public void SetValue(DependencyProperty dp, object value)
		{
			var old = GetValue(dp);
			values[dp] = value;
			if (!Equals(old, value))
				OnValueChanged(dp, old, value);
		}

		public void ClearValue(DependencyProperty dp)
		{
			var old = GetValue(dp);
			values.Remove(dp);
			var value = GetValue(dp);
			if (!Equals(old, value))
				OnValueChanged(dp, old, value);
		}

		internal void OnValueChanged(DependencyProperty dp, object oldValue, object newValue)
		{
			var e = new DependencyPropertyChangedEventArgs(dp, oldValue, newValue);
			if (dp.Metadata.PropertyChangedCallback != null)
				dp.Metadata.PropertyChangedCallback(this, e);
			OnPropertyChanged(e);
			var handler = AnyPropertyChanged;
			if (handler != null)
				handler(this, e);
		}

		internal virtual void OnPropertyChanged(DependencyPropertyChangedEventArgs e) { }

		// Raised after any dependency property of this object changed (bindings listen to it).
		internal event EventHandler<DependencyPropertyChangedEventArgs> AnyPropertyChanged;
	}
}
