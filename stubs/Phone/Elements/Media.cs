// Stands in for System.Windows.Media: colours, brushes, transforms, fonts and VisualTreeHelper (tree walking and hit-testing over the simple layout).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace System.Windows.Media
{
	public struct Color
	{
		public byte A { get; set; }
		public byte R { get; set; }
		public byte G { get; set; }
		public byte B { get; set; }

		public static Color FromArgb(byte a, byte r, byte g, byte b)
		{
			return new Color { A = a, R = r, G = g, B = b };
		}

		public static bool operator ==(Color x, Color y) { return x.A == y.A && x.R == y.R && x.G == y.G && x.B == y.B; }
		public static bool operator !=(Color x, Color y) { return !(x == y); }
		public override bool Equals(object obj) { return obj is Color && this == (Color)obj; }
		public override int GetHashCode() { return (A << 24) | (R << 16) | (G << 8) | B; }
		public override string ToString() { return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B); }
	}

	public static class Colors
	{
		public static Color Black { get { return Color.FromArgb(255, 0, 0, 0); } }
		public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }
		public static Color Red { get { return Color.FromArgb(255, 255, 0, 0); } }
		public static Color Transparent { get { return Color.FromArgb(0, 255, 255, 255); } }
	}

	public class Brush : DependencyObject
	{
		/// <summary>
		/// Opacity here is a plain property that starts at 0. The platform's Brush.Opacity is a
		/// dependency property whose default is 1.
		/// </summary>
		public double Opacity { get; set; }
	}

	public class SolidColorBrush : Brush
	{
		public SolidColorBrush() { }

		public SolidColorBrush(Color color) { Color = color; }

		public Color Color { get; set; }

		public override string ToString() { return Color.ToString(); }
	}

	public enum Stretch { None, Fill, Uniform, UniformToFill }

	public class ImageSource : DependencyObject
	{
	}

	public class TileBrush : Brush
	{
		public Stretch Stretch { get; set; }
	}

	public class ImageBrush : TileBrush
	{
		public ImageSource ImageSource { get; set; }
	}

	public class FontFamily
	{
		public FontFamily(string familyName) { Source = familyName; }

		public string Source { get; private set; }

		public override string ToString() { return Source; }
	}

	// A transform of points; TransformToVisual returns one.
	public abstract class GeneralTransform : DependencyObject
	{
		public abstract Point Transform(Point point);
	}

	public abstract class Transform : GeneralTransform
	{
	}

	public class TranslateTransform : Transform
	{
		public static readonly DependencyProperty XProperty =
			DependencyProperty.Register("X", typeof(double), typeof(TranslateTransform), new PropertyMetadata(0.0));
		public static readonly DependencyProperty YProperty =
			DependencyProperty.Register("Y", typeof(double), typeof(TranslateTransform), new PropertyMetadata(0.0));

		public double X
		{
			get { return (double)GetValue(XProperty); }
			set { SetValue(XProperty, value); }
		}

		public double Y
		{
			get { return (double)GetValue(YProperty); }
			set { SetValue(YProperty, value); }
		}

		public override Point Transform(Point point) { return new Point(point.X + X, point.Y + Y); }
	}

	public class TransformCollection : Collection<Transform>
	{
	}

	public class TransformGroup : Transform
	{
		public TransformGroup() { Children = new TransformCollection(); }

		public TransformCollection Children { get; set; }

		public override Point Transform(Point point)
		{
			foreach (var t in Children)
				point = t.Transform(point);
			return point;
		}
	}

	public static class VisualTreeHelper
	{
		// The open popups, oldest first (a popup outside the page tree has no parent).
		public static IEnumerable<System.Windows.Controls.Primitives.Popup> GetOpenPopups()
		{
			return System.Windows.Controls.Primitives.Popup.Open.ToList();
		}

		public static DependencyObject GetParent(DependencyObject reference)
		{
			var element = reference as UIElement;
			return element == null ? null : element.VisualParent;
		}

		public static int GetChildrenCount(DependencyObject reference)
		{
			var element = reference as UIElement;
			return element == null ? 0 : element.VisualChildren.Count();
		}

		public static DependencyObject GetChild(DependencyObject reference, int childIndex)
		{
			return ((UIElement)reference).VisualChildren.ElementAt(childIndex);
		}

		// The visible, hit-test-visible elements under the point (in screen coordinates), topmost first.
		public static IEnumerable<UIElement> FindElementsInHostCoordinates(Point intersectingPoint, UIElement subtree)
		{
			var hits = new List<UIElement>();
			if (subtree != null && IsShownUpTo(subtree))
			{
				var origin = subtree.VisualParent == null ? new Point() : subtree.VisualParent.AbsolutePosition();
				HitTest(subtree, intersectingPoint, origin.X, origin.Y, hits);
			}
			hits.Reverse();
			return hits;
		}

		// Whether the element and its ancestors are shown (not collapsed, laid out).
		private static bool IsShownUpTo(UIElement element)
		{
			for (var e = element; e != null; e = e.VisualParent)
				if (e.Visibility == Visibility.Collapsed || !e.IsArranged)
					return false;
			return true;
		}

		// Adds the hits in drawing order (a parent before its children, later siblings after earlier ones).
		private static void HitTest(UIElement element, Point p, double parentX, double parentY, List<UIElement> hits)
		{
			if (element.Visibility == Visibility.Collapsed || !element.IsHitTestVisible || !element.IsArranged)
				return;
			var x = parentX + element.LayoutX;
			var y = parentY + element.LayoutY;
			if (element.RenderTransform != null)
			{
				// Only where the transform moves the origin counts. A scale or rotation is
				// therefore hit-tested as a plain shift of the unchanged box, while the platform
				// tests the transformed shape.
				var shift = element.RenderTransform.Transform(new Point());
				x += shift.X;
				y += shift.Y;
			}
			var size = element.RenderSize;
			// Any element whose box contains the point is a hit, even one with no background. On
			// the platform, a panel or border with a null Background is not hit-testable.
			var inside = new Rect(x, y, size.Width, size.Height).Contains(p);
			if (inside && !(element is System.Windows.Controls.Primitives.Popup))
				hits.Add(element);
			else if (element.ClipsChildren)
				return;
			foreach (var child in element.VisualChildren)
				HitTest(child, p, x, y, hits);
		}
	}
}
