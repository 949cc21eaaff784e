// Stands in for Microsoft.Phone.Controls' Pivot, Panorama and the toolkit's ToggleSwitch, ListPicker, ContextMenu, MenuItem.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Phone.Controls.Primitives;

namespace Microsoft.Phone.Controls.Primitives
{
	public interface ILoopingSelectorDataSource
	{
		object GetNext(object relativeTo);
		object GetPrevious(object relativeTo);
		object SelectedItem { get; set; }
		event EventHandler<SelectionChangedEventArgs> SelectionChanged;
	}

	// What Pivot and Panorama share: a title over the items, the selected one first; a horizontal drag
	// moves to the next or previous item. A pivot shows a strip of the item headers (a tap on one selects
	// its item) and the selected item only; a panorama shows all its items side by side.
	public class PagedItemsControl : Selector
	{
		public static readonly DependencyProperty TitleProperty =
			DependencyProperty.Register("Title", typeof(object), typeof(PagedItemsControl), new PropertyMetadata(null, OnTitleChanged));

		private UIElement titleElement;
		private readonly StackPanel headers = new StackPanel { Orientation = Orientation.Horizontal };

		public PagedItemsControl()
		{
			if (ShowsHeaders)
				AdoptChild(headers);
		}

		public object Title
		{
			get { return GetValue(TitleProperty); }
			set { SetValue(TitleProperty, value); }
		}

		internal virtual bool ShowsHeaders { get { return true; } }

		private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var control = (PagedItemsControl)d;
			control.SetHeaderChild(ref control.titleElement, e.NewValue, 24);
		}

		internal override bool RequiresSelection { get { return true; } }

		internal override void AddContainer(int index, UIElement container)
		{
			if (container.VisualParent != null)
				throw new InvalidOperationException("Element is already the child of another element.");
			AdoptChild(container);
			RebuildHeaders();
		}

		internal override void RemoveContainerElement(UIElement container)
		{
			ReleaseChild(container);
			RebuildHeaders();
		}

		protected override void OnSelectionChanged(SelectionChangedEventArgs e)
		{
			RebuildHeaders();
			base.OnSelectionChanged(e);
		}

		// The containers, the selected one first and the others after it in turn.
		private List<UIElement> Ordered
		{
			get
			{
				var first = Math.Max(0, Math.Min(SelectedIndex, Containers.Count - 1));
				return Containers.Skip(first).Concat(Containers.Take(first)).ToList();
			}
		}

		internal void RebuildHeaders()
		{
			if (!ShowsHeaders)
				return;
			headers.Children.Clear();
			foreach (var container in Ordered)
			{
				var header = HeaderOf(container);
				var text = new TextBlock { Text = header == null ? "" : header.ToString(), FontSize = 32, Margin = new Thickness(0, 0, 16, 0) };
				var target = container;
				text.Tap += (sender, e) =>
				{
					SelectedItem = Items[Containers.IndexOf(target)];
					e.Handled = true;
				};
				headers.Children.Add(text);
			}
		}

		private static object HeaderOf(UIElement container)
		{
			var item = container as PagedItem;
			return item != null ? item.Header : null;
		}

		// The items shown: the selected one, or all for a panorama.
		private IEnumerable<UIElement> ShownItems
		{
			get
			{
				var ordered = Ordered;
				return ShowsHeaders ? ordered.Take(1) : ordered;
			}
		}

		private IEnumerable<UIElement> Top
		{
			get
			{
				if (titleElement != null)
					yield return titleElement;
				if (ShowsHeaders)
					yield return headers;
			}
		}

		public override IEnumerable<UIElement> VisualChildren { get { return Top.Concat(ShownItems); } }

		public override IEnumerable<UIElement> LogicalChildren { get { return Top.Concat(Containers); } }

		protected override void OnManipulationCompleted(ManipulationCompletedEventArgs e)
		{
			base.OnManipulationCompleted(e);
			if (e.Handled || e.TotalManipulation == null || Items.Count < 2)
				return;
			var dx = e.TotalManipulation.Translation.X;
			if (Math.Abs(dx) < 50)
				return;
			var step = dx < 0 ? 1 : -1;
			SelectedIndex = (SelectedIndex + step + Items.Count) % Items.Count;
			e.Handled = true;
		}

		internal override Size MeasureOverride(Size available)
		{
			double top = 0, width = 0, height = 0;
			foreach (var child in Top)
			{
				child.Measure(new Size(available.Width, double.PositiveInfinity));
				top += child.DesiredSize.Height;
				width = Math.Max(width, child.DesiredSize.Width);
			}
			var room = new Size(available.Width, Math.Max(0, available.Height - top));
			foreach (var child in ShownItems)
			{
				child.Measure(room);
				width = Math.Max(width, child.DesiredSize.Width);
				height = Math.Max(height, child.DesiredSize.Height);
			}
			return new Size(width, top + height);
		}

		// Items side by side, each as wide as the control, the first at the left edge.
		internal override void ArrangeOverride(Size final)
		{
			double top = 0, left = 0;
			foreach (var child in Top)
			{
				child.Arrange(new Rect(0, top, final.Width, child.DesiredSize.Height));
				top += child.DesiredSize.Height;
			}
			foreach (var child in ShownItems)
			{
				child.Arrange(new Rect(left, top, final.Width, Math.Max(0, final.Height - top)));
				left += final.Width;
			}
		}
	}
}

namespace Microsoft.Phone.Controls
{
	// What a pivot item and a panorama item share: the header their control shows.
	public abstract class PagedItem : ContentControl
	{
		public static readonly DependencyProperty HeaderProperty =
			DependencyProperty.Register("Header", typeof(object), typeof(PagedItem), new PropertyMetadata(null, OnHeaderChanged));

		public object Header
		{
			get { return GetValue(HeaderProperty); }
			set { SetValue(HeaderProperty, value); }
		}

		private static void OnHeaderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var owner = ((UIElement)d).VisualParent as PagedItemsControl;
			if (owner != null)
				owner.RebuildHeaders();
		}
	}

	public class PivotItem : PagedItem
	{
	}

	public class Pivot : PagedItemsControl
	{
		protected override DependencyObject GetContainerForItemOverride() { return new PivotItem(); }
	}

	public class PanoramaItem : PagedItem
	{
	}

	public class Panorama : PagedItemsControl
	{
		private object defaultItem;

		// The item shown first; it becomes the selected item.
		public object DefaultItem
		{
			get { return defaultItem; }
			set
			{
				defaultItem = value;
				if (value != null)
					SelectedItem = value;
			}
		}

		internal override bool ShowsHeaders { get { return false; } }

		protected override DependencyObject GetContainerForItemOverride() { return new PanoramaItem(); }
	}

	// The toolkit's on/off switch: a header over the switch, toggled by a tap.
	public class ToggleSwitch : ContentControl
	{
		public static readonly DependencyProperty IsCheckedProperty =
			DependencyProperty.Register("IsChecked", typeof(bool?), typeof(ToggleSwitch), new PropertyMetadata(false, OnIsCheckedChanged));
		public static readonly DependencyProperty HeaderProperty =
			DependencyProperty.Register("Header", typeof(object), typeof(ToggleSwitch), new PropertyMetadata(null, OnHeaderChanged));

		private UIElement headerElement;

		public ToggleSwitch() { Content = "Off"; }

		public bool? IsChecked
		{
			get { return (bool?)GetValue(IsCheckedProperty); }
			set { SetValue(IsCheckedProperty, value); }
		}

		public object Header
		{
			get { return GetValue(HeaderProperty); }
			set { SetValue(HeaderProperty, value); }
		}

		public event EventHandler<RoutedEventArgs> Click;
		public event EventHandler<RoutedEventArgs> Checked;
		public event EventHandler<RoutedEventArgs> Unchecked;

		private static void OnIsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var toggle = (ToggleSwitch)d;
			var value = (bool?)e.NewValue;
			toggle.Content = value == true ? "On" : "Off";
			var args = new RoutedEventArgs { OriginalSource = toggle };
			if (value == true && toggle.Checked != null)
				toggle.Checked(toggle, args);
			// A null value raises no event here, while the toolkit's ToggleSwitch raises its
			// Indeterminate event for it.
			if (value == false && toggle.Unchecked != null)
				toggle.Unchecked(toggle, args);
		}

		private static void OnHeaderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var toggle = (ToggleSwitch)d;
			toggle.SetHeaderChild(ref toggle.headerElement, e.NewValue);
		}

		// A tap flips the switch, then Click is raised.
		protected override void OnTap(GestureEventArgs e)
		{
			base.OnTap(e);
			if (e.Handled || !IsEffectivelyEnabled)
				return;
			IsChecked = IsChecked != true;
			if (Click != null)
				Click(this, new RoutedEventArgs { OriginalSource = this });
			e.Handled = true;
		}

		public override IEnumerable<UIElement> VisualChildren
		{
			get
			{
				if (headerElement != null)
					yield return headerElement;
				foreach (var child in base.VisualChildren)
					yield return child;
			}
		}

		internal override Size MeasureOverride(Size available)
		{
			double height = 0;
			if (headerElement != null)
			{
				headerElement.Measure(new Size(available.Width, double.PositiveInfinity));
				height = headerElement.DesiredSize.Height;
			}
			var own = Layout.MeasureText(ContentText ?? "", FontSize, false, available.Width);
			return new Size(available.Width, height + own.Height + 12);
		}

		internal override void ArrangeOverride(Size final)
		{
			if (headerElement != null)
				headerElement.Arrange(new Rect(0, 0, final.Width, headerElement.DesiredSize.Height));
		}
	}

	public enum ListPickerMode { Normal, Expanded, Full }

	public class ListPickerItem : ContentControl
	{
		public bool IsSelected { get; internal set; }
	}

	// The toolkit's picker: a header over the selected item; a tap opens the list of all items
	// inline (Expanded) and a tap on an item selects it and closes the list.
	public class ListPicker : Selector
	{
		public static readonly DependencyProperty ItemCountThresholdProperty =
			DependencyProperty.Register("ItemCountThreshold", typeof(int), typeof(ListPicker), new PropertyMetadata(5));
		public static readonly DependencyProperty HeaderProperty =
			DependencyProperty.Register("Header", typeof(object), typeof(ListPicker), new PropertyMetadata(null, OnHeaderChanged));
		public static readonly DependencyProperty ListPickerModeProperty =
			DependencyProperty.Register("ListPickerMode", typeof(ListPickerMode), typeof(ListPicker), new PropertyMetadata(ListPickerMode.Normal, OnModeChanged));

		private UIElement headerElement;

		public object Header
		{
			get { return GetValue(HeaderProperty); }
			set { SetValue(HeaderProperty, value); }
		}

		public int ItemCountThreshold
		{
			get { return (int)GetValue(ItemCountThresholdProperty); }
			set { SetValue(ItemCountThresholdProperty, value); }
		}

		public ListPickerMode ListPickerMode
		{
			get { return (ListPickerMode)GetValue(ListPickerModeProperty); }
			private set { SetValue(ListPickerModeProperty, value); }
		}

		public SelectionMode SelectionMode
		{
			get { return Mode; }
			set { Mode = value; }
		}

		public DataTemplate FullModeItemTemplate { get; set; }

		internal override bool RequiresSelection { get { return Mode == SelectionMode.Single; } }

		private static void OnHeaderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var picker = (ListPicker)d;
			picker.SetHeaderChild(ref picker.headerElement, e.NewValue);
		}

		private static void OnModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((ListPicker)d).UpdateShownItems();
		}

		protected override DependencyObject GetContainerForItemOverride() { return new ListPickerItem(); }

		protected override bool IsItemItsOwnContainerOverride(object item) { return item is ListPickerItem; }

		protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
		{
			base.PrepareContainerForItemOverride(element, item);
			UpdateShownItems();
		}

		protected override void OnSelectionChanged(SelectionChangedEventArgs e)
		{
			UpdateShownItems();
			base.OnSelectionChanged(e);
		}

		// A picker without items closes.
		protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			base.OnItemsChanged(e);
			if (Items.Count == 0)
				ListPickerMode = ListPickerMode.Normal;
		}

		// Normal mode shows the selected items only; Expanded shows them all.
		private void UpdateShownItems()
		{
			for (var i = 0; i < Containers.Count && i < Items.Count; i++)
			{
				var container = Containers[i];
				var selected = SelectedItems.Contains(Items[i]);
				var item = container as ListPickerItem;
				if (item != null)
					item.IsSelected = selected;
				container.Visibility = ListPickerMode == ListPickerMode.Normal && !selected ? Visibility.Collapsed : Visibility.Visible;
			}
		}

		protected override void OnTap(GestureEventArgs e)
		{
			base.OnTap(e);
			if (e.Handled || !IsEffectivelyEnabled)
				return;
			e.Handled = true;
			if (ListPickerMode == ListPickerMode.Normal)
			{
				// Every tap on a closed picker opens the inline list here. ItemCountThreshold and
				// FullModeItemTemplate are stored but never read. The toolkit's ListPicker instead
				// opens its full-screen mode when there are more items than the threshold (default
				// 5), or when multiple selection is on.
				ListPickerMode = ListPickerMode.Expanded;
				return;
			}
			var container = ContainerOf(e.OriginalSource as UIElement);
			if (container == null)
				return;
			var item = Items[Containers.IndexOf(container)];
			if (Mode == SelectionMode.Single)
			{
				SelectedItem = item;
				ListPickerMode = ListPickerMode.Normal;
			}
			else if (SelectedItems.Contains(item))
				Select(SelectedItems.Cast<object>().Where(o => o != item).ToList());
			else
				Select(SelectedItems.Cast<object>().Concat(new[] { item }).ToList());
		}

		// Closes an expanded list (the Back key does this on the phone).
		public void Close() { ListPickerMode = ListPickerMode.Normal; }

		private UIElement ContainerOf(UIElement element)
		{
			for (var e = element; e != null && e != this; e = e.VisualParent)
				if (Containers.Contains(e))
					return e;
			return null;
		}

		public override IEnumerable<UIElement> VisualChildren
		{
			get
			{
				if (headerElement != null)
					yield return headerElement;
				foreach (var child in base.VisualChildren)
					yield return child;
			}
		}

		internal override Size MeasureOverride(Size available)
		{
			double width = 0, height = 0;
			foreach (var child in VisualChildren)
			{
				child.Measure(new Size(available.Width, double.PositiveInfinity));
				width = Math.Max(width, child.DesiredSize.Width);
				height += child.DesiredSize.Height;
			}
			return new Size(width, height);
		}

		internal override void ArrangeOverride(Size final)
		{
			double top = 0;
			foreach (var child in VisualChildren)
			{
				child.Arrange(new Rect(0, top, final.Width, child.DesiredSize.Height));
				top += child.DesiredSize.Height;
			}
		}
	}

	// The toolkit's context menu: opening it shows its items in a popup over the page; a tap on an
	// item clicks it and closes the menu.
	public class ContextMenu : ItemsControl
	{
		private Popup popup;

		public bool IsOpen
		{
			get { return popup != null && popup.IsOpen; }
			set
			{
				if (value == IsOpen)
					return;
				if (value)
				{
					popup = new Popup { Child = this };
					popup.IsOpen = true;
				}
				else
				{
					popup.IsOpen = false;
					popup.Child = null;
					popup = null;
					if (Closed != null)
						Closed(this, new RoutedEventArgs { OriginalSource = this });
				}
			}
		}

		public event RoutedEventHandler Closed;

		protected override bool IsItemItsOwnContainerOverride(object item) { return item is MenuItem; }

		protected override DependencyObject GetContainerForItemOverride() { return new MenuItem(); }

		protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
		{
			var menuItem = element as MenuItem;
			if (menuItem != null && menuItem != item)
				menuItem.Header = item;
		}
	}

	public class MenuItem : Control
	{
		public static readonly DependencyProperty HeaderProperty =
			DependencyProperty.Register("Header", typeof(object), typeof(MenuItem), new PropertyMetadata(null));

		public object Header
		{
			get { return GetValue(HeaderProperty); }
			set { SetValue(HeaderProperty, value); }
		}

		public event RoutedEventHandler Click;

		protected override void OnTap(GestureEventArgs e)
		{
			base.OnTap(e);
			if (e.Handled || !IsEffectivelyEnabled)
				return;
			e.Handled = true;
			if (Click != null)
				Click(this, new RoutedEventArgs { OriginalSource = this });
			for (var p = VisualParent; p != null; p = p.VisualParent)
			{
				var menu = p as ContextMenu;
				if (menu != null)
				{
					menu.IsOpen = false;
					break;
				}
			}
		}

		internal override Size MeasureOverride(Size available)
		{
			return Layout.Inflate(Layout.MeasureText(Header == null ? "" : Header.ToString(), FontSize, false, available.Width), new Thickness(12));
		}
	}

	public static class ContextMenuService
	{
		public static readonly DependencyProperty ContextMenuProperty =
			DependencyProperty.RegisterAttached("ContextMenu", typeof(ContextMenu), typeof(ContextMenuService), new PropertyMetadata(null));

		public static ContextMenu GetContextMenu(DependencyObject element)
		{
			return (ContextMenu)element.GetValue(ContextMenuProperty);
		}

		public static void SetContextMenu(DependencyObject element, ContextMenu value)
		{
			element.SetValue(ContextMenuProperty, value);
		}
	}
}

namespace Microsoft.Phone.Controls
{
	// The toolkit's full-screen picker page: a header over a list of the items.
	public class ListPickerPage : PhoneApplicationPage
	{
		public ListPickerPage()
		{
			var panel = new Grid();
			panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			panel.RowDefinitions.Add(new RowDefinition());
			var header = new TextBlock { Margin = new Thickness(24, 12, 0, 12) };
			var list = new ListBox();
			Grid.SetRow(list, 1);
			panel.Children.Add(header);
			panel.Children.Add(list);
			Content = panel;
		}
	}
}
