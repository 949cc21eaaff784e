// Stands in for System.Windows.Controls.Primitives.Popup: an open popup shows its child over the page at its offsets.
using System;
using System.Collections.Generic;
using System.Windows.Controls.Primitives;

namespace System.Windows.Controls.Primitives
{
	public class Popup : FrameworkElement
	{
		internal static readonly List<Popup> Open = new List<Popup>();

		private UIElement child;
		private bool isOpen;

		public UIElement Child
		{
			get { return child; }
			set { SetSingleChild(ref child, value); }
		}

		public bool IsOpen
		{
			get { return isOpen; }
			set
			{
				if (isOpen == value)
					return;
				isOpen = value;
				if (value)
					Open.Add(this);
				else
					Open.Remove(this);
				var handler = value ? Opened : Closed;
				if (handler != null)
					handler(this, EventArgs.Empty);
			}
		}

		public double HorizontalOffset { get; set; }
		public double VerticalOffset { get; set; }

		public event EventHandler Opened;
		public event EventHandler Closed;

		public override IEnumerable<UIElement> VisualChildren
		{
			get
			{
				if (isOpen && child != null)
					yield return child;
			}
		}

		public override IEnumerable<UIElement> LogicalChildren
		{
			get
			{
				if (child != null)
					yield return child;
			}
		}

		// A popup takes no room; its child is as large as it wants, placed at the offsets.
		internal override Size MeasureOverride(Size available)
		{
			if (isOpen && child != null)
				child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			return new Size();
		}

		internal override void ArrangeOverride(Size final)
		{
			if (isOpen && child != null)
				child.Arrange(new Rect(HorizontalOffset, VerticalOffset, child.DesiredSize.Width, child.DesiredSize.Height));
		}
	}
}
