// The stand-in's own entry for the console phone's input (no platform counterpart): taps, holds, drags, pinches, keys, touches.
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace System.Windows.Input
{
	public static class Gestures
	{
		private static int touchTime;

		// The centre of the element on the screen.
		public static Point CenterOf(UIElement element)
		{
			var p = element.AbsolutePosition();
			return new Point(p.X + element.RenderSize.Width / 2, p.Y + element.RenderSize.Height / 2);
		}

		// Whether input reaches the element: it is not inside a disabled control.
		public static bool IsEnabled(UIElement element)
		{
			for (var e = element; e != null; e = e.VisualParent)
			{
				var control = e as Control;
				if (control != null && !control.IsEnabled)
					return false;
			}
			return true;
		}

		// A press and release, then the Tap gesture; returns false when the element takes no input.
		public static bool Tap(UIElement element)
		{
			if (!IsEnabled(element))
				return false;
			var at = CenterOf(element);
			element.RaiseMouseLeftButtonDown(new MouseButtonEventArgs(at) { OriginalSource = element });
			FocusFrom(element);
			element.RaiseMouseLeftButtonUp(new MouseButtonEventArgs(at) { OriginalSource = element });
			element.RaiseTap(new GestureEventArgs(at) { OriginalSource = element });
			return true;
		}

		// A press on a text box or a button (or inside one) gives it the focus.
		private static void FocusFrom(UIElement element)
		{
			for (var e = element; e != null; e = e.VisualParent)
				if (e is TextBox || e is PasswordBox || e is System.Windows.Controls.Primitives.ButtonBase)
				{
					e.Focus();
					return;
				}
		}

		public static bool Hold(UIElement element)
		{
			if (!IsEnabled(element))
				return false;
			var at = CenterOf(element);
			element.RaiseMouseLeftButtonDown(new MouseButtonEventArgs(at) { OriginalSource = element });
			element.RaiseHold(new GestureEventArgs(at) { OriginalSource = element });
			element.RaiseMouseLeftButtonUp(new MouseButtonEventArgs(at) { OriginalSource = element });
			return true;
		}

		// A one-finger drag by (dx, dy) starting at the element's centre.
		public static bool Drag(UIElement element, double dx, double dy)
		{
			if (!IsEnabled(element))
				return false;
			var origin = new Point(element.RenderSize.Width / 2, element.RenderSize.Height / 2);
			var delta = new ManipulationDelta { Translation = new Point(dx, dy), Scale = new Point(1, 1) };
			element.RaiseManipulationStarted(new ManipulationStartedEventArgs { OriginalSource = element, ManipulationOrigin = origin, ManipulationContainer = element });
			element.RaiseManipulationDelta(new ManipulationDeltaEventArgs
			{
				OriginalSource = element,
				ManipulationOrigin = new Point(origin.X + dx, origin.Y + dy),
				ManipulationContainer = element,
				DeltaManipulation = delta,
				CumulativeManipulation = delta
			});
			element.RaiseManipulationCompleted(new ManipulationCompletedEventArgs
			{
				OriginalSource = element,
				ManipulationOrigin = new Point(origin.X + dx, origin.Y + dy),
				ManipulationContainer = element,
				TotalManipulation = delta
			});
			return true;
		}

		// A two-finger pinch to the given scale around the element's centre.
		public static bool Pinch(UIElement element, double scale)
		{
			if (!IsEnabled(element))
				return false;
			var origin = new Point(element.RenderSize.Width / 2, element.RenderSize.Height / 2);
			var none = new ManipulationDelta { Translation = new Point(), Scale = new Point(scale, scale) };
			element.RaiseManipulationStarted(new ManipulationStartedEventArgs { OriginalSource = element, ManipulationOrigin = origin, ManipulationContainer = element });
			element.RaiseManipulationDelta(new ManipulationDeltaEventArgs
			{
				OriginalSource = element,
				ManipulationOrigin = origin,
				ManipulationContainer = element,
				DeltaManipulation = none,
				CumulativeManipulation = none,
				PinchManipulation = new PinchManipulation { CumulativeScale = scale, DeltaScale = scale }
			});
			element.RaiseManipulationCompleted(new ManipulationCompletedEventArgs
			{
				OriginalSource = element,
				ManipulationOrigin = origin,
				ManipulationContainer = element,
				TotalManipulation = none
			});
			return true;
		}

		// A key press on the element (e.g. Enter in a text box).
		public static void Key(UIElement element, Key key)
		{
			element.RaiseKeyDown(new KeyEventArgs(key) { OriginalSource = element });
		}

		// One touch frame with a single finger (id 1) at a screen point.
		public static void Touch(Point position, TouchAction action)
		{
			touchTime += 16;
			var points = new List<TouchPoint> { new TouchPoint(new TouchDevice(1), position, action) };
			Input.Touch.ReportFrame(new TouchFrameEventArgs(points, touchTime));
		}

		// A finger down and up on the element's centre, as two touch frames.
		public static void TouchTap(UIElement element)
		{
			var at = CenterOf(element);
			Touch(at, TouchAction.Down);
			// Layout runs between frames, so a page a key shows on the way down is hit on the way up.
			element.UpdateLayout();
			Touch(at, TouchAction.Up);
		}
	}
}
