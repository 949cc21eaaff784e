/*
 * List picker editor backed by its own observable collection of ValuedListItem, each pairing
 * display text with an integer. The string Value is the selected item's text. The IListEditor side
 * exposes the integer, the index, and item add, remove and clear. Selection changes are forwarded
 * as ValueChanged.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Obralio.PuTTY.Helpers;

namespace Obralio.PuTTY.Editors
{
    public class ValuedList : ListPicker, IListEditor, IValueEditor
    {
        private readonly ObservableCollection<ValuedListItem> _items = new ObservableCollection<ValuedListItem>();

        public ValuedList()
        {
            base.SelectionChanged += OnSelectionChanged;
            ItemsSource = _items;

            SizeChanged += OnSizeChanged;

            ItemTemplate = (DataTemplate) Application.Current.Resources["SimpleDataTemplate"];

            FullModeItemTemplate = ItemTemplate;

            // With more items than this threshold, the picker opens its full-screen mode instead
            // of expanding inline.
            SetValue(ItemCountThresholdProperty, 7);
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            // Forwarded only when the change actually adds or removes a selection; the original
            // sender and arguments are passed on.
            if (args.AddedItems.Count > 0 || args.RemovedItems.Count > 0) {
                if (ValueChanged != null)
                    ValueChanged(sender, args);
            }
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs sizeChangedEventArgs)
        {
            // After a resize while expanded inline, scrolls so the picker stays visible in its
            // scroll viewer.
            if (ListPickerMode == ListPickerMode.Expanded) {
                Extensions.EnsureVisibleInScrollViewer(this);
            }
        }

        string IValueEditor.Header {
            get {
                return this.Header.ToString();
            }
            set {
                this.Header = value;
            }
        }

        public int ID {
            get; set;
        }

        UIElement IValueEditor.UIElement {
            get { return this; }
        }

        string IValueEditor.Value {
            get {
                // No selection reads as an empty string, not null.
                if (this.SelectedItem == null)
                    return string.Empty;

                return ((ValuedListItem) this.SelectedItem).Content;
            }
            set {
                // Matches on display text and selects the first equal item. For text that matches
                // nothing, FirstOrDefault yields null and IndexOf returns -1.
                SelectedIndex = _items.IndexOf(_items.FirstOrDefault(item => item.Content == value));
            }
        }

        public event EventHandler<RoutedEventArgs> ValueChanged;

        public void AddListItem(string text, int value)
        {
            _items.Add(new ValuedListItem(null) {Content = text, Value = value});
        }

        int IListEditor.SelectedValue {
            get {
                // -1 stands for no selection; otherwise the integer paired with the selected text
                // is returned.
                if (this.SelectedItem == null)
                    return -1;

                return ((ValuedListItem) this.SelectedItem).Value;
            }
        }

        bool IListEditor.IsItemSelected(int index)
        {
            return this.SelectedIndex == index;
        }

        void IListEditor.RemoveListItem(int index)
        {
            // Removes by position in the backing collection, which is the same index SelectedIndex
            // uses.
            _items.RemoveAt(index);
        }

        public void SelectItem(int index)
        {
            this.SelectedIndex = index;
        }

        void IListEditor.ClearItems()
        {
            _items.Clear();
        }

        int IListEditor.SelectedIndex
        {
            get { return base.SelectedIndex; }
        }
    }
}
