// The console phone's view of the screen: prints the visible elements as a tree and finds an element by
// name or visible text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Windows.Phone.Graphics.Interop;

namespace ConsolePhone
{
	internal static class Screen
	{
		// What is on screen: the open popups (topmost first), then the page.
		public static IEnumerable<UIElement> Roots(PhoneApplicationFrame frame)
		{
			foreach (var popup in VisualTreeHelper.GetOpenPopups().Reverse())
				yield return popup;
			if (frame != null && frame.Content is UIElement)
				yield return (UIElement)frame.Content;
		}

		// The visible children; a panorama shows all its items side by side.
		public static IEnumerable<UIElement> Children(UIElement e)
		{
			var children = e is Panorama ? e.LogicalChildren : e.VisualChildren;
			return children.Where(c => c != null && c.Visibility == Visibility.Visible);
		}

		// The element and its visible descendants, in drawing order.
		public static IEnumerable<UIElement> Walk(UIElement e)
		{
			yield return e;
			foreach (var child in Children(e))
				foreach (var d in Walk(child))
					yield return d;
		}

		// A public Header property (pivot items, menu items, the app's editors), as text.
		public static string Header(UIElement e)
		{
			if (e is PasswordBox)
				return ((PasswordBox)e).Tag as string; // the app's ValuedPassword keeps its header there
			for (var t = e.GetType(); t != null; t = t.BaseType)
			{
				var p = t.GetProperty("Header", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
				if (p != null)
				{
					var value = p.GetValue(e);
					return value is string ? (string)value : null;
				}
			}
			return null;
		}

		// The text the element itself shows.
		public static string Text(UIElement e)
		{
			if (e is TextBlock)
				return ((TextBlock)e).Text;
			if (e is TextBox)
				return ((TextBox)e).Text;
			if (e is ContentControl)
				return ((ContentControl)e).ContentText;
			if (e is ContentPresenter)
				return ((ContentPresenter)e).ContentText;
			// An image shows as its file name, e.g. "cancel.png", so that `tap` can reach it.
			if (e is Image && ((Image)e).Source != null)
				return System.IO.Path.GetFileName(((Image)e).Source.ToString());
			return null;
		}

		public static bool Matches(UIElement e, string target)
		{
			var fe = e as FrameworkElement;
			return fe != null && fe.Name == target || Text(e) == target || Header(e) == target;
		}

		// The element named T, else the first showing T as its text or header.
		public static UIElement Find(PhoneApplicationFrame frame, string target)
		{
			var all = Roots(frame).SelectMany(Walk).ToList();
			return all.FirstOrDefault(e => e is FrameworkElement && ((FrameworkElement)e).Name == target)
				?? all.FirstOrDefault(e => Matches(e, target));
		}

		public static void Print(PhoneApplicationFrame frame, StringBuilder output)
		{
			foreach (var root in Roots(frame))
				Print(root, 0, output);
			var page = frame == null ? null : frame.Content as PhoneApplicationPage;
			var bar = page == null ? null : page.ApplicationBar;
			if (bar == null || !bar.IsVisible)
				return;
			output.AppendLine("ApplicationBar");
			foreach (ApplicationBarMenuItem item in bar.Buttons)
				output.AppendLine("  button \"" + item.Text + "\"" + (item.IsEnabled ? "" : " enabled=false"));
			foreach (ApplicationBarMenuItem item in bar.MenuItems)
				output.AppendLine("  menu \"" + item.Text + "\"" + (item.IsEnabled ? "" : " enabled=false"));
		}

		private static void Print(UIElement e, int depth, StringBuilder output)
		{
			var indent = new string(' ', depth * 2);
			var line = new StringBuilder(indent + e.GetType().Name);
			var fe = e as FrameworkElement;
			if (fe != null && !string.IsNullOrEmpty(fe.Name))
				line.Append(" #" + fe.Name);
			var header = Header(e);
			if (!string.IsNullOrEmpty(header))
				line.Append(" header=\"" + header + "\"");
			var text = Text(e);
			if (e is TextBox)
				line.Append(" value=\"" + text + "\"");
			else if (!string.IsNullOrEmpty(text))
				line.Append(" \"" + text + "\"");
			if (e is PasswordBox)
				line.Append(" value=\"" + new string('\u25CF', ((PasswordBox)e).Password.Length) + "\"");
			var isChecked = e is ToggleButton ? ((ToggleButton)e).IsChecked : e is ToggleSwitch ? ((ToggleSwitch)e).IsChecked : false;
			if (isChecked == true)
				line.Append(" checked");
			if (e is ListBoxItem && ((ListBoxItem)e).IsSelected || e is ListPickerItem && ((ListPickerItem)e).IsSelected)
				line.Append(" selected");
			if (e is Control && !((Control)e).IsEnabled)
				line.Append(" enabled=false");
			output.AppendLine(line.ToString().Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' '));

			var surface = e as DrawingSurface;
			var provider = surface == null ? null : surface.ContentProvider as IDrawingSurfaceContentProvider;
			if (provider != null && provider.TextRows != null)
			{
				var rows = provider.TextRows.Select(r => (r ?? "").TrimEnd()).ToList();
				while (rows.Count > 0 && rows[rows.Count - 1].Length == 0)
					rows.RemoveAt(rows.Count - 1);
				foreach (var row in rows)
					output.AppendLine(indent + "  | " + row);
			}

			foreach (var child in Children(e))
				Print(child, depth + 1, output);
		}
	}
}
