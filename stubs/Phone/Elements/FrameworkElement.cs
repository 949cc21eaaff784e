// Stands in for System.Windows.FrameworkElement: names, data context, size and alignment, style, resources, bindings and the life events.
using System;
using System.Collections.Generic;
using System.Windows.Data;
using System.Windows.Markup;

namespace System.Windows
{
	public class FrameworkElement : UIElement
	{
		public static readonly DependencyProperty DataContextProperty =
			DependencyProperty.Register("DataContext", typeof(object), typeof(FrameworkElement), new PropertyMetadata(null));
		public static readonly DependencyProperty WidthProperty =
			DependencyProperty.Register("Width", typeof(double), typeof(FrameworkElement), new PropertyMetadata(double.NaN));
		public static readonly DependencyProperty HeightProperty =
			DependencyProperty.Register("Height", typeof(double), typeof(FrameworkElement), new PropertyMetadata(double.NaN));
		public static readonly DependencyProperty MinWidthProperty =
			DependencyProperty.Register("MinWidth", typeof(double), typeof(FrameworkElement), new PropertyMetadata(0.0));
		public static readonly DependencyProperty MinHeightProperty =
			DependencyProperty.Register("MinHeight", typeof(double), typeof(FrameworkElement), new PropertyMetadata(0.0));
		public static readonly DependencyProperty MaxWidthProperty =
			DependencyProperty.Register("MaxWidth", typeof(double), typeof(FrameworkElement), new PropertyMetadata(double.PositiveInfinity));
		public static readonly DependencyProperty MaxHeightProperty =
			DependencyProperty.Register("MaxHeight", typeof(double), typeof(FrameworkElement), new PropertyMetadata(double.PositiveInfinity));
		public static readonly DependencyProperty MarginProperty =
			DependencyProperty.Register("Margin", typeof(Thickness), typeof(FrameworkElement), new PropertyMetadata(new Thickness()));
		public static readonly DependencyProperty HorizontalAlignmentProperty =
			DependencyProperty.Register("HorizontalAlignment", typeof(HorizontalAlignment), typeof(FrameworkElement), new PropertyMetadata(HorizontalAlignment.Stretch));
		public static readonly DependencyProperty VerticalAlignmentProperty =
			DependencyProperty.Register("VerticalAlignment", typeof(VerticalAlignment), typeof(FrameworkElement), new PropertyMetadata(VerticalAlignment.Stretch));
		public static readonly DependencyProperty StyleProperty =
			DependencyProperty.Register("Style", typeof(Style), typeof(FrameworkElement), new PropertyMetadata(null, OnStyleChanged));
		public static readonly DependencyProperty TagProperty =
			DependencyProperty.Register("Tag", typeof(object), typeof(FrameworkElement), new PropertyMetadata(null));
		public static readonly DependencyProperty NameProperty =
			DependencyProperty.Register("Name", typeof(string), typeof(FrameworkElement), new PropertyMetadata(""));
		public static readonly DependencyProperty FlowDirectionProperty =
			DependencyProperty.Register("FlowDirection", typeof(FlowDirection), typeof(FrameworkElement), new PropertyMetadata(FlowDirection.LeftToRight));

		private ResourceDictionary resources;
		private Dictionary<string, object> names;
		private List<BindingExpression> bindings;

		public string Name
		{
			get { return (string)GetValue(NameProperty); }
			set { SetValue(NameProperty, value); }
		}

		public object Tag
		{
			get { return GetValue(TagProperty); }
			set { SetValue(TagProperty, value); }
		}

		public object DataContext
		{
			get { return GetValue(DataContextProperty); }
			set { SetValue(DataContextProperty, value); }
		}

		public double Width
		{
			get { return (double)GetValue(WidthProperty); }
			set { SetValue(WidthProperty, value); }
		}

		public double Height
		{
			get { return (double)GetValue(HeightProperty); }
			set { SetValue(HeightProperty, value); }
		}

		public double MinWidth
		{
			get { return (double)GetValue(MinWidthProperty); }
			set { SetValue(MinWidthProperty, value); }
		}

		public double MinHeight
		{
			get { return (double)GetValue(MinHeightProperty); }
			set { SetValue(MinHeightProperty, value); }
		}

		public double MaxWidth
		{
			get { return (double)GetValue(MaxWidthProperty); }
			set { SetValue(MaxWidthProperty, value); }
		}

		public double MaxHeight
		{
			get { return (double)GetValue(MaxHeightProperty); }
			set { SetValue(MaxHeightProperty, value); }
		}

		public double ActualWidth { get { return RenderSize.Width; } }
		public double ActualHeight { get { return RenderSize.Height; } }

		public Thickness Margin
		{
			get { return (Thickness)GetValue(MarginProperty); }
			set { SetValue(MarginProperty, value); }
		}

		public HorizontalAlignment HorizontalAlignment
		{
			get { return (HorizontalAlignment)GetValue(HorizontalAlignmentProperty); }
			set { SetValue(HorizontalAlignmentProperty, value); }
		}

		public VerticalAlignment VerticalAlignment
		{
			get { return (VerticalAlignment)GetValue(VerticalAlignmentProperty); }
			set { SetValue(VerticalAlignmentProperty, value); }
		}

		public Style Style
		{
			get { return (Style)GetValue(StyleProperty); }
			set { SetValue(StyleProperty, value); }
		}

		public FlowDirection FlowDirection
		{
			get { return (FlowDirection)GetValue(FlowDirectionProperty); }
			set { SetValue(FlowDirectionProperty, value); }
		}

		public XmlLanguage Language { get; set; }

		public ResourceDictionary Resources
		{
			get { return resources ?? (resources = new ResourceDictionary()); }
			set { resources = value; }
		}

		internal bool HasResources { get { return resources != null; } }

		// The logical parent: the element that holds this one.
		public DependencyObject Parent { get { return VisualParent; } }

		private static void OnStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var style = e.NewValue as Style;
			if (style != null)
				style.Apply((FrameworkElement)d);
		}

		// ---- inherited data context ----
		internal override object GetDefaultValue(DependencyProperty dp)
		{
			if (dp == DataContextProperty || dp.Metadata.Inherits)
			{
				for (var p = VisualParent; p != null; p = p.VisualParent)
				{
					var fe = p as FrameworkElement;
					if (fe != null && fe.HasLocalValue(dp))
						return fe.GetValue(dp);
				}
			}
			return base.GetDefaultValue(dp);
		}

		internal override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == DataContextProperty)
				OnInheritedContextChanged();
		}

		internal override void OnParentChanged()
		{
			base.OnParentChanged();
			if (VisualParent != null)
				Style.ApplyImplicit(this);
			OnInheritedContextChanged();
		}

		// The data context reaching this element may have changed: bindings here and below read it again.
		internal void OnInheritedContextChanged()
		{
			if (bindings != null)
				foreach (var b in bindings.ToArray())
					b.OnContextChanged();
			foreach (var child in LogicalChildren)
			{
				var fe = child as FrameworkElement;
				if (fe != null && !fe.HasLocalValue(DataContextProperty))
					fe.OnInheritedContextChanged();
			}
		}

		// ---- bindings ----
		public BindingExpression SetBinding(DependencyProperty dp, Binding binding)
		{
			if (bindings == null)
				bindings = new List<BindingExpression>();
			bindings.RemoveAll(b => b.TargetProperty == dp);
			var expression = new BindingExpression(binding, this, dp);
			bindings.Add(expression);
			expression.Attach();
			return expression;
		}

		// ---- names ----
		// Registers a name in this element's name scope (the XAML loader calls it for x:Name).
		public void RegisterName(string name, object scopedElement)
		{
			if (names == null)
				names = new Dictionary<string, object>();
			names[name] = scopedElement;
		}

		/// <summary>
		/// The library looks only in the name scope. This stub also falls back to searching the
		/// logical tree below this element, matching registered names or the Name property, so it
		/// can find elements the library would not and returns null less often.
		/// </summary>
		public object FindName(string name)
		{
			for (UIElement e = this; e != null; e = e.VisualParent)
			{
				var fe = e as FrameworkElement;
				object found;
				if (fe != null && fe.names != null && fe.names.TryGetValue(name, out found))
					return found;
			}
			return FindInTree(this, name);
		}

		private static object FindInTree(UIElement element, string name)
		{
			var fe = element as FrameworkElement;
			object found;
			if (fe != null && fe.names != null && fe.names.TryGetValue(name, out found))
				return found;
			if (fe != null && fe.Name == name)
				return fe;
			foreach (var child in element.LogicalChildren)
			{
				found = FindInTree(child, name);
				if (found != null)
					return found;
			}
			return null;
		}

		// ---- life events (raised by the layout pass) ----
		public event RoutedEventHandler Loaded;
		public event RoutedEventHandler Unloaded;
		public event SizeChangedEventHandler SizeChanged;

		internal bool IsLoaded;

		internal void RaiseLoaded()
		{
			IsLoaded = true;
			OnLoaded();
			if (Loaded != null)
				Loaded(this, new RoutedEventArgs { OriginalSource = this });
		}

		internal void RaiseUnloaded()
		{
			IsLoaded = false;
			if (Unloaded != null)
				Unloaded(this, new RoutedEventArgs { OriginalSource = this });
		}

		internal virtual void OnLoaded() { }

		internal void RaiseSizeChanged(Size previous, Size current)
		{
			if (SizeChanged != null)
				SizeChanged(this, new SizeChangedEventArgs(previous, current));
		}

		// Hooks for the layout pass: how much room this element's own content wants, and where its children go.
		internal virtual Size MeasureOverride(Size available)
		{
			// The library's default returns a zero size without measuring any child. This stub
			// measures every visual child against the whole available size and returns the largest
			// width and the largest height among them.
			var size = new Size();
			foreach (var child in VisualChildren)
			{
				child.Measure(available);
				size.Width = Math.Max(size.Width, child.DesiredSize.Width);
				size.Height = Math.Max(size.Height, child.DesiredSize.Height);
			}
			return size;
		}

		internal virtual void ArrangeOverride(Size final)
		{
			// In the library this method returns the size used, and its default arranges nothing.
			// Here it returns nothing and gives every visual child the full final rectangle at the
			// origin.
			foreach (var child in VisualChildren)
				child.Arrange(new Rect(0, 0, final.Width, final.Height));
		}
	}

	public delegate void DependencyPropertyChangedEventHandler(object sender, DependencyPropertyChangedEventArgs e);
}
