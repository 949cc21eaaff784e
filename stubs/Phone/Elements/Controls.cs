// Stands in for the controls of System.Windows.Controls: Control, content controls, text, buttons, Image, ProgressBar, ScrollViewer, DrawingSurface.
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows.Controls
{
	// The text properties that Control and TextBlock share; an element without its own value takes its parent's.
	internal static class TextProperties
	{
		public static readonly DependencyProperty FontSizeProperty =
			DependencyProperty.Register("FontSize", typeof(double), typeof(FrameworkElement), new PropertyMetadata(20.0) { Inherits = true });
		public static readonly DependencyProperty ForegroundProperty =
			DependencyProperty.Register("Foreground", typeof(Brush), typeof(FrameworkElement), new PropertyMetadata(null) { Inherits = true });
		public static readonly DependencyProperty FontFamilyProperty =
			DependencyProperty.Register("FontFamily", typeof(FontFamily), typeof(FrameworkElement), new PropertyMetadata(null) { Inherits = true });
		public static readonly DependencyProperty FontWeightProperty =
			DependencyProperty.Register("FontWeight", typeof(FontWeight), typeof(FrameworkElement), new PropertyMetadata(FontWeights.Normal) { Inherits = true });
	}

	/// <summary>
	/// There is no Template here: children are laid out straight inside BorderThickness plus
	/// Padding, while Silverlight builds and lays out the visual tree of the ControlTemplate.
	/// </summary>
	public class Control : FrameworkElement
	{
		public static readonly DependencyProperty FontSizeProperty = TextProperties.FontSizeProperty;
		public static readonly DependencyProperty ForegroundProperty = TextProperties.ForegroundProperty;
		public static readonly DependencyProperty FontFamilyProperty = TextProperties.FontFamilyProperty;
		public static readonly DependencyProperty FontWeightProperty = TextProperties.FontWeightProperty;
		public static readonly DependencyProperty BackgroundProperty =
			DependencyProperty.Register("Background", typeof(Brush), typeof(Control), new PropertyMetadata(null));
		public static readonly DependencyProperty BorderBrushProperty =
			DependencyProperty.Register("BorderBrush", typeof(Brush), typeof(Control), new PropertyMetadata(null));
		public static readonly DependencyProperty BorderThicknessProperty =
			DependencyProperty.Register("BorderThickness", typeof(Thickness), typeof(Control), new PropertyMetadata(new Thickness()));
		public static readonly DependencyProperty PaddingProperty =
			DependencyProperty.Register("Padding", typeof(Thickness), typeof(Control), new PropertyMetadata(new Thickness()));
		public static readonly DependencyProperty IsEnabledProperty =
			DependencyProperty.Register("IsEnabled", typeof(bool), typeof(Control), new PropertyMetadata(true, OnIsEnabledChanged));
		public static readonly DependencyProperty HorizontalContentAlignmentProperty =
			DependencyProperty.Register("HorizontalContentAlignment", typeof(HorizontalAlignment), typeof(Control), new PropertyMetadata(HorizontalAlignment.Stretch));
		public static readonly DependencyProperty VerticalContentAlignmentProperty =
			DependencyProperty.Register("VerticalContentAlignment", typeof(VerticalAlignment), typeof(Control), new PropertyMetadata(VerticalAlignment.Stretch));

		public double FontSize
		{
			get { return (double)GetValue(FontSizeProperty); }
			set { SetValue(FontSizeProperty, value); }
		}

		public Brush Foreground
		{
			get { return (Brush)GetValue(ForegroundProperty); }
			set { SetValue(ForegroundProperty, value); }
		}

		public FontFamily FontFamily
		{
			get { return (FontFamily)GetValue(FontFamilyProperty); }
			set { SetValue(FontFamilyProperty, value); }
		}

		public FontWeight FontWeight
		{
			get { return (FontWeight)GetValue(FontWeightProperty); }
			set { SetValue(FontWeightProperty, value); }
		}

		public Brush Background
		{
			get { return (Brush)GetValue(BackgroundProperty); }
			set { SetValue(BackgroundProperty, value); }
		}

		public Brush BorderBrush
		{
			get { return (Brush)GetValue(BorderBrushProperty); }
			set { SetValue(BorderBrushProperty, value); }
		}

		public Thickness BorderThickness
		{
			get { return (Thickness)GetValue(BorderThicknessProperty); }
			set { SetValue(BorderThicknessProperty, value); }
		}

		public Thickness Padding
		{
			get { return (Thickness)GetValue(PaddingProperty); }
			set { SetValue(PaddingProperty, value); }
		}

		/// <summary>
		/// Gives only this control's own setting; in Silverlight a disabled parent makes its
		/// children report IsEnabled false as well, which this stub leaves to IsEffectivelyEnabled.
		/// </summary>
		public bool IsEnabled
		{
			get { return (bool)GetValue(IsEnabledProperty); }
			set { SetValue(IsEnabledProperty, value); }
		}

		public HorizontalAlignment HorizontalContentAlignment
		{
			get { return (HorizontalAlignment)GetValue(HorizontalContentAlignmentProperty); }
			set { SetValue(HorizontalContentAlignmentProperty, value); }
		}

		public VerticalAlignment VerticalContentAlignment
		{
			get { return (VerticalAlignment)GetValue(VerticalContentAlignmentProperty); }
			set { SetValue(VerticalContentAlignmentProperty, value); }
		}

		/// <summary>
		/// A plain property that stays false unless a constructor sets it, as buttons, text boxes
		/// and password boxes do here, while Silverlight's IsTabStop is a dependency property that
		/// defaults to true for every Control.
		/// </summary>
		public bool IsTabStop { get; set; }

		// The last state VisualStateManager put the control in (e.g. "Pressed"); the console phone may show it.
		public string VisualState { get; internal set; }

		public event DependencyPropertyChangedEventHandler IsEnabledChanged;

		private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var control = (Control)d;
			if (control.IsEnabledChanged != null)
				control.IsEnabledChanged(control, e);
		}

		// Whether this control and every control above it is enabled.
		internal bool IsEffectivelyEnabled
		{
			get
			{
				for (var e = (UIElement)this; e != null; e = e.VisualParent)
				{
					var c = e as Control;
					if (c != null && !c.IsEnabled)
						return false;
				}
				return true;
			}
		}

		internal override Size MeasureOverride(Size available)
		{
			var size = base.MeasureOverride(Layout.Deflate(available, Layout.Add(BorderThickness, Padding)));
			return Layout.Inflate(size, Layout.Add(BorderThickness, Padding));
		}

		internal override void ArrangeOverride(Size final)
		{
			var inset = Layout.Add(BorderThickness, Padding);
			foreach (var child in VisualChildren)
				Layout.ArrangeInset(child, final, inset);
		}
	}

	// Holds a content object for ContentControl and ContentPresenter: a UIElement is the child itself,
	// other content is shown through the template (with the content as its DataContext) or as text.
	internal class ContentHost
	{
		private readonly FrameworkElement owner;
		private object content;
		private DataTemplate template;

		public ContentHost(FrameworkElement owner) { this.owner = owner; }

		public UIElement Child { get; private set; }

		public object Content
		{
			get { return content; }
			set
			{
				if (ReferenceEquals(content, value))
					return;
				var element = value as UIElement;
				if (element != null && element.VisualParent != null && element.VisualParent != owner)
					throw new InvalidOperationException("Element is already the child of another element.");
				content = value;
				Refresh();
			}
		}

		public DataTemplate Template
		{
			get { return template; }
			set
			{
				template = value;
				Refresh();
			}
		}

		private void Refresh()
		{
			owner.ReleaseChild(Child);
			Child = null;
			var element = content as UIElement;
			if (element != null)
				Child = element;
			else if (template != null && content != null)
			{
				Child = template.LoadContent() as UIElement;
				var fe = Child as FrameworkElement;
				if (fe != null)
					fe.DataContext = content;
			}
			owner.AdoptChild(Child);
		}

		// The text shown when the content is neither an element nor templated.
		public string Text
		{
			get { return Child == null && content != null ? content.ToString() : null; }
		}

		public IEnumerable<UIElement> Children
		{
			get
			{
				if (Child != null)
					yield return Child;
			}
		}
	}

	public class ContentControl : Control
	{
		public static readonly DependencyProperty ContentProperty =
			DependencyProperty.Register("Content", typeof(object), typeof(ContentControl), new PropertyMetadata(null, OnContentChanged));

		internal readonly ContentHost Host;

		public ContentControl() { Host = new ContentHost(this); }

		public object Content
		{
			get { return GetValue(ContentProperty); }
			set { SetValue(ContentProperty, value); }
		}

		public DataTemplate ContentTemplate
		{
			get { return Host.Template; }
			set { Host.Template = value; }
		}

		private static void OnContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var control = (ContentControl)d;
			control.Host.Content = e.NewValue;
			control.OnContentChanged(e.OldValue, e.NewValue);
		}

		protected virtual void OnContentChanged(object oldContent, object newContent) { }

		// The content's text when it is plain (not an element): what the console phone shows.
		public string ContentText { get { return Host.Text; } }

		public override IEnumerable<UIElement> VisualChildren { get { return Host.Children; } }

		internal override Size MeasureOverride(Size available)
		{
			var inset = Layout.Add(BorderThickness, Padding);
			if (Host.Text != null)
				return Layout.Inflate(Layout.MeasureText(Host.Text, FontSize, false, Layout.Deflate(available, inset).Width), inset);
			return base.MeasureOverride(available);
		}
	}

	public class ContentPresenter : FrameworkElement
	{
		internal readonly ContentHost Host;

		public ContentPresenter() { Host = new ContentHost(this); }

		public object Content
		{
			get { return Host.Content; }
			set { Host.Content = value; }
		}

		public DataTemplate ContentTemplate
		{
			get { return Host.Template; }
			set { Host.Template = value; }
		}

		public string ContentText { get { return Host.Text; } }

		public override IEnumerable<UIElement> VisualChildren { get { return Host.Children; } }

		internal override Size MeasureOverride(Size available)
		{
			if (Host.Text != null)
				return Layout.MeasureText(Host.Text, (double)GetValue(TextProperties.FontSizeProperty), false, available.Width);
			return base.MeasureOverride(available);
		}
	}

	public class UserControl : Control
	{
		private UIElement content;

		public UIElement Content
		{
			get { return content; }
			set { SetSingleChild(ref content, value); }
		}

		public override IEnumerable<UIElement> VisualChildren
		{
			get
			{
				if (content != null)
					yield return content;
			}
		}
	}

	public class TextBlock : FrameworkElement
	{
		public static readonly DependencyProperty TextProperty =
			DependencyProperty.Register("Text", typeof(string), typeof(TextBlock), new PropertyMetadata(""));
		public static readonly DependencyProperty FontSizeProperty = TextProperties.FontSizeProperty;
		public static readonly DependencyProperty ForegroundProperty = TextProperties.ForegroundProperty;
		public static readonly DependencyProperty FontFamilyProperty = TextProperties.FontFamilyProperty;
		public static readonly DependencyProperty FontWeightProperty = TextProperties.FontWeightProperty;
		public static readonly DependencyProperty TextWrappingProperty =
			DependencyProperty.Register("TextWrapping", typeof(TextWrapping), typeof(TextBlock), new PropertyMetadata(TextWrapping.NoWrap));

		public string Text
		{
			get { return (string)GetValue(TextProperty); }
			set { SetValue(TextProperty, value ?? ""); }
		}

		public double FontSize
		{
			get { return (double)GetValue(FontSizeProperty); }
			set { SetValue(FontSizeProperty, value); }
		}

		public Brush Foreground
		{
			get { return (Brush)GetValue(ForegroundProperty); }
			set { SetValue(ForegroundProperty, value); }
		}

		public FontFamily FontFamily
		{
			get { return (FontFamily)GetValue(FontFamilyProperty); }
			set { SetValue(FontFamilyProperty, value); }
		}

		public FontWeight FontWeight
		{
			get { return (FontWeight)GetValue(FontWeightProperty); }
			set { SetValue(FontWeightProperty, value); }
		}

		public TextWrapping TextWrapping
		{
			get { return (TextWrapping)GetValue(TextWrappingProperty); }
			set { SetValue(TextWrappingProperty, value); }
		}

		public TextAlignment TextAlignment { get; set; }
		public Thickness Padding { get; set; }

		internal override Size MeasureOverride(Size available)
		{
			return Layout.Inflate(Layout.MeasureText(Text, FontSize, TextWrapping == TextWrapping.Wrap, Layout.Deflate(available, Padding).Width), Padding);
		}
	}

	public class TextChangedEventArgs : RoutedEventArgs
	{
	}

	public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

	public class TextBox : Control
	{
		public static readonly DependencyProperty TextProperty =
			DependencyProperty.Register("Text", typeof(string), typeof(TextBox), new PropertyMetadata("", OnTextChanged));
		public static readonly DependencyProperty TextWrappingProperty =
			DependencyProperty.Register("TextWrapping", typeof(TextWrapping), typeof(TextBox), new PropertyMetadata(TextWrapping.NoWrap));

		public TextBox() { IsTabStop = true; }

		public string Text
		{
			get { return (string)GetValue(TextProperty); }
			set { SetValue(TextProperty, value ?? ""); }
		}

		public TextWrapping TextWrapping
		{
			get { return (TextWrapping)GetValue(TextWrappingProperty); }
			set { SetValue(TextWrappingProperty, value); }
		}

		public bool AcceptsReturn { get; set; }
		public bool IsReadOnly { get; set; }
		public TextAlignment TextAlignment { get; set; }
		public InputScope InputScope { get; set; }

		public event TextChangedEventHandler TextChanged;

		private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var box = (TextBox)d;
			if (box.TextChanged != null)
				box.TextChanged(box, new TextChangedEventArgs { OriginalSource = box });
		}

		// Enter in a box that accepts returns starts a new line.
		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			// Appends a carriage return at the end of the text with no caret or selection, while
			// Silverlight inserts the line break at the caret and replaces any selected text.
			if (e.Key == Key.Enter && AcceptsReturn && !IsReadOnly)
				Text += "\r";
		}

		internal override Size MeasureOverride(Size available)
		{
			var inset = Layout.Add(Layout.Add(BorderThickness, Padding), new Thickness(12, 6, 12, 6));
			var size = Layout.MeasureText(Text.Length == 0 ? " " : Text, FontSize, TextWrapping == TextWrapping.Wrap, Layout.Deflate(available, inset).Width);
			return Layout.Inflate(size, inset);
		}
	}

	public class PasswordBox : Control
	{
		public static readonly DependencyProperty PasswordProperty =
			DependencyProperty.Register("Password", typeof(string), typeof(PasswordBox), new PropertyMetadata("", OnPasswordChanged));

		public PasswordBox() { IsTabStop = true; }

		public string Password
		{
			get { return (string)GetValue(PasswordProperty); }
			set { SetValue(PasswordProperty, value ?? ""); }
		}

		public event RoutedEventHandler PasswordChanged;

		private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var box = (PasswordBox)d;
			if (box.PasswordChanged != null)
				box.PasswordChanged(box, new RoutedEventArgs { OriginalSource = box });
		}

		internal override Size MeasureOverride(Size available)
		{
			var inset = Layout.Add(Layout.Add(BorderThickness, Padding), new Thickness(12, 6, 12, 6));
			return Layout.Inflate(Layout.MeasureText(" ", FontSize, false, double.PositiveInfinity), inset);
		}
	}

	public class Image : FrameworkElement
	{
		public static readonly DependencyProperty SourceProperty =
			DependencyProperty.Register("Source", typeof(ImageSource), typeof(Image), new PropertyMetadata(null));

		public ImageSource Source
		{
			get { return (ImageSource)GetValue(SourceProperty); }
			set { SetValue(SourceProperty, value); }
		}

		public Stretch Stretch { get; set; }
	}

	public class DrawingSurface : FrameworkElement
	{
		// The provider set by the app; the console phone prints its text rows.
		public object ContentProvider { get; private set; }

		public object ManipulationHandler { get; private set; }

		/// <summary>
		/// Only stores the provider; nothing here connects it or asks it to draw, while the phone's
		/// DrawingSurface renders through the provider it is given.
		/// </summary>
		public void SetContentProvider(object contentProvider) { ContentProvider = contentProvider; }

		public void SetManipulationHandler(object manipulationHandler) { ManipulationHandler = manipulationHandler; }
	}

	public class ProgressBar : System.Windows.Controls.Primitives.RangeBase
	{
		public ProgressBar() { Maximum = 100; }

		public bool IsIndeterminate { get; set; }

		internal override Size MeasureOverride(Size available) { return new Size(0, 4); }
	}

	// Scrolls vertically only: the content gets the viewer's width and as much height as it wants.
	public class ScrollViewer : ContentControl
	{
		public double VerticalOffset { get; private set; }
		public double ExtentHeight { get; private set; }
		public double ViewportHeight { get; private set; }
		public double ScrollableHeight { get { return Math.Max(0, ExtentHeight - ViewportHeight); } }

		public void ScrollToVerticalOffset(double offset)
		{
			VerticalOffset = Math.Max(0, Math.Min(offset, ScrollableHeight));
			Layout.ArrangeAgain(this);
		}

		internal override bool ClipsChildren { get { return true; } }

		internal override Size MeasureOverride(Size available)
		{
			var child = Host.Child;
			if (child == null)
				return base.MeasureOverride(available);
			child.Measure(new Size(available.Width, double.PositiveInfinity));
			var d = child.DesiredSize;
			return new Size(Math.Min(d.Width, available.Width), Math.Min(d.Height, available.Height));
		}

		internal override void ArrangeOverride(Size final)
		{
			ViewportHeight = final.Height;
			var child = Host.Child;
			if (child == null)
				return;
			ExtentHeight = Math.Max(child.DesiredSize.Height, final.Height);
			VerticalOffset = Math.Max(0, Math.Min(VerticalOffset, ScrollableHeight));
			child.Arrange(new Rect(0, -VerticalOffset, final.Width, ExtentHeight));
		}
	}
}

namespace System.Windows.Controls.Primitives
{
	public class RangeBase : Control
	{
		private double value;

		public double Minimum { get; set; }
		/// <summary>
		/// Maximum defaults to 0 here (ProgressBar sets 100 itself), while Silverlight's RangeBase
		/// defaults to 1.
		/// </summary>
		public double Maximum { get; set; }

		public double Value
		{
			get { return value; }
			set
			{
				var old = this.value;
				// Stored without clamping to Minimum and Maximum, while Silverlight's RangeBase
				// coerces Value into that range; for example, Value = 150 on a ProgressBar stays
				// 150 here.
				this.value = value;
				if (old != value && ValueChanged != null)
					ValueChanged(this, new RoutedPropertyChangedEventArgs<double>(old, value));
			}
		}

		public event RoutedPropertyChangedEventHandler<double> ValueChanged;
	}
}

namespace System.Windows
{
	public class RoutedPropertyChangedEventArgs<T> : RoutedEventArgs
	{
		public RoutedPropertyChangedEventArgs(T oldValue, T newValue)
		{
			OldValue = oldValue;
			NewValue = newValue;
		}

		public T OldValue { get; private set; }
		public T NewValue { get; private set; }
	}

	public delegate void RoutedPropertyChangedEventHandler<T>(object sender, RoutedPropertyChangedEventArgs<T> e);
}

namespace System.Windows.Shapes
{
	using System.Windows.Media;

	public class Shape : FrameworkElement
	{
		public static readonly DependencyProperty FillProperty =
			DependencyProperty.Register("Fill", typeof(Brush), typeof(Shape), new PropertyMetadata(null));

		public Brush Fill
		{
			get { return (Brush)GetValue(FillProperty); }
			set { SetValue(FillProperty, value); }
		}

		/// <summary>
		/// Stroke, StrokeThickness and Stretch are plain properties here rather than dependency
		/// properties as in Silverlight, so a Binding cannot target them.
		/// </summary>
		public Brush Stroke { get; set; }
		public double StrokeThickness { get; set; }
		public Stretch Stretch { get; set; }
	}

	public class Rectangle : Shape
	{
		public double RadiusX { get; set; }
		public double RadiusY { get; set; }
	}
}
