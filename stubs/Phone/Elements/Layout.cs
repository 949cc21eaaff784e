// Stands in for the platform's measure and arrange: a simple layout pass that also raises SizeChanged, Loaded and Unloaded.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace System.Windows
{
	public static class Layout
	{
		private static UIElement lastRoot;
		private static double lastWidth, lastHeight;
		private static readonly HashSet<FrameworkElement> loaded = new HashSet<FrameworkElement>();
		private static readonly List<Tuple<FrameworkElement, Size, Size>> sizeChanges = new List<Tuple<FrameworkElement, Size, Size>>();
		private static bool updating;

		// Lays out the root (e.g. the frame) over a screen of the given size, and the open popups
		// outside the tree over the same screen; then raises the events. The frame calls it after
		// every pass of the UI thread.
		public static void Update(UIElement root, double width, double height)
		{
			if (updating)
				return;
			updating = true;
			try
			{
				lastRoot = root;
				lastWidth = width;
				lastHeight = height;
				for (var pass = 0; pass < 5; pass++)
				{
					var tree = TreeOf(root);
					foreach (var fe in tree)
						Style.ApplyImplicit(fe);
					LayOut(root, width, height);
					var raised = RaiseEvents(tree);
					if (!raised)
						break;
				}
			}
			finally
			{
				updating = false;
			}
		}

		private static void LayOut(UIElement root, double width, double height)
		{
			root.Measure(new Size(width, height));
			root.Arrange(new Rect(0, 0, width, height));
			foreach (var popup in VisualTreeHelperOpenRootPopups(root))
			{
				popup.Measure(new Size(width, height));
				popup.Arrange(new Rect(0, 0, width, height));
			}
		}

		// Open popups that are not inside the root's tree.
		private static IEnumerable<Popup> VisualTreeHelperOpenRootPopups(UIElement root)
		{
			foreach (var popup in Popup.Open.ToList())
			{
				var top = (UIElement)popup;
				while (top.VisualParent != null)
					top = top.VisualParent;
				if (top == popup)
					yield return popup;
			}
		}

		// Every element of the root's tree (shown or not) and of the open popups, parents first.
		private static List<FrameworkElement> TreeOf(UIElement root)
		{
			var list = new List<FrameworkElement>();
			Collect(root, list);
			foreach (var popup in VisualTreeHelperOpenRootPopups(root))
				Collect(popup, list);
			return list;
		}

		private static void Collect(UIElement element, List<FrameworkElement> list)
		{
			var fe = element as FrameworkElement;
			if (fe != null)
				list.Add(fe);
			foreach (var child in element.LogicalChildren.ToList())
				Collect(child, list);
		}

		// Raises Loaded and Unloaded for elements that joined or left the tree, and SizeChanged;
		// returns whether any was raised.
		private static bool RaiseEvents(List<FrameworkElement> tree)
		{
			var now = new HashSet<FrameworkElement>(tree);
			var gone = loaded.Where(fe => !now.Contains(fe)).ToList();
			var added = tree.Where(fe => !loaded.Contains(fe)).ToList();
			foreach (var fe in gone)
				loaded.Remove(fe);
			foreach (var fe in added)
				loaded.Add(fe);
			var raised = FlushSizeChanges();
			foreach (var fe in gone)
				fe.RaiseUnloaded();
			foreach (var fe in added)
				fe.RaiseLoaded();
			return raised || gone.Count > 0 || added.Count > 0;
		}

		private static bool FlushSizeChanges()
		{
			var changes = sizeChanges.ToList();
			sizeChanges.Clear();
			foreach (var change in changes)
				change.Item1.RaiseSizeChanged(change.Item2, change.Item3);
			return changes.Count > 0;
		}

		// UIElement.UpdateLayout: lays out again the tree the element is in.
		internal static void UpdateFrom(UIElement element)
		{
			var top = element;
			while (top.VisualParent != null)
				top = top.VisualParent;
			if (lastRoot != null && (top == lastRoot || (top is Popup && ((Popup)top).IsOpen)))
			{
				if (!updating)
				{
					Update(lastRoot, lastWidth, lastHeight);
					return;
				}
			}
			else if (top.HasSlot)
			{
				top.Measure(new Size(top.Slot.Width, top.Slot.Height));
				top.Arrange(top.Slot);
			}
			else
			{
				top.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
				top.Arrange(new Rect(0, 0, top.DesiredSize.Width, top.DesiredSize.Height));
			}
			if (!updating)
				FlushSizeChanges();
		}

		// Places the element's children again in its current size (after a scroll).
		internal static void ArrangeAgain(UIElement element)
		{
			if (element.HasSlot)
				element.Arrange(element.Slot);
		}

		internal static Size MeasureElement(UIElement element, Size available)
		{
			var fe = element as FrameworkElement;
			if (element.Visibility == Visibility.Collapsed || fe == null)
				return new Size();
			var m = fe.Margin;
			var room = new Size(Math.Max(0, available.Width - m.Left - m.Right), Math.Max(0, available.Height - m.Top - m.Bottom));
			if (!double.IsNaN(fe.Width))
				room.Width = fe.Width;
			if (!double.IsNaN(fe.Height))
				room.Height = fe.Height;
			room.Width = Clamp(room.Width, fe.MinWidth, fe.MaxWidth);
			room.Height = Clamp(room.Height, fe.MinHeight, fe.MaxHeight);
			var content = fe.MeasureOverride(room);
			var width = Clamp(double.IsNaN(fe.Width) ? content.Width : fe.Width, fe.MinWidth, fe.MaxWidth);
			var height = Clamp(double.IsNaN(fe.Height) ? content.Height : fe.Height, fe.MinHeight, fe.MaxHeight);
			width = Math.Max(0, Math.Min(width + m.Left + m.Right, available.Width));
			height = Math.Max(0, Math.Min(height + m.Top + m.Bottom, available.Height));
			return new Size(width, height);
		}

		internal static void ArrangeElement(UIElement element, Rect slot)
		{
			element.Slot = slot;
			element.HasSlot = true;
			var fe = element as FrameworkElement;
			if (element.Visibility == Visibility.Collapsed || fe == null)
			{
				element.IsArranged = false;
				element.LayoutX = slot.X;
				element.LayoutY = slot.Y;
				SetSize(element, new Size());
				return;
			}
			element.IsArranged = true;
			var m = fe.Margin;
			var slotWidth = Math.Max(0, slot.Width - m.Left - m.Right);
			var slotHeight = Math.Max(0, slot.Height - m.Top - m.Bottom);
			var desiredWidth = Math.Max(0, element.DesiredSize.Width - m.Left - m.Right);
			var desiredHeight = Math.Max(0, element.DesiredSize.Height - m.Top - m.Bottom);
			// A child given less room than it wants is shrunk to its slot here. The platform
			// instead arranges it at its desired size and clips what overflows.
			var width = !double.IsNaN(fe.Width) ? fe.Width
				: fe.HorizontalAlignment == HorizontalAlignment.Stretch ? slotWidth : Math.Min(desiredWidth, slotWidth);
			var height = !double.IsNaN(fe.Height) ? fe.Height
				: fe.VerticalAlignment == VerticalAlignment.Stretch ? slotHeight : Math.Min(desiredHeight, slotHeight);
			width = Clamp(width, fe.MinWidth, fe.MaxWidth);
			height = Clamp(height, fe.MinHeight, fe.MaxHeight);
			element.LayoutX = slot.X + m.Left + Offset(fe.HorizontalAlignment == HorizontalAlignment.Left ? 0 : fe.HorizontalAlignment == HorizontalAlignment.Right ? 2 : 1, slotWidth - width);
			element.LayoutY = slot.Y + m.Top + Offset(fe.VerticalAlignment == VerticalAlignment.Top ? 0 : fe.VerticalAlignment == VerticalAlignment.Bottom ? 2 : 1, slotHeight - height);
			SetSize(element, new Size(width, height));
			fe.ArrangeOverride(new Size(width, height));
		}

		private static double Offset(int where, double free)
		{
			return where == 0 ? 0 : where == 2 ? free : free / 2;
		}

		private static void SetSize(UIElement element, Size size)
		{
			var old = element.RenderSize;
			if (old == size)
				return;
			element.RenderSize = size;
			var fe = element as FrameworkElement;
			if (fe != null)
				sizeChanges.Add(Tuple.Create(fe, old, size));
		}

		private static double Clamp(double value, double min, double max)
		{
			return Math.Max(min, Math.Min(max, value));
		}

		// ---- helpers for the elements' own measure and arrange ----
		internal static Thickness Add(Thickness a, Thickness b)
		{
			return new Thickness(a.Left + b.Left, a.Top + b.Top, a.Right + b.Right, a.Bottom + b.Bottom);
		}

		internal static Size Deflate(Size size, Thickness t)
		{
			return new Size(Math.Max(0, size.Width - t.Left - t.Right), Math.Max(0, size.Height - t.Top - t.Bottom));
		}

		internal static Size Inflate(Size size, Thickness t)
		{
			return new Size(size.Width + t.Left + t.Right, size.Height + t.Top + t.Bottom);
		}

		internal static Size MeasureInset(UIElement child, Size available, Thickness inset)
		{
			if (child == null)
				return Inflate(new Size(), inset);
			child.Measure(Deflate(available, inset));
			return Inflate(child.DesiredSize, inset);
		}

		internal static void ArrangeInset(UIElement child, Size final, Thickness inset)
		{
			if (child == null)
				return;
			var room = Deflate(final, inset);
			child.Arrange(new Rect(inset.Left, inset.Top, room.Width, room.Height));
		}

		// The room a text takes: about half the font size per character and 4/3 of it per line,
		// wrapped at the width when asked.
		internal static Size MeasureText(string text, double fontSize, bool wrap, double maxWidth)
		{
			if (string.IsNullOrEmpty(text))
				return new Size(0, Math.Ceiling(fontSize * 4 / 3));
			var charWidth = fontSize * 0.55;
			double width = 0;
			var lines = 0;
			foreach (var line in text.Replace("\r\n", "\n").Split('\n', '\r'))
			{
				var w = line.Length * charWidth;
				if (wrap && !double.IsInfinity(maxWidth) && maxWidth > 0 && w > maxWidth)
				{
					lines += (int)Math.Ceiling(w / maxWidth);
					width = maxWidth;
				}
				else
				{
					lines++;
					width = Math.Max(width, w);
				}
			}
			return new Size(Math.Ceiling(width), Math.Ceiling(lines * fontSize * 4 / 3));
		}
	}
}
