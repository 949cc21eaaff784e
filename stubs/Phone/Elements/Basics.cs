// Stands in for the small value types and event arguments of System.Windows (Point, Size, Rect, Thickness, Visibility, RoutedEventArgs...).
using System;
using System.Globalization;

namespace System.Windows
{
	public enum Visibility { Visible, Collapsed }
	public enum HorizontalAlignment { Left, Center, Right, Stretch }
	public enum VerticalAlignment { Top, Center, Bottom, Stretch }
	public enum FlowDirection { LeftToRight, RightToLeft }
	public enum TextWrapping { NoWrap, Wrap }
	public enum TextAlignment { Center, Left, Right, Justify }
	public enum GridUnitType { Auto, Pixel, Star }

	public struct Point
	{
		public Point(double x, double y) : this()
		{
			X = x;
			Y = y;
		}

		public double X { get; set; }
		public double Y { get; set; }

		public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y); }
	}

	public struct Size
	{
		/// <summary>
		/// A negative width or height is stored as given, while Silverlight's Size constructor
		/// throws ArgumentException for it.
		/// </summary>
		public Size(double width, double height) : this()
		{
			Width = width;
			Height = height;
		}

		public double Width { get; set; }
		public double Height { get; set; }

		public static bool operator ==(Size a, Size b) { return a.Width == b.Width && a.Height == b.Height; }
		public static bool operator !=(Size a, Size b) { return !(a == b); }
		public override bool Equals(object obj) { return obj is Size && this == (Size)obj; }
		public override int GetHashCode() { return Width.GetHashCode() ^ Height.GetHashCode(); }
		public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "{0},{1}", Width, Height); }
	}

	public struct Rect
	{
		public Rect(double x, double y, double width, double height) : this()
		{
			X = x;
			Y = y;
			// A negative width or height is clamped to 0 here, while Silverlight's Rect
			// constructor throws ArgumentException; for example, new Rect(0, 0, -5, 10) gives
			// width 0 and height 10.
			Width = Math.Max(0, width);
			Height = Math.Max(0, height);
		}

		public Rect(Point a, Point b) : this(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y)) { }

		public double X { get; set; }
		public double Y { get; set; }
		public double Width { get; set; }
		public double Height { get; set; }
		public double Left { get { return X; } }
		public double Top { get { return Y; } }
		public double Right { get { return X + Width; } }
		public double Bottom { get { return Y + Height; } }

		/// <summary>
		/// The right and bottom edges are outside here, so a rect at 0 that is 10 wide does not
		/// contain x = 10, while Silverlight's Contains counts the edges as inside.
		/// </summary>
		public bool Contains(Point p) { return p.X >= X && p.X < Right && p.Y >= Y && p.Y < Bottom; }
	}

	public struct Thickness
	{
		public Thickness(double uniform) : this(uniform, uniform, uniform, uniform) { }

		public Thickness(double left, double top, double right, double bottom) : this()
		{
			Left = left;
			Top = top;
			Right = right;
			Bottom = bottom;
		}

		public double Left { get; set; }
		public double Top { get; set; }
		public double Right { get; set; }
		public double Bottom { get; set; }

		public static bool operator ==(Thickness a, Thickness b) { return a.Equals(b); }
		public static bool operator !=(Thickness a, Thickness b) { return !a.Equals(b); }
		public override bool Equals(object obj)
		{
			if (!(obj is Thickness)) return false;
			var t = (Thickness)obj;
			return t.Left == Left && t.Top == Top && t.Right == Right && t.Bottom == Bottom;
		}
		public override int GetHashCode() { return Left.GetHashCode() ^ Top.GetHashCode() ^ Right.GetHashCode() ^ Bottom.GetHashCode(); }
	}

	public struct GridLength
	{
		public GridLength(double pixels) : this(pixels, GridUnitType.Pixel) { }

		public GridLength(double value, GridUnitType type) : this()
		{
			Value = value;
			GridUnitType = type;
		}

		public static GridLength Auto { get { return new GridLength(1, GridUnitType.Auto); } }
		public double Value { get; private set; }
		public GridUnitType GridUnitType { get; private set; }
		public bool IsAuto { get { return GridUnitType == GridUnitType.Auto; } }
		public bool IsStar { get { return GridUnitType == GridUnitType.Star; } }
		public bool IsAbsolute { get { return GridUnitType == GridUnitType.Pixel; } }
	}

	public struct Duration
	{
		public Duration(TimeSpan timeSpan) : this() { TimeSpan = timeSpan; HasTimeSpan = true; }

		public TimeSpan TimeSpan { get; private set; }
		public bool HasTimeSpan { get; private set; }
		public static Duration Automatic { get { return new Duration(); } }

		public static implicit operator Duration(TimeSpan timeSpan) { return new Duration(timeSpan); }
	}

	public struct FontWeight
	{
		internal FontWeight(int weight) : this() { Weight = weight; }

		internal int Weight { get; private set; }

		public static bool operator ==(FontWeight a, FontWeight b) { return a.Weight == b.Weight; }
		public static bool operator !=(FontWeight a, FontWeight b) { return a.Weight != b.Weight; }
		public override bool Equals(object obj) { return obj is FontWeight && ((FontWeight)obj).Weight == Weight; }
		public override int GetHashCode() { return Weight; }
	}

	public static class FontWeights
	{
		public static FontWeight Thin { get { return new FontWeight(100); } }
		public static FontWeight Light { get { return new FontWeight(300); } }
		public static FontWeight Normal { get { return new FontWeight(400); } }
		public static FontWeight SemiBold { get { return new FontWeight(600); } }
		public static FontWeight Bold { get { return new FontWeight(700); } }
		public static FontWeight Black { get { return new FontWeight(900); } }
	}

	public class RoutedEventArgs : EventArgs
	{
		public object OriginalSource { get; set; }
	}

	// Event arguments that stop bubbling when handled.
	internal interface IHandledEventArgs
	{
		bool Handled { get; }
	}

	public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

	public class SizeChangedEventArgs : RoutedEventArgs
	{
		public SizeChangedEventArgs(Size previousSize, Size newSize)
		{
			PreviousSize = previousSize;
			NewSize = newSize;
		}

		public Size PreviousSize { get; private set; }
		public Size NewSize { get; private set; }
	}

	public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);
}

namespace System.Windows.Markup
{
	public class XmlLanguage
	{
		private XmlLanguage(string tag) { IetfLanguageTag = tag; }

		public string IetfLanguageTag { get; private set; }

		public static XmlLanguage GetLanguage(string ietfLanguageTag) { return new XmlLanguage(ietfLanguageTag); }
	}
}
