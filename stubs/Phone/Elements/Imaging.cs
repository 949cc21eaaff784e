// Stands in for System.Windows.Media.Imaging: bitmaps hold their source or size only; SaveJpeg writes a blank (grey) JPEG.
using System;
using System.IO;
using System.Windows.Media;

namespace System.Windows.Media.Imaging
{
	public class BitmapSource : ImageSource
	{
		public int PixelWidth { get; protected set; }
		public int PixelHeight { get; protected set; }
	}

	public class BitmapImage : BitmapSource
	{
		public BitmapImage() { }

		public BitmapImage(Uri uriSource) { UriSource = uriSource; }

		public Uri UriSource { get; set; }

		public override string ToString() { return UriSource == null ? "" : UriSource.ToString(); }
	}

	public class WriteableBitmap : BitmapSource
	{
		public WriteableBitmap(int pixelWidth, int pixelHeight)
		{
			PixelWidth = pixelWidth;
			PixelHeight = pixelHeight;
			Pixels = new int[pixelWidth * pixelHeight];
		}

		// A bitmap the size of the element (drawing nothing).
		public WriteableBitmap(UIElement element, Transform transform)
			: this((int)Math.Ceiling(element.RenderSize.Width), (int)Math.Ceiling(element.RenderSize.Height))
		{
		}

		public int[] Pixels { get; private set; }

		public void Render(UIElement element, Transform transform) { }

		public void Invalidate() { }
	}

	public static class Extensions
	{
		// Writes a baseline JPEG of the given size, all mid-grey: one component, and per 8x8 block a zero
		// DC difference and an end-of-block, each coded with a one-bit Huffman code "0".
		public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
		{
			var w = Math.Max(1, targetWidth);
			var h = Math.Max(1, targetHeight);
			var output = new MemoryStream();
			output.Write(new byte[] { 0xFF, 0xD8 }, 0, 2);
			// quantisation table 0: all ones
			var dqt = new byte[69];
			dqt[0] = 0xFF; dqt[1] = 0xDB; dqt[2] = 0; dqt[3] = 67; dqt[4] = 0;
			for (var i = 5; i < 69; i++) dqt[i] = 1;
			output.Write(dqt, 0, dqt.Length);
			// frame: 8 bits, h x w, one component (id 1, sampling 1x1, table 0)
			output.Write(new byte[] { 0xFF, 0xC0, 0, 11, 8, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, 1, 1, 0x11, 0 }, 0, 13);
			// Huffman tables: DC 0 and AC 0, each one code of length 1 for symbol 0
			foreach (var tableClass in new byte[] { 0x00, 0x10 })
			{
				var dht = new byte[22];
				dht[0] = 0xFF; dht[1] = 0xC4; dht[2] = 0; dht[3] = 20; dht[4] = tableClass; dht[5] = 1; dht[21] = 0;
				output.Write(dht, 0, dht.Length);
			}
			// scan header
			output.Write(new byte[] { 0xFF, 0xDA, 0, 8, 1, 1, 0x00, 0, 63, 0 }, 0, 10);
			var bits = (long)((w + 7) / 8) * ((h + 7) / 8) * 2;
			output.Write(new byte[bits / 8], 0, (int)(bits / 8));
			if (bits % 8 != 0)
				output.WriteByte((byte)(0xFF >> (int)(bits % 8)));
			output.Write(new byte[] { 0xFF, 0xD9 }, 0, 2);
			output.Position = 0;
			output.CopyTo(targetStream);
		}
	}
}
