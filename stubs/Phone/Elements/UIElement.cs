// Stands in for System.Windows.UIElement: visibility, input events, transforms and the place the simple layout gives it.
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows
{
	public class UIElement : DependencyObject
	{
		public static readonly DependencyProperty VisibilityProperty =
			DependencyProperty.Register("Visibility", typeof(Visibility), typeof(UIElement), new PropertyMetadata(Visibility.Visible));
		public static readonly DependencyProperty OpacityProperty =
			DependencyProperty.Register("Opacity", typeof(double), typeof(UIElement), new PropertyMetadata(1.0));
		public static readonly DependencyProperty IsHitTestVisibleProperty =
			DependencyProperty.Register("IsHitTestVisible", typeof(bool), typeof(UIElement), new PropertyMetadata(true));
		public static readonly DependencyProperty RenderTransformProperty =
			DependencyProperty.Register("RenderTransform", typeof(Transform), typeof(UIElement), new PropertyMetadata(null));

		public Visibility Visibility
		{
			get { return (Visibility)GetValue(VisibilityProperty); }
			set { SetValue(VisibilityProperty, value); }
		}

		public double Opacity
		{
			get { return (double)GetValue(OpacityProperty); }
			set { SetValue(OpacityProperty, value); }
		}

		public bool IsHitTestVisible
		{
			get { return (bool)GetValue(IsHitTestVisibleProperty); }
			set { SetValue(IsHitTestVisibleProperty, value); }
		}

		public Transform RenderTransform
		{
			get { return (Transform)GetValue(RenderTransformProperty); }
			set { SetValue(RenderTransformProperty, value); }
		}

		// The element that holds this one in the tree (set by panels, content holders, lists).
		internal UIElement VisualParent;

		// The children shown on screen, in order; VisualTreeHelper and the console phone walk them.
		public virtual IEnumerable<UIElement> VisualChildren { get { yield break; } }

		// All children, shown or not (e.g. every item of a Panorama); inherited values and Loaded follow them.
		public virtual IEnumerable<UIElement> LogicalChildren { get { return VisualChildren; } }

		// Makes child a child of this element (or releases it when adding is false).
		internal void AdoptChild(UIElement child)
		{
			if (child == null)
				return;
			child.VisualParent = this;
			child.OnParentChanged();
		}

		internal void ReleaseChild(UIElement child)
		{
			if (child == null || child.VisualParent != this)
				return;
			child.VisualParent = null;
			child.OnParentChanged();
		}

		// Puts value in a single-child slot (Border.Child, Popup.Child, UserControl.Content) in place of the field's element.
		internal void SetSingleChild(ref UIElement field, UIElement value)
		{
			if (field == value)
				return;
			if (value != null && value.VisualParent != null)
				throw new InvalidOperationException("Element is already the child of another element.");
			ReleaseChild(field);
			field = value;
			AdoptChild(field);
		}

		// Puts a Header or Title value in the field's place: an element as it is, any other value
		// as a TextBlock of its text (in fontSize when given), null as nothing.
		internal void SetHeaderChild(ref UIElement field, object value, double? fontSize = null)
		{
			ReleaseChild(field);
			field = value as UIElement;
			if (field == null && value != null)
			{
				var text = new System.Windows.Controls.TextBlock { Text = value.ToString() };
				if (fontSize.HasValue)
					text.FontSize = fontSize.Value;
				field = text;
			}
			AdoptChild(field);
		}

		internal virtual void OnParentChanged() { }

		// Whether children outside this element's bounds are cut off (not shown, not hit).
		internal virtual bool ClipsChildren { get { return false; } }

		// ---- layout results (relative to the visual parent) ----
		internal double LayoutX, LayoutY;
		internal bool IsArranged;
		internal bool HasSlot;
		internal Rect Slot;
		public Size DesiredSize { get; internal set; }
		public Size RenderSize { get; internal set; }

		public void Measure(Size availableSize) { DesiredSize = Layout.MeasureElement(this, availableSize); }

		public void Arrange(Rect finalRect) { Layout.ArrangeElement(this, finalRect); }

		public void UpdateLayout() { Layout.UpdateFrom(this); }

		// Position of this element's top-left in the coordinates of its top-most ancestor.
		internal Point AbsolutePosition()
		{
			double x = 0, y = 0;
			for (var e = this; e != null; e = e.VisualParent)
			{
				x += e.LayoutX;
				y += e.LayoutY;
				var tt = e.RenderTransform;
				if (tt != null)
				{
					var p = tt.Transform(new Point(0, 0));
					x += p.X;
					y += p.Y;
				}
			}
			return new Point(x, y);
		}

		public GeneralTransform TransformToVisual(UIElement visual)
		{
			var from = AbsolutePosition();
			var to = visual == null ? new Point(0, 0) : visual.AbsolutePosition();
			return new TranslateTransform { X = from.X - to.X, Y = from.Y - to.Y };
		}

		// ---- focus ----
		internal static UIElement FocusedElement;

		public bool Focus()
		{
			if (FocusedElement == this)
				return true;
			var old = FocusedElement;
			FocusedElement = this;
			if (old != null)
				old.RaiseLostFocus(new RoutedEventArgs { OriginalSource = old });
			RaiseGotFocus(new RoutedEventArgs { OriginalSource = this });
			return true;
		}

		internal void RaiseGotFocus(RoutedEventArgs e)
		{
			OnGotFocus(e);
			if (GotFocus != null) GotFocus(this, e);
		}

		internal void RaiseLostFocus(RoutedEventArgs e)
		{
			OnLostFocus(e);
			if (LostFocus != null) LostFocus(this, e);
		}

		protected virtual void OnGotFocus(RoutedEventArgs e) { }
		protected virtual void OnLostFocus(RoutedEventArgs e) { }

		// ---- input events; the Raise* methods bubble them up to the ancestors until handled ----
		public event EventHandler<GestureEventArgs> Tap;
		public event EventHandler<GestureEventArgs> Hold;
		public event EventHandler<ManipulationStartedEventArgs> ManipulationStarted;
		public event EventHandler<ManipulationDeltaEventArgs> ManipulationDelta;
		public event EventHandler<ManipulationCompletedEventArgs> ManipulationCompleted;
		public event KeyEventHandler KeyDown;
		public event RoutedEventHandler GotFocus;
		public event RoutedEventHandler LostFocus;

		public void RaiseTap(GestureEventArgs e)
		{
			Bubble(e, el => { el.OnTap(e); if (el.Tap != null) el.Tap(el, e); });
		}

		public void RaiseHold(GestureEventArgs e)
		{
			Bubble(e, el => { el.OnHold(e); if (el.Hold != null) el.Hold(el, e); });
		}

		public void RaiseManipulationStarted(ManipulationStartedEventArgs e)
		{
			Bubble(e, el => { el.OnManipulationStarted(e); if (el.ManipulationStarted != null) el.ManipulationStarted(el, e); });
		}

		public void RaiseManipulationDelta(ManipulationDeltaEventArgs e)
		{
			Bubble(e, el => { el.OnManipulationDelta(e); if (el.ManipulationDelta != null) el.ManipulationDelta(el, e); });
		}

		public void RaiseManipulationCompleted(ManipulationCompletedEventArgs e)
		{
			Bubble(e, el => { el.OnManipulationCompleted(e); if (el.ManipulationCompleted != null) el.ManipulationCompleted(el, e); });
		}

		public void RaiseKeyDown(KeyEventArgs e)
		{
			Bubble(e, el => { el.OnKeyDown(e); if (el.KeyDown != null) el.KeyDown(el, e); });
		}

		public void RaiseMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			Bubble(e, el => el.OnMouseLeftButtonDown(e));
		}

		public void RaiseMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			Bubble(e, el => el.OnMouseLeftButtonUp(e));
		}

		private void Bubble(RoutedEventArgs e, Action<UIElement> raise)
		{
			if (e.OriginalSource == null)
				e.OriginalSource = this;
			for (var el = this; el != null; el = el.VisualParent)
			{
				raise(el);
				var handled = e as IHandledEventArgs;
				if (handled != null && handled.Handled)
					break;
			}
		}

		protected virtual void OnTap(GestureEventArgs e) { }
		protected virtual void OnHold(GestureEventArgs e) { }
		protected virtual void OnManipulationStarted(ManipulationStartedEventArgs e) { }
		protected virtual void OnManipulationDelta(ManipulationDeltaEventArgs e) { }
		protected virtual void OnManipulationCompleted(ManipulationCompletedEventArgs e) { }
		protected virtual void OnKeyDown(KeyEventArgs e) { }
		protected virtual void OnMouseLeftButtonDown(MouseButtonEventArgs e) { }
		protected virtual void OnMouseLeftButtonUp(MouseButtonEventArgs e) { }
	}
}
