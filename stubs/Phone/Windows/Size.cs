// Stand-in for the phone platform's Windows.Foundation.Size.
namespace Windows.Foundation
{
	public struct Size
	{
		/// <summary>
		/// Negative values are kept here; the .NET projection's Size throws for them.
		/// </summary>
		public Size(double width, double height)
		{
			Width = width;
			Height = height;
		}

		public double Width { get; set; }
		public double Height { get; set; }

		public static bool operator ==(Size a, Size b)
		{
			return a.Width == b.Width && a.Height == b.Height;
		}

		public static bool operator !=(Size a, Size b)
		{
			return !(a == b);
		}

		public override bool Equals(object obj)
		{
			return obj is Size && this == (Size)obj;
		}

		public override int GetHashCode()
		{
			return Width.GetHashCode() ^ Height.GetHashCode();
		}
	}
}
