// Stands in for the panels of System.Windows.Controls (Panel, Grid, StackPanel, Canvas) and Border, with their layout.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;

namespace System.Windows.Controls
{
	public enum Orientation { Vertical, Horizontal }

	// A panel's children: adding sets the child's parent, removing clears it.
	public class UIElementCollection : Collection<UIElement>
	{
		private readonly UIElement owner;

		internal UIElementCollection(UIElement owner) { this.owner = owner; }

		protected override void InsertItem(int index, UIElement item)
		{
			if (item == null)
				throw new ArgumentNullException("item");
			if (item.VisualParent != null)
				throw new InvalidOperationException("Element is already the child of another element.");
			base.InsertItem(index, item);
			owner.AdoptChild(item);
		}

		protected override void RemoveItem(int index)
		{
			var item = this[index];
			base.RemoveItem(index);
			owner.ReleaseChild(item);
		}

		protected override void SetItem(int index, UIElement item)
		{
			RemoveItem(index);
			InsertItem(index, item);
		}

		protected override void ClearItems()
		{
			var items = this.ToList();
			base.ClearItems();
			foreach (var item in items)
				owner.ReleaseChild(item);
		}
	}

	public class Panel : FrameworkElement
	{
		public static readonly DependencyProperty BackgroundProperty =
			DependencyProperty.Register("Background", typeof(Brush), typeof(Panel), new PropertyMetadata(null));

		public Panel() { Children = new UIElementCollection(this); }

		public UIElementCollection Children { get; private set; }

		public Brush Background
		{
			get { return (Brush)GetValue(BackgroundProperty); }
			set { SetValue(BackgroundProperty, value); }
		}

		public override IEnumerable<UIElement> VisualChildren { get { return Children; } }
	}

	public class StackPanel : Panel
	{
		public static readonly DependencyProperty OrientationProperty =
			DependencyProperty.Register("Orientation", typeof(Orientation), typeof(StackPanel), new PropertyMetadata(Orientation.Vertical));

		public Orientation Orientation
		{
			get { return (Orientation)GetValue(OrientationProperty); }
			set { SetValue(OrientationProperty, value); }
		}

		internal override Size MeasureOverride(Size available)
		{
			var horizontal = Orientation == Orientation.Horizontal;
			var childAvailable = horizontal ? new Size(double.PositiveInfinity, available.Height) : new Size(available.Width, double.PositiveInfinity);
			double along = 0, across = 0;
			foreach (var child in Children)
			{
				child.Measure(childAvailable);
				var d = child.DesiredSize;
				along += horizontal ? d.Width : d.Height;
				across = Math.Max(across, horizontal ? d.Height : d.Width);
			}
			return horizontal ? new Size(along, across) : new Size(across, along);
		}

		internal override void ArrangeOverride(Size final)
		{
			var horizontal = Orientation == Orientation.Horizontal;
			double offset = 0;
			foreach (var child in Children)
			{
				var d = child.DesiredSize;
				if (horizontal)
				{
					child.Arrange(new Rect(offset, 0, d.Width, final.Height));
					offset += d.Width;
				}
				else
				{
					child.Arrange(new Rect(0, offset, final.Width, d.Height));
					offset += d.Height;
				}
			}
		}
	}

	public class RowDefinition : DependencyObject
	{
		public RowDefinition() { Height = new GridLength(1, GridUnitType.Star); MaxHeight = double.PositiveInfinity; }

		/// <summary>
		/// Height, MinHeight and MaxHeight are plain properties in this stub, so setting one starts
		/// no new layout, whereas the platform's RowDefinition holds them as dependency properties
		/// and a change invalidates the grid's layout.
		/// </summary>
		public GridLength Height { get; set; }
		public double MinHeight { get; set; }
		public double MaxHeight { get; set; }
		public double ActualHeight { get; internal set; }
	}

	public class ColumnDefinition : DependencyObject
	{
		public ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star); MaxWidth = double.PositiveInfinity; }

		/// <summary>
		/// Width, MinWidth and MaxWidth are plain properties here as well, so a change does not
		/// invalidate the grid's layout the way the platform's ColumnDefinition does.
		/// </summary>
		public GridLength Width { get; set; }
		public double MinWidth { get; set; }
		public double MaxWidth { get; set; }
		public double ActualWidth { get; internal set; }
	}

	public class Grid : Panel
	{
		public static readonly DependencyProperty RowProperty =
			DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid), new PropertyMetadata(0));
		public static readonly DependencyProperty ColumnProperty =
			DependencyProperty.RegisterAttached("Column", typeof(int), typeof(Grid), new PropertyMetadata(0));
		public static readonly DependencyProperty RowSpanProperty =
			DependencyProperty.RegisterAttached("RowSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));
		public static readonly DependencyProperty ColumnSpanProperty =
			DependencyProperty.RegisterAttached("ColumnSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));

		public Grid()
		{
			RowDefinitions = new Collection<RowDefinition>();
			ColumnDefinitions = new Collection<ColumnDefinition>();
		}

		public Collection<RowDefinition> RowDefinitions { get; private set; }
		public Collection<ColumnDefinition> ColumnDefinitions { get; private set; }

		public static int GetRow(FrameworkElement element) { return (int)element.GetValue(RowProperty); }
		public static void SetRow(FrameworkElement element, int value) { element.SetValue(RowProperty, value); }
		public static int GetColumn(FrameworkElement element) { return (int)element.GetValue(ColumnProperty); }
		public static void SetColumn(FrameworkElement element, int value) { element.SetValue(ColumnProperty, value); }
		public static int GetRowSpan(FrameworkElement element) { return (int)element.GetValue(RowSpanProperty); }
		public static void SetRowSpan(FrameworkElement element, int value) { element.SetValue(RowSpanProperty, value); }
		public static int GetColumnSpan(FrameworkElement element) { return (int)element.GetValue(ColumnSpanProperty); }
		public static void SetColumnSpan(FrameworkElement element, int value) { element.SetValue(ColumnSpanProperty, value); }

		// One track (a row or a column) while laying out.
		private class Track
		{
			public GridLength Length;
			public double Min, Max, Size, Offset;
		}

		private Track[] rows, columns;

		private Track[] Tracks(bool forRows)
		{
			var list = forRows
				? RowDefinitions.Select(r => new Track { Length = r.Height, Min = r.MinHeight, Max = r.MaxHeight }).ToList()
				: ColumnDefinitions.Select(c => new Track { Length = c.Width, Min = c.MinWidth, Max = c.MaxWidth }).ToList();
			if (list.Count == 0)
				list.Add(new Track { Length = new GridLength(1, GridUnitType.Star), Max = double.PositiveInfinity });
			return list.ToArray();
		}

		private void Cell(UIElement child, bool forRows, int count, out int start, out int span)
		{
			start = (int)child.GetValue(forRows ? RowProperty : ColumnProperty);
			span = (int)child.GetValue(forRows ? RowSpanProperty : ColumnSpanProperty);
			start = Math.Max(0, Math.Min(start, count - 1));
			span = Math.Max(1, Math.Min(span, count - start));
		}

		// Sizes the tracks of one direction: pixel tracks take their size, auto tracks their largest
		// single-span child, star tracks share what is left (or size to content when the room is unbounded).
		private void SizeTracks(Track[] tracks, bool forRows, double available)
		{
			foreach (var t in tracks)
				t.Size = t.Length.IsAbsolute ? t.Length.Value : 0;
			var unbounded = double.IsInfinity(available);
			foreach (var child in Children)
			{
				if (child.Visibility == Visibility.Collapsed)
					continue;
				int start, span;
				Cell(child, forRows, tracks.Length, out start, out span);
				var want = forRows ? child.DesiredSize.Height : child.DesiredSize.Width;
				if (span == 1)
				{
					var t = tracks[start];
					if (t.Length.IsAuto || (t.Length.IsStar && unbounded))
						t.Size = Math.Max(t.Size, want);
				}
			}
			// Spanning children widen the last auto track they cover when the covered tracks are too small.
			foreach (var child in Children)
			{
				if (child.Visibility == Visibility.Collapsed)
					continue;
				int start, span;
				Cell(child, forRows, tracks.Length, out start, out span);
				if (span == 1)
					continue;
				var want = forRows ? child.DesiredSize.Height : child.DesiredSize.Width;
				var have = tracks.Skip(start).Take(span).Sum(t => t.Size);
				var auto = tracks.Skip(start).Take(span).LastOrDefault(t => t.Length.IsAuto || (t.Length.IsStar && unbounded));
				// All of a spanning child's shortfall goes to the last auto track it covers, where
				// the platform's Grid spreads it over the spanned tracks. For example, a child
				// wanting 100 over two auto tracks of 30 and 20 has 50, so the tracks become 30
				// and 70 here.
				if (want > have && auto != null && !tracks.Skip(start).Take(span).Any(t => t.Length.IsStar && !unbounded))
					auto.Size += want - have;
			}
			foreach (var t in tracks)
				t.Size = Math.Max(t.Min, Math.Min(t.Max, t.Size));
			if (!unbounded)
			{
				var stars = tracks.Where(t => t.Length.IsStar).ToList();
				var fixedSize = tracks.Where(t => !t.Length.IsStar).Sum(t => t.Size);
				var weight = stars.Sum(t => t.Length.Value);
				var left = Math.Max(0, available - fixedSize);
				// Each star track gets its weighted share once and is then clamped to its min and
				// max. What a clamped track gives up or takes is not passed on to the other star
				// tracks, as the platform's Grid would do, so the star tracks can add up to more
				// or less than what is left.
				foreach (var t in stars)
					t.Size = weight > 0 ? Math.Max(t.Min, Math.Min(t.Max, left * t.Length.Value / weight)) : 0;
			}
			double offset = 0;
			foreach (var t in tracks)
			{
				t.Offset = offset;
				offset += t.Size;
			}
		}

		internal override Size MeasureOverride(Size available)
		{
			rows = Tracks(true);
			columns = Tracks(false);
			// Children are measured with the room of their pixel and star columns (when known), unbounded otherwise.
			SizeTracks(columns, false, available.Width);
			foreach (var child in Children)
			{
				int c, cs, r, rs;
				Cell(child, false, columns.Length, out c, out cs);
				Cell(child, true, rows.Length, out r, out rs);
				var cover = columns.Skip(c).Take(cs).ToList();
				var width = cover.Any(t => t.Length.IsAuto) || double.IsInfinity(available.Width) ? double.PositiveInfinity : cover.Sum(t => t.Size);
				var rcover = rows.Skip(r).Take(rs).ToList();
				var height = rcover.All(t => t.Length.IsAbsolute) ? rcover.Sum(t => t.Length.Value) : double.PositiveInfinity;
				// A child in a bounded star row is measured with the grid's whole available
				// height, not with its row's share as in the platform's Grid. For example, with
				// two star rows in 400, each child is measured with 400 rather than 200.
				if (rcover.All(t => !t.Length.IsAuto) && !double.IsInfinity(available.Height) && rcover.Any(t => t.Length.IsStar))
					height = available.Height;
				child.Measure(new Size(width, height));
			}
			SizeTracks(columns, false, available.Width);
			SizeTracks(rows, true, available.Height);
			return new Size(
				double.IsInfinity(available.Width) || columns.All(t => !t.Length.IsStar) ? columns.Sum(t => t.Size) : available.Width,
				double.IsInfinity(available.Height) || rows.All(t => !t.Length.IsStar) ? rows.Sum(t => t.Size) : available.Height);
		}

		internal override void ArrangeOverride(Size final)
		{
			if (rows == null)
				MeasureOverride(final);
			SizeTracks(columns, false, final.Width);
			SizeTracks(rows, true, final.Height);
			for (var i = 0; i < RowDefinitions.Count && i < rows.Length; i++)
				RowDefinitions[i].ActualHeight = rows[i].Size;
			for (var i = 0; i < ColumnDefinitions.Count && i < columns.Length; i++)
				ColumnDefinitions[i].ActualWidth = columns[i].Size;
			foreach (var child in Children)
			{
				int c, cs, r, rs;
				Cell(child, false, columns.Length, out c, out cs);
				Cell(child, true, rows.Length, out r, out rs);
				child.Arrange(new Rect(columns[c].Offset, rows[r].Offset,
					columns.Skip(c).Take(cs).Sum(t => t.Size), rows.Skip(r).Take(rs).Sum(t => t.Size)));
			}
		}
	}

	public class Border : FrameworkElement
	{
		public static readonly DependencyProperty BackgroundProperty =
			DependencyProperty.Register("Background", typeof(Brush), typeof(Border), new PropertyMetadata(null));
		public static readonly DependencyProperty BorderBrushProperty =
			DependencyProperty.Register("BorderBrush", typeof(Brush), typeof(Border), new PropertyMetadata(null));
		public static readonly DependencyProperty BorderThicknessProperty =
			DependencyProperty.Register("BorderThickness", typeof(Thickness), typeof(Border), new PropertyMetadata(new Thickness()));
		public static readonly DependencyProperty PaddingProperty =
			DependencyProperty.Register("Padding", typeof(Thickness), typeof(Border), new PropertyMetadata(new Thickness()));

		private UIElement child;

		public UIElement Child
		{
			get { return child; }
			set { SetSingleChild(ref child, value); }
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

		public override IEnumerable<UIElement> VisualChildren
		{
			get
			{
				if (child != null)
					yield return child;
			}
		}

		internal override Size MeasureOverride(Size available)
		{
			return Layout.MeasureInset(child, available, Layout.Add(BorderThickness, Padding));
		}

		internal override void ArrangeOverride(Size final)
		{
			Layout.ArrangeInset(child, final, Layout.Add(BorderThickness, Padding));
		}
	}
}
