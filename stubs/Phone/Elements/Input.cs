// Stands in for System.Windows.Input: gesture, key, manipulation, mouse and touch events, and InputScope.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Windows.Input
{
	public class GestureEventArgs : RoutedEventArgs, IHandledEventArgs
	{
		public GestureEventArgs() { }

		public GestureEventArgs(Point position) { Position = position; }

		// Where the gesture happened, in the coordinates of the whole screen.
		internal Point Position;

		public bool Handled { get; set; }

		public Point GetPosition(UIElement relativeTo)
		{
			if (relativeTo == null)
				return Position;
			var origin = relativeTo.AbsolutePosition();
			return new Point(Position.X - origin.X, Position.Y - origin.Y);
		}
	}

	/// <summary>
	/// Only these keys exist here. The platform's Key enum lists every key, each with its own
	/// numeric value, so any other key a caller expects is missing.
	/// </summary>
	public enum Key { None, Back, Tab, Enter, Escape, Space, Left, Up, Right, Down, Delete, Unknown }

	public class KeyEventArgs : RoutedEventArgs, IHandledEventArgs
	{
		public KeyEventArgs(Key key) { Key = key; }

		public Key Key { get; private set; }
		public bool Handled { get; set; }
	}

	public delegate void KeyEventHandler(object sender, KeyEventArgs e);

	public class MouseEventArgs : RoutedEventArgs
	{
		public MouseEventArgs() { }

		public MouseEventArgs(Point position) { Position = position; }

		internal Point Position;

		public Point GetPosition(UIElement relativeTo)
		{
			if (relativeTo == null)
				return Position;
			var origin = relativeTo.AbsolutePosition();
			return new Point(Position.X - origin.X, Position.Y - origin.Y);
		}
	}

	public class MouseButtonEventArgs : MouseEventArgs, IHandledEventArgs
	{
		public MouseButtonEventArgs() { }

		public MouseButtonEventArgs(Point position) : base(position) { }

		public bool Handled { get; set; }
	}

	public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

	public class ManipulationDelta
	{
		public Point Translation { get; set; }
		public Point Scale { get; set; }
	}

	public class PinchManipulation
	{
		public double CumulativeScale { get; set; }
		public double DeltaScale { get; set; }
	}

	public class ManipulationStartedEventArgs : RoutedEventArgs, IHandledEventArgs
	{
		public Point ManipulationOrigin { get; set; }
		public UIElement ManipulationContainer { get; set; }
		public bool Handled { get; set; }
	}

	public class ManipulationDeltaEventArgs : RoutedEventArgs, IHandledEventArgs
	{
		public Point ManipulationOrigin { get; set; }
		public UIElement ManipulationContainer { get; set; }
		public ManipulationDelta DeltaManipulation { get; set; }
		public ManipulationDelta CumulativeManipulation { get; set; }
		public PinchManipulation PinchManipulation { get; set; }
		public bool Handled { get; set; }
	}

	public class ManipulationCompletedEventArgs : RoutedEventArgs, IHandledEventArgs
	{
		public Point ManipulationOrigin { get; set; }
		public UIElement ManipulationContainer { get; set; }
		public ManipulationDelta TotalManipulation { get; set; }
		public bool Handled { get; set; }
	}

	public enum TouchAction { Down, Move, Up }

	public class TouchDevice
	{
		public TouchDevice(int id) { Id = id; }

		public int Id { get; private set; }
	}

	public class TouchPoint
	{
		public TouchPoint(TouchDevice device, Point position, TouchAction action)
		{
			TouchDevice = device;
			Position = position;
			Action = action;
		}

		public TouchDevice TouchDevice { get; private set; }
		public Point Position { get; private set; }
		public TouchAction Action { get; private set; }
	}

	public class TouchPointCollection : Collection<TouchPoint>
	{
	}

	public class TouchFrameEventArgs : EventArgs
	{
		private readonly IList<TouchPoint> points;

		// Points are in the coordinates of the whole screen.
		public TouchFrameEventArgs(IList<TouchPoint> points, int timestamp)
		{
			this.points = points;
			Timestamp = timestamp;
		}

		public int Timestamp { get; private set; }

		public TouchPointCollection GetTouchPoints(UIElement relativeTo)
		{
			var result = new TouchPointCollection();
			foreach (var p in points)
				result.Add(Relative(p, relativeTo));
			return result;
		}

		public TouchPoint GetPrimaryTouchPoint(UIElement relativeTo)
		{
			return points.Count == 0 ? null : Relative(points[0], relativeTo);
		}

		private static TouchPoint Relative(TouchPoint p, UIElement relativeTo)
		{
			if (relativeTo == null)
				return p;
			var origin = relativeTo.AbsolutePosition();
			return new TouchPoint(p.TouchDevice, new Point(p.Position.X - origin.X, p.Position.Y - origin.Y), p.Action);
		}
	}

	public delegate void TouchFrameEventHandler(object sender, TouchFrameEventArgs e);

	public static class Touch
	{
		public static event TouchFrameEventHandler FrameReported;

		// The console phone reports a touch frame through this.
		public static void ReportFrame(TouchFrameEventArgs e)
		{
			var handler = FrameReported;
			if (handler != null)
				handler(null, e);
		}
	}

	public static class FocusManager
	{
		public static object GetFocusedElement() { return UIElement.FocusedElement; }
	}

	/// <summary>
	/// Only a few input scope names are defined here. The platform's InputScopeNameValue has many
	/// more, with different numeric values.
	/// </summary>
	public enum InputScopeNameValue { Default, Url, EmailSmtpAddress, Number, Text, Password }

	public class InputScopeName
	{
		public InputScopeName() { }

		public InputScopeName(InputScopeNameValue nameValue) { NameValue = nameValue; }

		public InputScopeNameValue NameValue { get; set; }
	}

	public class InputScope
	{
		private readonly List<InputScopeName> names = new List<InputScopeName>();

		public System.Collections.IList Names { get { return names; } }
	}
}
