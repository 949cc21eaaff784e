// Stands in for System.Windows.Controls ItemsControl, Selector, ListBox and ListBoxItem: generated containers and the selection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace System.Windows.Controls
{
	/// <summary>
	/// Items stays an ordinary writable collection even while ItemsSource is set. On the platform,
	/// changing Items while ItemsSource is in use throws InvalidOperationException. Here the change
	/// is kept until the source raises a Reset or is replaced, and either of those reloads Items
	/// from the source.
	/// </summary>
	public class ItemCollection : ObservableCollection<object>
	{
	}

	public class ItemContainerGenerator
	{
		private readonly ItemsControl owner;

		internal ItemContainerGenerator(ItemsControl owner) { this.owner = owner; }

		public DependencyObject ContainerFromIndex(int index)
		{
			return index >= 0 && index < owner.Containers.Count ? owner.Containers[index] : null;
		}

		public DependencyObject ContainerFromItem(object item)
		{
			return ContainerFromIndex(owner.Items.IndexOf(item));
		}

		public int IndexFromContainer(DependencyObject container)
		{
			return owner.Containers.IndexOf(container as UIElement);
		}

		public object ItemFromContainer(DependencyObject container)
		{
			var i = IndexFromContainer(container);
			return i < 0 ? null : owner.Items[i];
		}
	}

	public class ItemsControl : Control
	{
		public static readonly DependencyProperty ItemsSourceProperty =
			DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(ItemsControl), new PropertyMetadata(null, OnItemsSourceChanged));
		public static readonly DependencyProperty ItemTemplateProperty =
			DependencyProperty.Register("ItemTemplate", typeof(DataTemplate), typeof(ItemsControl), new PropertyMetadata(null, OnItemTemplateChanged));

		private ItemsPanelTemplate itemsPanel;
		private Panel itemsHost;
		internal readonly List<UIElement> Containers = new List<UIElement>();

		public ItemsControl()
		{
			Items = new ItemCollection();
			Items.CollectionChanged += OnItemsChanged;
			ItemContainerGenerator = new ItemContainerGenerator(this);
		}

		public ItemCollection Items { get; private set; }

		public ItemContainerGenerator ItemContainerGenerator { get; private set; }

		public IEnumerable ItemsSource
		{
			get { return (IEnumerable)GetValue(ItemsSourceProperty); }
			set { SetValue(ItemsSourceProperty, value); }
		}

		public DataTemplate ItemTemplate
		{
			get { return (DataTemplate)GetValue(ItemTemplateProperty); }
			set { SetValue(ItemTemplateProperty, value); }
		}

		public ItemsPanelTemplate ItemsPanel
		{
			get { return itemsPanel; }
			set
			{
				itemsPanel = value;
				if (itemsHost != null)
				{
					var old = itemsHost;
					itemsHost = null;
					old.Children.Clear();
					DetachHost(old);
					Regenerate();
				}
			}
		}

		// The panel that holds the containers, made from ItemsPanel (a StackPanel by default).
		internal Panel ItemsHost
		{
			get
			{
				if (itemsHost == null)
				{
					itemsHost = (itemsPanel != null ? itemsPanel.LoadContent() as Panel : null) ?? new StackPanel();
					AttachHost(itemsHost);
				}
				return itemsHost;
			}
		}

		// Puts the items panel in this control's tree; a ListBox puts it inside its ScrollViewer.
		internal virtual void AttachHost(Panel host) { AdoptChild(host); }

		internal virtual void DetachHost(Panel host) { ReleaseChild(host); }

		public override IEnumerable<UIElement> VisualChildren
		{
			get { yield return ItemsHost; }
		}

		// ---- items and the tracked source ----
		private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var control = (ItemsControl)d;
			var oldSource = e.OldValue as INotifyCollectionChanged;
			if (oldSource != null)
				oldSource.CollectionChanged -= control.OnSourceChanged;
			var newSource = e.NewValue as INotifyCollectionChanged;
			if (newSource != null)
				newSource.CollectionChanged += control.OnSourceChanged;
			control.ReloadFromSource();
		}

		private void ReloadFromSource()
		{
			Items.Clear();
			if (ItemsSource != null)
				foreach (var item in ItemsSource)
					Items.Add(item);
		}

		private void OnSourceChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					for (var i = 0; i < e.NewItems.Count; i++)
						Items.Insert(e.NewStartingIndex + i, e.NewItems[i]);
					break;
				case NotifyCollectionChangedAction.Remove:
					for (var i = 0; i < e.OldItems.Count; i++)
						Items.RemoveAt(e.OldStartingIndex);
					break;
				case NotifyCollectionChangedAction.Replace:
					for (var i = 0; i < e.NewItems.Count; i++)
						Items[e.NewStartingIndex + i] = e.NewItems[i];
					break;
				case NotifyCollectionChangedAction.Move:
					Items.Move(e.OldStartingIndex, e.NewStartingIndex);
					break;
				default:
					ReloadFromSource();
					break;
			}
		}

		private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					for (var i = 0; i < e.NewItems.Count; i++)
						InsertContainer(e.NewStartingIndex + i, e.NewItems[i]);
					break;
				case NotifyCollectionChangedAction.Remove:
					for (var i = 0; i < e.OldItems.Count; i++)
						RemoveContainer(e.OldStartingIndex);
					break;
				case NotifyCollectionChangedAction.Replace:
					RemoveContainer(e.NewStartingIndex);
					InsertContainer(e.NewStartingIndex, e.NewItems[0]);
					break;
				case NotifyCollectionChangedAction.Move:
					var moved = Containers[e.OldStartingIndex];
					Containers.RemoveAt(e.OldStartingIndex);
					RemoveContainerElement(moved);
					Containers.Insert(e.NewStartingIndex, moved);
					AddContainer(e.NewStartingIndex, moved);
					break;
				default:
					Regenerate();
					break;
			}
			OnItemsChanged(e);
		}

		protected virtual void OnItemsChanged(NotifyCollectionChangedEventArgs e) { }

		// ---- containers ----
		private static void OnItemTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((ItemsControl)d).Regenerate();
		}

		internal void Regenerate()
		{
			while (Containers.Count > 0)
				RemoveContainer(Containers.Count - 1);
			for (var i = 0; i < Items.Count; i++)
				InsertContainer(i, Items[i]);
		}

		private void InsertContainer(int index, object item)
		{
			UIElement container;
			if (IsItemItsOwnContainerOverride(item))
				container = (UIElement)item;
			else
				container = (UIElement)GetContainerForItemOverride();
			Containers.Insert(index, container);
			AddContainer(index, container);
			PrepareContainerForItemOverride(container, item);
		}

		private void RemoveContainer(int index)
		{
			var container = Containers[index];
			var item = index < Items.Count ? Items[index] : null;
			Containers.RemoveAt(index);
			RemoveContainerElement(container);
			ClearContainerForItemOverride(container, item);
		}

		// Places a container among the shown children; Pivot and Panorama hold their items themselves.
		internal virtual void AddContainer(int index, UIElement container)
		{
			ItemsHost.Children.Insert(index, container);
		}

		internal virtual void RemoveContainerElement(UIElement container)
		{
			ItemsHost.Children.Remove(container);
		}

		protected virtual bool IsItemItsOwnContainerOverride(object item) { return item is UIElement; }

		protected virtual DependencyObject GetContainerForItemOverride() { return new ContentPresenter(); }

		protected virtual void PrepareContainerForItemOverride(DependencyObject element, object item)
		{
			if (element == item)
				return;
			var presenter = element as ContentPresenter;
			if (presenter != null)
			{
				presenter.ContentTemplate = ItemTemplate;
				presenter.Content = item;
				presenter.DataContext = item;
			}
			var control = element as ContentControl;
			if (control != null)
			{
				control.ContentTemplate = ItemTemplate;
				control.Content = item;
				control.DataContext = item;
			}
		}

		protected virtual void ClearContainerForItemOverride(DependencyObject element, object item) { }
	}

	public enum SelectionMode { Single, Multiple, Extended }

	public class SelectionChangedEventArgs : RoutedEventArgs
	{
		public SelectionChangedEventArgs(IList removedItems, IList addedItems)
		{
			RemovedItems = removedItems ?? new object[0];
			AddedItems = addedItems ?? new object[0];
		}

		public IList AddedItems { get; private set; }
		public IList RemovedItems { get; private set; }
	}

	public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

	public class ListBoxItem : ContentControl
	{
		public ListBoxItem()
		{
			HorizontalContentAlignment = HorizontalAlignment.Left;
		}

		/// <summary>
		/// IsSelected can be set only from inside this stub. The platform's ListBoxItem.IsSelected
		/// is a public dependency property whose setter selects or deselects the item. Here it only
		/// mirrors the owner's selection, written by UpdateContainers and
		/// PrepareContainerForItemOverride.
		/// </summary>
		public bool IsSelected { get; internal set; }

		internal Selector Owner;

		// A press on the item selects it.
		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonUp(e);
			if (e.Handled || Owner == null || !Owner.IsEffectivelyEnabled)
				return;
			Owner.SelectFromInput(this);
		}
	}
}

namespace System.Windows.Controls.Primitives
{
	public class Selector : ItemsControl
	{
		/// <summary>
		/// This list is handed out as SelectedItems, so editing SelectedItems changes it directly.
		/// That raises no SelectionChanged and leaves the containers' IsSelected as it was. On the
		/// platform's ListBox, editing SelectedItems updates the selection and raises the event.
		/// </summary>
		private readonly List<object> selected = new List<object>();
		private bool updating;

		public event SelectionChangedEventHandler SelectionChanged;

		public int SelectedIndex
		{
			get { return selected.Count == 0 ? -1 : Items.IndexOf(selected[0]); }
			set
			{
				// An index outside the items selects nothing.
				Select(value < 0 || value >= Items.Count ? new List<object>() : new List<object> { Items[value] });
			}
		}

		public object SelectedItem
		{
			get { return selected.Count == 0 ? null : selected[0]; }
			set
			{
				if (value != null && !Items.Contains(value))
					return;
				Select(value == null ? new List<object>() : new List<object> { value });
			}
		}

		// The selected items in the order they were selected; a live list of the selection.
		public IList SelectedItems { get { return selected; } }

		internal SelectionMode Mode = SelectionMode.Single;

		// Replaces the selection and raises SelectionChanged with the difference.
		internal void Select(List<object> items)
		{
			if (updating)
				return;
			var removed = selected.Where(o => !items.Contains(o)).ToList();
			var added = items.Where(o => !selected.Contains(o)).ToList();
			if (removed.Count == 0 && added.Count == 0)
				return;
			selected.Clear();
			selected.AddRange(items);
			UpdateContainers();
			OnSelectionChanged(new SelectionChangedEventArgs(removed, added) { OriginalSource = this });
		}

		internal void SelectFromInput(ListBoxItem container)
		{
			var item = ItemContainerGenerator.ItemFromContainer(container);
			// Extended mode acts as Multiple here, so every press toggles the item. On the
			// platform, a plain press in Extended mode replaces the selection, and only a press
			// with Ctrl or Shift adds to it.
			if (Mode == SelectionMode.Single)
				Select(new List<object> { item });
			else if (selected.Contains(item))
				Select(selected.Where(o => o != item).ToList());
			else
				Select(selected.Concat(new[] { item }).ToList());
		}

		protected virtual void OnSelectionChanged(SelectionChangedEventArgs e)
		{
			if (SelectionChanged != null)
				SelectionChanged(this, e);
		}

		private void UpdateContainers()
		{
			for (var i = 0; i < Containers.Count && i < Items.Count; i++)
			{
				var item = Containers[i] as ListBoxItem;
				if (item != null)
					item.IsSelected = selected.Contains(Items[i]);
			}
		}

		// Selected items that leave the list leave the selection.
		// (A control that requires a selection then selects the item now at the old place, or the last one.)
		protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			base.OnItemsChanged(e);
			var gone = selected.Where(o => !Items.Contains(o)).ToList();
			var keep = selected.Except(gone).ToList();
			if (RequiresSelection && keep.Count == 0 && Items.Count > 0)
			{
				var index = e.OldStartingIndex >= 0 && gone.Count > 0 ? Math.Min(e.OldStartingIndex, Items.Count - 1) : 0;
				keep.Add(Items[index]);
			}
			if (gone.Count > 0 || keep.Count != selected.Count)
				Select(keep);
			else
				UpdateContainers();
		}

		// Whether the control keeps an item selected whenever it has items (pickers and pivots do).
		internal virtual bool RequiresSelection { get { return false; } }

		protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
		{
			base.PrepareContainerForItemOverride(element, item);
			var container = element as ListBoxItem;
			if (container != null)
			{
				container.Owner = this;
				container.IsSelected = selected.Contains(item);
			}
		}
	}
}

namespace System.Windows.Controls
{
	public class ListBox : Selector
	{
		private readonly ScrollViewer scroller = new ScrollViewer();

		public ListBox() { AdoptChild(scroller); }

		public SelectionMode SelectionMode
		{
			get { return Mode; }
			set { Mode = value; }
		}

		/// <summary>
		/// Unless ItemsPanel gives another panel, the host is a plain StackPanel and every item
		/// gets a container at once. The platform's ListBox uses a VirtualizingStackPanel by
		/// default.
		/// </summary>
		internal override void AttachHost(Panel host) { scroller.Content = host; }

		internal override void DetachHost(Panel host) { scroller.Content = null; }

		public override IEnumerable<UIElement> VisualChildren
		{
			get
			{
				if (scroller.Content == null)
					scroller.Content = ItemsHost;
				yield return scroller;
			}
		}

		protected override bool IsItemItsOwnContainerOverride(object item) { return item is ListBoxItem; }

		protected override DependencyObject GetContainerForItemOverride() { return new ListBoxItem(); }
	}
}
